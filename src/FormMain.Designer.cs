using System;
using System.Drawing;
using System.Windows.Forms;

namespace WB2FSupportTool
{
    partial class FormMain
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private static Button MakeButton(Control parent, string text, int x, int y, int w, EventHandler click, object tag = null)
        {
            Button b = new Button { Text = text, Location = new Point(x, y), Size = new Size(w, 28), Tag = tag, UseVisualStyleBackColor = true };
            b.Click += click;
            parent.Controls.Add(b);
            return b;
        }

        private static Label MakeLabel(Control parent, string text, int x, int y, int w)
        {
            Label l = new Label { Text = text, Location = new Point(x, y), Size = new Size(w, 20), AutoSize = false };
            parent.Controls.Add(l);
            return l;
        }

        private static TextBox MakeLog(Control parent)
        {
            TextBox t = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, BackColor = SystemColors.Window };
            parent.Controls.Add(t);
            return t;
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            // top: link, status, progress
            btnConnect = MakeButton(this, "Connect", 5, 5, 90, btnConnect_Click);
            btnDisconnect = MakeButton(this, "Disconnect", 100, 5, 90, btnDisconnect_Click);
            btnAutoDetect = MakeButton(this, "Auto detect", 195, 5, 100, btnAutoDetect_Click);
            lblStatus = MakeLabel(this, "", 305, 11, 500);
            progressBar1 = new ProgressBar { Location = new Point(960, 8), Size = new Size(420, 22), Visible = false };
            this.Controls.Add(progressBar1);
            btnCancel = MakeButton(this, "Cancel", 1390, 5, 90, btnCancel_Click);
            btnCancel.Visible = false;

            // left: pages
            tabLeft = new TabControl { Location = new Point(5, 40), Size = new Size(945, 560) };
            tabRead = new TabPage("Read");
            tabTune = new TabPage("Tune");
            tabCommand = new TabPage("Command");
            tabManage = new TabPage("Manage");
            tabSetting = new TabPage("Setting");
            tabTool = new TabPage("Tool");
            tabLeft.TabPages.AddRange(new TabPage[] { tabRead, tabTune, tabCommand, tabManage, tabSetting, tabTool });
            tabLeft.SelectedIndexChanged += new EventHandler(tabLeft_SelectedIndexChanged);
            this.Controls.Add(tabLeft);

            cmbTable = new ComboBox { Location = new Point(10, 14), Size = new Size(120, 24), DropDownStyle = ComboBoxStyle.DropDownList };
            tabRead.Controls.Add(cmbTable);
            btnRead = MakeButton(tabRead, "Read", 140, 12, 100, btnRead_Click);
            btnTrgOn = MakeButton(tabRead, "Trigger on", 245, 12, 100, btnTrgOn_Click);
            btnTrgOff = MakeButton(tabRead, "Trigger off", 350, 12, 100, btnTrgOff_Click);
            btnVer = MakeButton(tabRead, "Version", 455, 12, 100, btnVer_Click);

            btnLot = MakeButton(tabTune, "LOT", 10, 12, 100, btnTune_Click, (int)Const.CMD.LOT);
            btnLota = MakeButton(tabTune, "LOTA", 115, 12, 100, btnTune_Click, (int)Const.CMD.LOTA);
            btnLots = MakeButton(tabTune, "LOTS", 220, 12, 100, btnTune_Click, (int)Const.CMD.LOTS);
            btnTuneStop = MakeButton(tabTune, "Stop", 325, 12, 100, btnStop_Click);

