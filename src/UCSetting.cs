/*
 * Lets the user save the device's settings to a CSV file and load a CSV file back into the device,
 * with a settings grid beside the two buttons and a text box for the grid's messages. Upload first
 * checks that every address in the setting mask has been received, then writes header rows and one
 * quoted "0xAAAA","0xDD" row per masked address. Download parses the file line by line with
 * csvLineParse, stages each address/byte pair found after the ADDRESS row, and starts sending.
 * SendComplete, SaveOK and SendCancel then move the bSending and bWaitSaveOK flags from sending,
 * to waiting for SaveOK, to done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.IO.Ports;
using System.Text;
using System.Windows.Forms;
using System.Diagnostics;

namespace WB2FSupportTool
{
    public partial class UcSetting : UserControl
    {
        /// <summary>
        /// Controls whose text is swapped for resource sentences through Program.initControls.
        /// </summary>
        private UiInfo[] uitbl;
        /// <summary>
        /// Set only when a parsed file starts sending; SendComplete, SaveOK and SendCancel clear
        /// it.
        /// </summary>
        private bool bSending;
        /// <summary>
        /// Set by SendComplete after TSNV goes out and cleared by SaveOK, so SaveOK still finishes
        /// a load after bSending has been dropped.
        /// </summary>
        private bool bWaitSaveOK;
        private string strSaveFilename;

        public UcSetting()
        {
            InitializeComponent();
            // Must follow InitializeComponent, because the table and the grid Init use controls
            // that it creates.
            UiInit();
        }

        public void UiInit()
        {
            //－リソースから置き換えたいコントロールのリスト
            uitbl = new UiInfo[]{
                                    new UiInfo(UiID.MSG_SET1, richTextBox1),
                                    new UiInfo(UiID.BTN_SET1, button1),
                                    new UiInfo(UiID.BTN_SET2, button2)
                            };
            Program.initControls(uitbl);

            // One-element arrays passed together to the grid's Init.
            int[] ids = { 100000 };
            int[] ide = { 333204 };

            ucSettingGrid1.Init((int)UiID.BTN_SET_SETTING, false, ids, ide,
                Program.FindSentenceString(UiID.TBL_SETTING_DEVICE),
                Program.FindSentenceString(UiID.TBL_SETTING_DEVICE_SETTINGING),
                new string[] { Program.FindSentenceString(UiID.TBL_SETTING_DEVICE_SETTINGEND) },
                true);
        }

        //種別ごとUcのグリッドから種別ごと複数行の設定値応答
        private void ucSettingGrid1_MsgEvent(UcSettingGrid.MsgEventArgs e)
        {
            // Replaces the whole text instead of appending, so only the grid's latest message is
            // shown.
            richTextBox1.Text = e.msg;
        }

        private void UcSetting_Load(object sender, EventArgs e)
        {
            UpdateSetting();
        }

        //情報データからデータ表示をリフレッシュする
        public void UpdateSetting()
        {
            ucSettingGrid1.UpdateSettingControlData();
        }

        //設定選択を取り消す（本来の設定を適用しない）
        public void ClearSetting()
        {
            ucSettingGrid1.ClearControl();
        }

        /*----------------------
         * 設定のアップロードボタン
         * -----------------------*/
        private void button1_Click(object sender, EventArgs e)
        {
            bool checkready;
            int i;
            // Indexed by address from 0 to 0xFFFF, so both loops below read 65536 entries.
            bool[] bMask = Program.GetSettingInfoMask();

            checkready = true;
            //未取得のものが有ったらアップロードできない 
            for (i = 0; i < 65536; i++)
            {
                // One masked address not yet received is enough to refuse the upload; for example,
                // mask[0x10] true with isReceive(0x10) false stops the scan at 0x10.
                if(bMask[i] && !Program.settingData.isReceive(i))
                {
                    checkready = false;
                    break;
                }
            }

            //未取得のものが有ったらアップロードできない
            if(checkready == false){
                Program.WindowObjectInfo info = Program.FindWindowObjectInfo(UiID.MSG_SET2);
                // The warning only appears when status is 1; otherwise the click returns silently.
                if (info.status == 1)
                {
                    CenterMessageBox.Show(Program.GetMainForm(), Program.FindSentenceString(info.sentence));
                }
                return;
            }

            SaveFileDialog saveFileDialog1 = new SaveFileDialog();

            saveFileDialog1.Filter = "|*.csv";
            // Default name is WB2F followed by a 14-digit local timestamp of year, month, day,
            // hour, minute and second.
            saveFileDialog1.FileName = "WB2F" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".csv";
            
            //最初のフォルダを指定
            saveFileDialog1.InitialDirectory = Program.device_settingdir;


            if (saveFileDialog1.ShowDialog() == DialogResult.OK)
            {
                strSaveFilename = saveFileDialog1.FileName;

                try
                {
                    using (StreamWriter sw = new StreamWriter(strSaveFilename))
                    {
                        DateTime now = DateTime.Now;
                        // Download ignores every row before the ADDRESS row, so these three
                        // information rows are never read back.
                        sw.WriteLine("\"FW-VER\",\"" + Program.strFWVER + "\",,,,,,,");
                        Assembly assembly = Assembly.GetExecutingAssembly();
                        FileVersionInfo versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                        sw.WriteLine("\"TOOL-VER\",\"" + versionInfo.FileVersion + "\",,,,,,,");
                        sw.WriteLine("\"DATE\",\"" + now.ToShortDateString() + " " + now.ToShortTimeString() + "\",,,,,,,");
                        // Exactly two fields, as the download parser demands for this row.
                        sw.WriteLine("\"ADDRESS\",\"0\"");

                        for (i = 0; i < 65536; i++)
                        {
                            if (bMask[i] == true)
                            {
                                // For address 0x1A holding 5, this writes "0x001A","0x05", which
                                // matches the 0x-prefixed two-field form that download accepts.
                                sw.WriteLine("\"0x{0:X4}\",\"0x{1:X2}\"", i, Program.settingData.GetSettingData(i));
                            }
                        }
                    }
                }
                catch (Exception err)
                {
                    CenterMessageBox.Show(Program.GetMainForm(), err.Message);
                }
            }
        }

        /// <summary>
        /// Splits a line at commas outside quotes and trims each field. A quote only opens a field
        /// when it is the field's first character; after the closing quote, a second quote is added
        /// as a literal, so "" inside a field yields one quote character.
        /// </summary>
        private string[] csvLineParse(string line)
        {
            List<string> ret = new List<string>();
            bool quote = false;
            bool quote_closed = false;
            string str = "";

            foreach (char ch in line)
            {
                if (!quote && ch == '\"' && str.Length == 0)
                {
                    quote = true;
                    str = "";
                }
                else if( quote && !quote_closed && ch == '\"' )
                {
                    quote_closed = true;
                }
                else if (ch == ',' && (!quote || (quote && quote_closed)))
                {
                    ret.Add(str.Trim());
                    quote = false;
                    quote_closed = false;
                    str = "";
                }
                else
                {
                    quote_closed = false;
                    str += ch.ToString();
                }
            }
            // The last field is added after the loop, so the result always has at least one
            // element; an empty line gives one empty string.
            ret.Add(str.Trim());

            return ret.ToArray();
        }

        /*----------------------
         * 設定のダウンロードボタン
         * -----------------------*/
        private void button2_Click(object sender, EventArgs e)
        {
            OpenFileDialog openFileDialog1 = new OpenFileDialog();

            openFileDialog1.CheckFileExists = true;
            openFileDialog1.Filter = "|*.csv";
            
            //最初のフォルダを指定
            openFileDialog1.InitialDirectory = Program.device_settingdir; ;

            //ダイアログを表示する
            openFileDialog1.Multiselect = false;
            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    bool header = false;
                    bool error = false;
                    using (StreamReader sr = new StreamReader(openFileDialog1.FileName, Encoding.Default))
                    {
                         // Clearing happens before any row is checked, so after a format error the
                         // staged data holds only the rows read before the bad one.
                         Program.settingData.Clear();
                        string[] line;
                        while (sr.EndOfStream == false)
                        {
                            line = csvLineParse(sr.ReadLine());

                            if (line == null || line.Length == 0)
                                continue;

                            // Rows before ADDRESS, such as FW-VER and DATE, are skipped whatever
                            // their shape.
                            if (!header)
                            {
                                //address行
                                if (line[0] == "ADDRESS")
                                {
                                    if (line.Length != 2)
                                    {
                                        error = true;
                                        break;
                                    }
                                    header = true;
                                }
                            }
                            else
                            {
                                // Every row after the header must have exactly two fields; a blank
                                // line parses to one empty field and so counts as an error.
                                if (line.Length != 2)
                                {
                                    error = true;
                                    break;
                                }
                                int address = -1;
                                int data = -1;
                                for (int i=0; i<line.Length; i++)
                                {
                                    string word = line[i];
                                    // Each field needs a 0x prefix and at least two hex digits, so
                                    // "0x5" is rejected while "0x05" passes.
                                    if (word.Length < 4 || word[0] != '0' || word[1] != 'x')
                                    {
                                        error = true;
                                        break;
                                    }
                                    if (i == 0)
                                    {
                                        // Any result outside 0 to 0xFFFF, including a negative
                                        // one, is treated as a format error.
                                        address = Program.hexaddr(word.Remove(0, 2));
                                        if (address < 0 || address > 0xFFFF)
                                        {
                                            error = true;
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        data = Program.hexbyte(word.Remove(0, 2));
                                        if (data < 0 || data > 0xFF)
                                        {
                                            error = true;
                                            break;
                                        }
                                        // The address parsed from field 0 is used here, once field
                                        // 1 has passed its own checks.
                                        Program.settingData.SetTempData(address, new byte[] { (byte)data }, false);
                                    }
                                }
                                // The inner break only leaves the field loop; this one stops
                                // reading the file.
                                if (error)
                                    break;
                            }
                        }
                    }

                    // A file without the ADDRESS row is a format error too, not an empty load.
                    if (error || !header)
                    {
                        CenterMessageBox.Show(Program.GetMainForm(), "File format error!!");
                    }
                    else
                    {
                        //設定データ設置送信とアンサー設定
                        bSending = true;

                        // Turned off while sending; SaveOK or SendCancel switches it back on.
                        Program.m_CenterMessageBoxVisible = false;
                        Program.StartScommand(true);// 直接CgiXXを返さないもの
                    }
                }
                catch (Exception err)
                {
                    CenterMessageBox.Show(Program.GetMainForm(), err.Message);
                }
            }
            openFileDialog1.Dispose();
        }

        public void SendComplete()
        {
            // When no file load is in progress, a completed send only refreshes the grid.
            if (bSending)
            {
                // Once the values have gone out, TSNV is sent and SaveOK is awaited before
                // the user is told that loading is done.
                Program.GetMainForm().ReadComplete();   //通知を終了する
                // The flags change after TSNV is sent, so from here the load waits on SaveOK
                // alone.
                Program.SendCommand((int)Const.CMD.TSNV, true);
                bWaitSaveOK = true;
                bSending = false;
            }
            else
            {
                UpdateSetting();
            }
        }

        public void SaveOK()
        {
            // Ignored unless a file load is in progress, so a SaveOK from other traffic shows no
            // message.
            if (bSending || bWaitSaveOK)
            {
                bSending = false;
                bWaitSaveOK = false;
                // The grid is refreshed before the completion message so that it already shows the
                // loaded values.
                UpdateSetting();
                Program.m_CenterMessageBoxVisible = true;    //通知エリアの表示を禁止解除する

                {
                    Program.WindowObjectInfo info = Program.FindWindowObjectInfo(UiID.MSG_SETTING);
                    // The completion message is shown only if the resource marks it enabled.
                    if (info.enable == true)
                    {
                        CenterMessageBox.Show(Program.GetMainForm(), Program.FindSentenceString(info.sentence), "", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    }
                }
            }
        }

        public void SendCancel()
        {
            // Acts only during the sending phase, before SendComplete has set bWaitSaveOK.
            if (bSending)
            {
                bSending = false;
                Program.m_CenterMessageBoxVisible = true;    //通知エリアの表示を禁止解除する
            }
        }

        public void RecvCancel()
        {
        }
    }
}
