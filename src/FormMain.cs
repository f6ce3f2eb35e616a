/*
 * Drives the main window: button handlers turn clicks into device commands through
 * Program.SendCommand or Program.scanner, and public members let the Scanner feed replies back
 * into the pages, result boxes, monitor list and image panel. Callbacks that can arrive off the UI
 * thread hop over with Post, while members such as EndProgress, ClearResult and AddResult touch
 * controls directly and need the UI thread. The visible progress bar doubles as the busy flag that
 * UpdateButtons reads. The decode rectangle held in decst/deced is loaded from, and written back
 * to, the device settings of the selected table.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace WB2FSupportTool
{
    /// <summary>
    /// The main window. The members the Scanner calls may come from any thread and hand over to
    /// the UI thread through Post.
    /// </summary>
    partial class FormMain : Form
    {
        /// <summary>
        /// The four corners of a read symbol, in device pixels.
        /// </summary>
        public struct SYM_INFO
        {
            /// <summary>
            /// Supsympt allocates four entries for each array, one per corner.
            /// </summary>
            public int[] X;
            public int[] Y;
        }

        public List<SYM_INFO> symlist = new List<SYM_INFO>();
        public bool syminfovalid = false;
        public SYM_INFO supsympt = new SYM_INFO { X = new int[4], Y = new int[4] };
        public bool supsymptvalid = false;
        /// <summary>
        /// Decst and deced are the inclusive top-left and bottom-right corners; the default covers
        /// a full 1280 by 960 frame, so the far corner is (1279, 959).
        /// </summary>
        public Point decst = new Point(0, 0);
        public Point deced = new Point(1280 - 1, 960 - 1);
        public bool ReadContinueMode = false;
        public bool ImageContinueMode = false;
        public uint DivaSpn = 0;

        /// <summary>
        /// Table whose decode rectangle decst/deced show: 0-7, or 8 for the image command.
        /// </summary>
        private int decTable = 0;
        private bool bBrightnessSent = false;
        private bool bBrightnessEnable = false;
        /// <summary>
        /// The Manage list: name and storage (true = temp) of each entry.
        /// </summary>
        private List<KeyValuePair<string, bool>> manageEntries = new List<KeyValuePair<string, bool>>();
        /// <summary>
        /// Indexed by Const.RESULTTAB: Read, Tune, SUP1, SUP2, SUP3.
        /// </summary>
        private TextBox[] resultBoxes;

        public FormMain()
        {
            InitializeComponent();
            resultBoxes = new TextBox[] { txtResultRead, txtResultTune, txtResultSup1, txtResultSup2, txtResultSup3 };
            // The combo lists commands in GetCommandList order, so btnSend_Click can index that
            // list with the combo's SelectedIndex; an empty list makes the SelectedIndex = 0 below
            // throw.
            foreach (Program.CommandInfo ci in Program.GetCommandList())
            {
                cmbCommand.Items.Add(string.Format("{0} {1}", ci.id, ci.command0));
            }
            cmbCommand.SelectedIndex = 0;
            for (int i = 0; i < 8; i++)
            {
                cmbTable.Items.Add(string.Format("Table {0}", i));
            }
            cmbTable.SelectedIndex = 0;
            // The handler is attached only after the first selection, so setting index 0 here does
            // not load a rectangle before any settings are received.
            cmbTable.SelectedIndexChanged += new EventHandler(cmbTable_SelectedIndexChanged);
            hexPrefix.SetData(new byte[] { 0x5E, 0, 0, 0 });
            // Both framing boxes hold four bytes (ByteCount = 4); the suffix defaults to CR, LF
            // and two zero bytes.
            hexSuffix.SetData(new byte[] { Scanner.CODE_CR, Scanner.CODE_LF, 0, 0 });

            ucToolGrid.Init((int)UiID.BTN_SET_SETTING, false, new int[] { 1 }, new int[] { 20000 },
                Program.FindSentenceString(UiID.TBL_SETTING_DEVICE),
                Program.FindSentenceString(UiID.TBL_SETTING_DEVICE_SETTINGING),
                new string[] { Program.FindSentenceString(UiID.TBL_SETTING_DEVICE_SETTINGEND) },
                false);
            ucToolGrid.UpdateToolSettingControlData();
            UpdateTitle();
            SetStatus(null);
        }

        private void FormMain_Shown(object sender, EventArgs e)
        {
            UpdateButtons();
        }

        private void FormMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Detection is stopped before the port is closed, so that no detection pass runs on
            // after the port is gone.
            Program.scanner.AutoDetectStop();
            Program.scanner.PortClose();
        }

        /// <summary>
        /// Runs a on the UI thread, later.
        /// </summary>
        public void Post(Action a)
        {
            // Actions posted before the window handle exists or after disposal are dropped without
            // running.
            if (IsHandleCreated && !IsDisposed)
            {
                BeginInvoke(a);
            }
        }

        #region Status, progress, buttons

        public void UpdateTitle()
        {
            this.Text = "WB2F Support Tool" + Program.mTileAddStr;
        }

        /// <summary>
        /// Port, link state and firmware version, then what is going on (busy may be null).
        /// </summary>
        public void SetStatus(string busy)
        {
            Program.ListTableInfo li = Program.FindListInfo(1);
            int pt = Program.GetPortType();
            // List 1 holds one sentence id per port type; a type outside its range shows an empty
            // port name instead of throwing.
            string port = (pt >= 0 && pt < li._list_setence.Length) ? Program.FindSentenceString(li._list_setence[pt]) : "";
            lblStatus.Text = string.Format("{0} {1}  FW: {2}  {3}", port, Program.IsOpen() ? "open" : "closed",
                Program.strFWVER, busy ?? "");
        }

        public void WaitAutoSave()
        {
        }

        public void ShowProgressHandler(int count)
        {
            Post(delegate
            {
                // Math.Max keeps the maximum at least 1, so a count of 0 still shows an empty bar
                // rather than a zero-range one.
                progressBar1.Maximum = Math.Max(count, 1);
                progressBar1.Value = 0;
                progressBar1.Visible = true;
                btnCancel.Visible = true;
                // UpdateButtons runs after the bar becomes visible, so Write and the setting grid
                // are disabled for the whole operation.
                UpdateButtons();
            });
        }

        public void SetProgressHandler(int remaining)
        {
            Post(delegate
            {
                // Remaining counts down, so the value is maximum minus remaining, clamped to the
                // bar's range: with a maximum of 10, remaining 3 gives 7 and remaining 12 gives 0.
                progressBar1.Value = Math.Max(0, Math.Min(progressBar1.Maximum, progressBar1.Maximum - remaining));
            });
        }

        public void EndProgress()
        {
            // Hiding the bar is what clears the busy state; the UpdateButtons call afterwards
            // re-enables Write and the setting grid.
            progressBar1.Visible = false;
            btnCancel.Visible = false;
            UpdateButtons();
        }

        public void ReadComplete()
        {
            // Unlike the cancel handlers this does not Post, so it must be called on the UI
            // thread.
            EndProgress();
        }

        public void GCommandCancelHandler()
        {
            Post(delegate
            {
                EndProgress();
                CenterMessageBox.Show(this, Program.FindSentenceString(700000002));
            });
        }

        public void SCommandCancelHandler()
        {
            Post(delegate
            {
                // The setting grid is told about the cancel before the busy state is cleared.
                ucSetting.SendCancel();
                EndProgress();
                CenterMessageBox.Show(this, Program.FindSentenceString(700000003));
            });
        }

        public void UpdateButtonsAsync()
        {
            Post(UpdateButtons);
        }

        public void UpdateButtons()
        {
            bool open = Program.IsOpen();
            bool auto = Program.scanner.IsAutoDetect();
            // Connect stays disabled while detection runs, so a manual open cannot compete with
            // the detection thread for the port.
            btnConnect.Enabled = !open && !auto;
            btnDisconnect.Enabled = open;
            btnAutoDetect.Enabled = !open && Program.GetPortType() == (int)Const.PORTTYPE.SERIAL;
            btnAutoDetect.Text = auto ? "Stop detect" : "Auto detect";
            // Write also requires a change in Program.settingData, so an unmodified grid cannot be
            // written.
            btnWrite.Enabled = open && !progressBar1.Visible && Program.settingData.isModified();
            ucSetting.Enabled = open && !progressBar1.Visible;
            foreach (Control c in new Control[] { btnRead, btnTrgOn, btnTrgOff, btnVer, btnLot, btnLota, btnLots, btnTuneStop,
                btnSend, btnCmdStop, btnBootStart, btnBootSend, btnBootEnd, btnDirT, btnDirP, btnSpace, btnBlocks,
                btnGetImage, btnGetFile, btnSaveTemp, btnSavePerm, btnFmtRam, btnFmtRom })
            {
                // These command buttons depend only on the link being open, not on the busy state.
                c.Enabled = open;
            }
            trackBright.Enabled = open && bBrightnessEnable;
            SetStatus(null);
            ucImage.UpdateButtons();
        }

        public bool IsImageEnable()
        {
            return Program.IsOpen() && !progressBar1.Visible && !Program.scanner.IsAutoDetect();
        }

        public void AutoDetectNotify(bool ok, string text)
        {
            string line = string.Format("Auto detect {0}: {1}", text, ok ? "OK" : "NG");
            if (IsHandleCreated && !IsDisposed)
            {
                // A try on a missing port fails at once: waiting for each line to show keeps the
                // UI thread free for clicks such as Stop detect.
                BeginInvoke((Action)delegate { AddMonitorLine(line); }).AsyncWaitHandle.WaitOne(1000);
            }
        }

        public void AutoDetectEndNotify(bool ok)
        {
            Post(delegate
            {
                // A found reader ends detection; the Scanner's thread leaves its loop but keeps the flag.
                if (ok) Program.scanner.AutoDetectStop();
                UpdateToolSetting();
                UpdateButtons();
                // Detection goes on after a pass without a reader, so that pass only gets a line.
                if (ok)
                {
                    // The caption text comes from tool setting string 10019, followed by the
                    // firmware version that detection read.
                    CenterMessageBox.Show(this, Program.toolSettingData.GetStringData(10019) + ": " + Program.strFWVER);
                }
                else
                {
                    AddMonitorLine(Program.FindSentenceString(700000020));
                }
            });
        }

        #endregion

        #region Link and settings

        private void btnConnect_Click(object sender, EventArgs e)
        {
            // A negative result from PortOpen means the open failed; the buttons are refreshed so
            // they show the closed state before the message appears.
            if (Program.scanner.PortOpen(Program.GetPortType()) < 0)
            {
                UpdateButtons();
                CenterMessageBox.Show(this, Program.FindSentenceString(700000001));
                return;
            }
            // GET is sent before the settings are read again.
            Program.SendCommand((int)Const.CMD.GET, true);
            ReadAllSettings();
        }

        private void btnDisconnect_Click(object sender, EventArgs e)
        {
            Program.scanner.PortClose();
            EndProgress();
        }

        private void btnAutoDetect_Click(object sender, EventArgs e)
        {
            if (Program.scanner.IsAutoDetect())
            {
                Program.scanner.AutoDetectStop();
            }
            else
            {
                Program.scanner.AutoDetectStart();
            }
            UpdateButtons();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            Program.scanner.ProgressCancel();
        }

        /// <summary>
        /// Reads every device setting again into the Setting grid.
        /// </summary>
        public void ReadAllSettings()
        {
            if (!Program.IsOpen())
            {
                return;
            }
            // The grid is emptied first so that only values from this read show; GcommandFirstSend
            // then starts the read, which is expected to end in SettingsReceived.
            ucSetting.ClearSetting();
            Program.scanner.GcommandFirstSend();
        }

        /// <summary>
        /// After a read of all settings: the brightness bar and the table's rectangle follow the
        /// device.
        /// </summary>
        public void SettingsReceived()
        {
            if (Program.settingData.isReceive(0x0B00))
            {
                // The bar follows the device only when 0x0B00 has been received; otherwise it
                // keeps its current value.
                trackBright.Value = Program.settingData.GetSettingData(0x0B00);
            }
            // Table 8 is the image command's rectangle and is not redrawn from here.
            if (decTable < 8)
            {
                ShowTableRect(decTable);
            }
        }

        private void btnWrite_Click(object sender, EventArgs e)
        {
            Program.StartScommand(false);
        }

        public void UpdateToolSetting()
        {
            ucToolGrid.UpdateToolSettingControlData();
            SetStatus(null);
        }

        private void btnToolSave_Click(object sender, EventArgs e)
        {
            // clearLastControl is called before SaveToolSetting, so the last edited cell takes
            // part in the save.
            ucToolGrid.clearLastControl();
            ucToolGrid.SaveToolSetting();
            // The Scanner picks up the newly saved prefix and suffix for the framing of later
            // commands.
            Program.scanner.PrefixChange();
            Program.scanner.SuffixChange();
            UpdateToolSetting();
            UpdateButtons();
        }

        private void btnToolDefault_Click(object sender, EventArgs e)
        {
            ucToolGrid.SetToolSetttingDefault();
        }

        public void AddMonitorLine(string line)
        {
            // The oldest line is dropped only when the count is already above 2000, so the list
            // holds at most 2001 lines.
            if (lstMonitor.Items.Count > 2000)
            {
                lstMonitor.Items.RemoveAt(0);
            }
            lstMonitor.Items.Add(line);
            // Scrolls so the newest line stays in view.
            lstMonitor.TopIndex = lstMonitor.Items.Count - 1;
        }

        #endregion

        #region Pages

        public bool IsReadSelected()
        {
            return tabLeft.SelectedTab == tabRead;
        }

        public bool IsTuneSelected()
        {
            return tabLeft.SelectedTab == tabTune;
        }

        public bool IsCommandSelected()
        {
            return tabLeft.SelectedTab == tabCommand;
        }

        public bool IsMagageSelected()
        {
            return tabLeft.SelectedTab == tabManage;
        }

        /// <summary>
        /// There is no tune-wizard page.
        /// </summary>
        public bool IsTuneWizSelected()
        {
            return false;
        }

        private void tabLeft_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateButtons();
            // The Command page uses the image command's rectangle, the Read page reloads the
            // selected table's rectangle, and other pages keep whatever rectangle is current; the
            // image is redrawn in every case.
            if (IsCommandSelected())
            {
                ucImage.SetImageDecRect(true);
            }
            else if (IsReadSelected())
            {
                ShowTableRect(cmbTable.SelectedIndex);
            }
            ucImage.ReDrawImage();
        }

        public void SetResultTab(int tab)
        {
            Post(delegate { tabResult.SelectedIndex = tab; });
        }

        public void ClearResult(int tab)
        {
            // Tab is an index into resultBoxes; a value outside 0 to 4 throws. Like AddResult,
            // this needs the UI thread.
            resultBoxes[tab].Clear();
        }

        public void AddResult(int tab, string line)
        {
            resultBoxes[tab].AppendText(line + "\r\n");
        }

        private byte[] TableArgument()
        {
            // The argument is a space and the table number as two digits: table 3 gives the ASCII
            // bytes of " 03".
            return Encoding.ASCII.GetBytes(string.Format(" {0:00}", cmbTable.SelectedIndex));
        }

        private void btnRead_Click(object sender, EventArgs e)
        {
            Program.SendCommand((int)Const.CMD.READ, TableArgument(), true);
        }

        private void btnTrgOn_Click(object sender, EventArgs e)
        {
            // Continuous read mode is set only when SendCommand reports the command as sent.
            if (Program.SendCommand((int)Const.CMD.TRGSTART, TableArgument(), true))
            {
                ReadContinueMode = true;
            }
        }

        private void btnTrgOff_Click(object sender, EventArgs e)
        {
            Program.SendCommand((int)Const.CMD.TRGSTOP, true);
            // Continuous read mode is cleared whether or not the stop command is sent.
            ReadContinueMode = false;
        }

        private void btnVer_Click(object sender, EventArgs e)
        {
            Program.SendCommand((int)Const.CMD.VER, true);
        }

        private void btnTune_Click(object sender, EventArgs e)
        {
            // Each tune button's Tag holds its boxed Const.CMD value, set when the page is built.
            Program.SendCommand((int)((Control)sender).Tag, true);
        }

        private void btnStop_Click(object sender, EventArgs e)
        {
            Program.SendCommand((int)Const.CMD.STOP, true);
        }

        /// <summary>
        /// Any command of the table with the typed argument; with own framing it goes out with the
        /// prefix, suffix and checksum given here (Scanner.SendCommand's MonitorSend).
        /// </summary>
        private void btnSend_Click(object sender, EventArgs e)
        {
            Program.CommandInfo ci = Program.GetCommandList()[cmbCommand.SelectedIndex];
            // An empty argument box sends no argument at all (null), not an empty one.
            byte[] arg = txtArg.Text.Length > 0 ? Encoding.ASCII.GetBytes(txtArg.Text) : null;
            if (!chkOwnFrame.Checked)
            {
                // Without own framing, the open check is left to Program.SendCommand.
                Program.SendCommand(ci.id, arg, true);
            }
            else if (Program.IsOpen())
            {
                // With own framing, nothing is sent unless the link is open, and the prefix,
                // suffix and checksum choice come from this page.
                Program.scanner.SendCommand(ci.id, arg, true, hexPrefix.GetByteData(), hexSuffix.GetByteData(), chkChecksum.Checked);
            }
        }

        #endregion

        #region Boot loader

        public void SetBootLoaderRecvData(byte[] buf)
        {
            // The bytes are decoded on the calling thread; only the append is posted to the UI
            // thread.
            string text = Encoding.ASCII.GetString(buf);
            Post(delegate { txtBoot.AppendText(text); });
        }

        public void SetRecvDataBootLoader(byte[] buf)
        {
            SetBootLoaderRecvData(buf);
        }

        private void btnBootStart_Click(object sender, EventArgs e)
        {
            txtBoot.Clear();
            Program.scanner.SerialPBootModeStart();
        }

        private void btnBootSend_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                if (ofd.ShowDialog() != DialogResult.OK)
                {
                    return;
                }
                // File-send mode is switched on before the whole file is read and handed over as
                // one buffer.
                Program.scanner.SerialSetFileSendMode(true);
                Program.scanner.SerialSendByteBuffer(File.ReadAllBytes(ofd.FileName));
            }
        }

        /// <summary>
        /// Leaves the boot loader; the Scanner reopens the link as a serial port.
        /// </summary>
        private void btnBootEnd_Click(object sender, EventArgs e)
        {
            Program.scanner.SerialSetFileSendMode(false);
            Program.scanner.SerialPBootModeEnd();
            UpdateButtons();
        }

        #endregion

        #region Manage

        private void btnDir_Click(object sender, EventArgs e)
        {
            // The list box and manageEntries are emptied together so their indexes stay aligned
            // for Get image and Get file.
            lstEntries.Items.Clear();
            manageEntries.Clear();
            lblManage.Text = "";
            Program.SendCommand((int)((Control)sender).Tag, true);
        }

        public void AddManageEntries(List<string> entries, bool istemp)
        {
            foreach (string s in entries)
            {
                // The key is the text before the first comma: an entry "A1,512" is stored as "A1",
                // while the list box shows the whole line.
                manageEntries.Add(new KeyValuePair<string, bool>(s.Split(',')[0], istemp));
                lstEntries.Items.Add((istemp ? "RAM    " : "EEPROM ") + s);
            }
        }

        public void EndManageList()
        {
            if (manageEntries.Count == 0)
            {
                // Shown only after the listing ends with no entries from either storage.
                lblManage.Text = Program.FindSentenceString(700000015);
            }
        }

        public void SetManageInfo(string text)
        {
            lblManage.Text = text;
        }

        public void SetManageSpace(bool istemp, bool blocks, string usedfree)
        {
            // The reply is "used,free": "100,200" for RAM bytes gives "RAM bytes: used 100, free
            // 200"; with no comma the free part is left empty.
            string[] v = usedfree.Split(',');
            string text = string.Format("{0} {1}: used {2}, free {3}", istemp ? "RAM" : "EEPROM", blocks ? "blocks" : "bytes",
                v[0], v.Length > 1 ? v[1] : "");
            if (blocks)
            {
                (istemp ? lblBlkT : lblBlkP).Text = text;
            }
            else
            {
                (istemp ? lblSpaceT : lblSpaceP).Text = text;
            }
        }

        private void btnSpace_Click(object sender, EventArgs e)
        {
            // Two commands are sent, one per storage; each reply is routed to its own label by
            // SetManageSpace.
            Program.SendCommand((int)Const.CMD.SPCT, true);
            Program.SendCommand((int)Const.CMD.SPCP, true);
        }

        private void btnBlocks_Click(object sender, EventArgs e)
        {
            Program.SendCommand((int)Const.CMD.BLKT, true);
            Program.SendCommand((int)Const.CMD.BLKP, true);
        }

        private void btnGetImage_Click(object sender, EventArgs e)
        {
            int i = lstEntries.SelectedIndex;
            // The selection is checked against manageEntries, so nothing is sent when nothing is
            // selected.
            if (i >= 0 && i < manageEntries.Count)
            {
                Program.SendCommand((int)Const.CMD.IGINF, Encoding.ASCII.GetBytes(" " + manageEntries[i].Key), true);
            }
        }

        private void btnGetFile_Click(object sender, EventArgs e)
        {
            int i = lstEntries.SelectedIndex;
            if (i >= 0 && i < manageEntries.Count)
            {
                // Entries listed from RAM (temp) are fetched with GTAINF, the others with GTBINF;
                // the argument is a space followed by the entry's key.
                int cmd = manageEntries[i].Value ? (int)Const.CMD.GTAINF : (int)Const.CMD.GTBINF;
                Program.SendCommand(cmd, Encoding.ASCII.GetBytes(" " + manageEntries[i].Key), true);
            }
        }

        private void btnCommand_Click(object sender, EventArgs e)
        {
            Program.SendCommand((int)((Control)sender).Tag, true);
        }

        #endregion

        #region Image panel

        public int GetReadSelectedIndex()
        {
            return cmbTable.SelectedIndex;
        }

        /// <summary>
        /// decst/deced from rectangle t (x0, y0, x1, y1 as 16-bit little-endian at 0x0400 + 8t),
        /// the full frame while it is not received.
        /// </summary>
        private void LoadRect(int t)
        {
            // Each table owns 8 bytes: table 2 starts at 0x0410, and the image command's table 8
            // at 0x0440.
            int addr = 0x0400 + 8 * t;
            for (int i = 0; i < 8; i++)
            {
                // If any of the 8 bytes is missing, the whole rectangle falls back to the full
                // frame instead of mixing received and default values.
                if (!Program.settingData.isReceive(addr + i))
                {
                    decst = new Point(0, 0);
                    deced = new Point(1280 - 1, 960 - 1);
                    return;
                }
            }
            byte[] b = Program.settingData.GetSettingData(addr, 8);
            // Low byte first: bytes 0x2C, 0x01 give 300 for x0.
            decst = new Point(b[0] | (b[1] << 8), b[2] | (b[3] << 8));
            deced = new Point(b[4] | (b[5] << 8), b[6] | (b[7] << 8));
        }

        private void ShowTableRect(int t)
        {
            // DecTable is set first, so UpdateDecRect later writes back to the same table.
            decTable = t;
            LoadRect(t);
            ucImage.SetImageDecRect();
        }

        private void cmbTable_SelectedIndexChanged(object sender, EventArgs e)
        {
            ShowTableRect(cmbTable.SelectedIndex);
        }

        public void SelectTable(int i)
        {
            // Assigning the same index raises no SelectedIndexChanged, so that case redraws
            // directly.
            if (cmbTable.SelectedIndex != i)
            {
                cmbTable.SelectedIndex = i;
            }
            else
            {
                ShowTableRect(i);
            }
        }

        public void SetDecRect(Point st, Point ed)
        {
            // Only the in-memory rectangle changes; UpdateDecRect sends it to the device.
            decst = st;
            deced = ed;
        }

        /// <summary>
        /// Writes decst/deced to the selected table's rectangle in the device.
        /// </summary>
        public void UpdateDecRect()
        {
            if (!Program.IsOpen())
            {
                return;
            }
            int addr = 0x0400 + 8 * decTable;
            // Bytes follow the LoadRect layout: byte i is the low (even i) or high (odd i) byte of
            // value i/2, so only the low 16 bits of each coordinate are written; x0 = 300 becomes
            // 0x2C, 0x01.
            int[] v = { decst.X, decst.Y, deced.X, deced.Y };
            ushort[] addrs = new ushort[8];
            byte[] data = new byte[8];
            for (int i = 0; i < 8; i++)
            {
                addrs[i] = (ushort)(addr + i);
                data[i] = (byte)(v[i / 2] >> ((i % 2) * 8));
            }
            Program.scanner.ScommandSendByAddr(addrs, data);
        }

        public void SetImageCommandDecRect()
        {
            decTable = 8;
            // The panel is not redrawn here, unlike ShowTableRect.
            LoadRect(8);
        }

        public void BrightnessEnable(bool enable)
        {
            bBrightnessEnable = enable;
            // The bar is enabled only when brightness is allowed and the link is open;
            // UpdateButtons applies the same rule.
            trackBright.Enabled = enable && Program.IsOpen();
        }

        public bool BrightnessSent
        {
            get { return bBrightnessSent; }
        }

        /// <summary>
        /// Sends the track bar's value when it differs from the device's brightness; true when sent.
        /// </summary>
        public bool SendBrightnessSetting()
        {
            // Nothing is sent when the device's brightness has not been received yet or already
            // equals the bar's value.
            if (!Program.settingData.isReceive(0x0B00) || trackBright.Value == Program.settingData.GetSettingData(0x0B00))
            {
                return false;
            }
            // The result stays in bBrightnessSent until ClearSendCompFlag resets it.
            bBrightnessSent = Program.scanner.ScommandSendByAddr(new ushort[] { 0x0B00 }, new byte[] { (byte)trackBright.Value });
            return bBrightnessSent;
        }

        public void ClearSendCompFlag()
        {
            bBrightnessSent = false;
        }

        private void trackBright_ValueChanged(object sender, EventArgs e)
        {
            // Moving the bar only updates the label; the value reaches the device through
            // SendBrightnessSetting.
            lblBright.Text = "Brightness " + trackBright.Value;
        }

        #endregion
    }
}