            cmbCommand = new ComboBox { Location = new Point(10, 14), Size = new Size(180, 24), DropDownStyle = ComboBoxStyle.DropDownList };
            tabCommand.Controls.Add(cmbCommand);
            MakeLabel(tabCommand, "Argument", 200, 17, 65);
            txtArg = new TextBox { Location = new Point(270, 14), Size = new Size(200, 24) };
            tabCommand.Controls.Add(txtArg);
            btnSend = MakeButton(tabCommand, "Send", 480, 12, 90, btnSend_Click);
            btnCmdStop = MakeButton(tabCommand, "Stop", 575, 12, 90, btnStop_Click);
            chkOwnFrame = new CheckBox { Text = "Own framing", Location = new Point(10, 50), Size = new Size(110, 24) };
            tabCommand.Controls.Add(chkOwnFrame);
            MakeLabel(tabCommand, "Prefix", 125, 53, 45);
            hexPrefix = new HexTextBox { Location = new Point(170, 50), Size = new Size(110, 24), ByteCount = 4, HexMode = true };
            tabCommand.Controls.Add(hexPrefix);
            MakeLabel(tabCommand, "Suffix", 290, 53, 45);
            hexSuffix = new HexTextBox { Location = new Point(335, 50), Size = new Size(110, 24), ByteCount = 4, HexMode = true };
            tabCommand.Controls.Add(hexSuffix);
            chkChecksum = new CheckBox { Text = "Checksum", Location = new Point(455, 50), Size = new Size(100, 24) };
            tabCommand.Controls.Add(chkChecksum);
            MakeLabel(tabCommand, "Boot loader", 10, 95, 100);
            btnBootStart = MakeButton(tabCommand, "Start", 110, 90, 90, btnBootStart_Click);
            btnBootSend = MakeButton(tabCommand, "Send file", 205, 90, 90, btnBootSend_Click);
            btnBootEnd = MakeButton(tabCommand, "End", 300, 90, 90, btnBootEnd_Click);
            txtBoot = new TextBox { Location = new Point(10, 125), Size = new Size(900, 380), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
            tabCommand.Controls.Add(txtBoot);

            btnDirT = MakeButton(tabManage, "List RAM", 10, 10, 120, btnDir_Click, (int)Const.CMD.DIRT);
            btnDirP = MakeButton(tabManage, "List EEPROM", 135, 10, 120, btnDir_Click, (int)Const.CMD.DIRP);
            btnSpace = MakeButton(tabManage, "Space", 260, 10, 120, btnSpace_Click);
            btnBlocks = MakeButton(tabManage, "Blocks", 385, 10, 120, btnBlocks_Click);
            btnGetImage = MakeButton(tabManage, "Get image", 10, 42, 120, btnGetImage_Click);
            btnGetFile = MakeButton(tabManage, "Get file", 135, 42, 120, btnGetFile_Click);
            btnSaveTemp = MakeButton(tabManage, "Save to RAM", 260, 42, 120, btnCommand_Click, (int)Const.CMD.SAVEIMG);
            btnSavePerm = MakeButton(tabManage, "Save to EEPROM", 385, 42, 120, btnCommand_Click, (int)Const.CMD.SAVEIMG2);
            btnFmtRam = MakeButton(tabManage, "Format RAM", 510, 10, 120, btnCommand_Click, (int)Const.CMD.MEMCWR);
            btnFmtRom = MakeButton(tabManage, "Format EEPROM", 510, 42, 120, btnCommand_Click, (int)Const.CMD.MEMEWR);
            lstEntries = new ListBox { Location = new Point(10, 80), Size = new Size(400, 420) };
            tabManage.Controls.Add(lstEntries);
            lblSpaceT = MakeLabel(tabManage, "", 420, 85, 370);
            lblSpaceP = MakeLabel(tabManage, "", 420, 110, 370);
            lblBlkT = MakeLabel(tabManage, "", 420, 135, 370);
            lblBlkP = MakeLabel(tabManage, "", 420, 160, 370);
            lblManage = MakeLabel(tabManage, "", 420, 190, 370);
            lblManage.Size = new Size(370, 60);

            ucSetting = new UcSetting { Location = new Point(3, 3) };
            tabSetting.Controls.Add(ucSetting);
            btnWrite = MakeButton(tabSetting, "Write", 620, 485, 224, btnWrite_Click);

            ucToolGrid = new UcSettingGrid { Location = new Point(3, 3), Size = new Size(700, 500) };
            tabTool.Controls.Add(ucToolGrid);
            btnToolSave = MakeButton(tabTool, "Save", 720, 10, 150, btnToolSave_Click);
            btnToolDefault = MakeButton(tabTool, "Default", 720, 45, 150, btnToolDefault_Click);

            // right: image, brightness, monitor
            ucImage = new UcImage { Location = new Point(960, 40) };
            this.Controls.Add(ucImage);
            lblBright = MakeLabel(this, "Brightness", 960, 427, 100);
            trackBright = new TrackBar { Location = new Point(1065, 420), Size = new Size(425, 45), Minimum = 0, Maximum = 255, TickFrequency = 16, Enabled = false };
            trackBright.ValueChanged += new EventHandler(trackBright_ValueChanged);
            this.Controls.Add(trackBright);
            MakeLabel(this, "Monitor", 960, 467, 100);
            lstMonitor = new ListBox { Location = new Point(960, 490), Size = new Size(530, 375), HorizontalScrollbar = true };
            this.Controls.Add(lstMonitor);

            // bottom: results
            tabResult = new TabControl { Location = new Point(5, 605), Size = new Size(945, 260) };
            string[] names = { "Read", "Tune", "SUP1", "SUP2", "SUP3" };
            TextBox[] boxes = new TextBox[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                TabPage tp = new TabPage(names[i]);
                boxes[i] = MakeLog(tp);
                tabResult.TabPages.Add(tp);
            }
            txtResultRead = boxes[0];
            txtResultTune = boxes[1];
            txtResultSup1 = boxes[2];
            txtResultSup2 = boxes[3];
            txtResultSup3 = boxes[4];
            this.Controls.Add(tabResult);

            this.ClientSize = new Size(1500, 870);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Name = "FormMain";
            this.Shown += new EventHandler(FormMain_Shown);
            this.FormClosing += new FormClosingEventHandler(FormMain_FormClosing);
            this.ResumeLayout(false);
        }

        internal Button btnConnect, btnDisconnect, btnAutoDetect, btnCancel;
        internal Label lblStatus;
        internal ProgressBar progressBar1;
        internal TabControl tabLeft, tabResult;
        internal TabPage tabRead, tabTune, tabCommand, tabManage, tabSetting, tabTool;
        internal ComboBox cmbTable, cmbCommand;
        internal Button btnRead, btnTrgOn, btnTrgOff, btnVer, btnLot, btnLota, btnLots, btnTuneStop;
        internal TextBox txtArg, txtBoot;
        internal CheckBox chkOwnFrame, chkChecksum;
        internal HexTextBox hexPrefix, hexSuffix;
        internal Button btnSend, btnCmdStop, btnBootStart, btnBootSend, btnBootEnd;
        internal Button btnDirT, btnDirP, btnSpace, btnBlocks, btnGetImage, btnGetFile, btnSaveTemp, btnSavePerm, btnFmtRam, btnFmtRom;
        internal ListBox lstEntries, lstMonitor;
        internal Label lblSpaceT, lblSpaceP, lblBlkT, lblBlkP, lblManage, lblBright;
        internal UcSetting ucSetting;
        internal Button btnWrite;
        internal UcSettingGrid ucToolGrid;
        internal Button btnToolSave, btnToolDefault;
        internal UcImage ucImage;
        internal TrackBar trackBright;
        internal TextBox txtResultRead, txtResultTune, txtResultSup1, txtResultSup2, txtResultSup3;
    }
}
