/*
 * Tests the Tool settings page and the tables behind it by driving the shared form F on the UI
 * thread through App.Ui and App.Click. Values are set in Program.toolSettingData and read back
 * after Save or Default. Tests that change shared settings put them back in finally blocks, so
 * later tests still connect over TCP/IP on App.TcpPort. Table tests copy the Data folder, edit
 * SettingInfo.csv rows, load the copy with Program.LoadTables and always reload the real tables
 * afterwards. The rest cover the setting-id walk, the address mask, defaults and NumTextBox range
 * checks.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using WB2FSupportTool;
using Xunit;

namespace WB2FSupportTool.Tests
{
    /// <summary>
    /// The Tool page (grid, Save, Default) and the tables it rests on.
    /// </summary>
    public class ToolSettingsTests : AppTest
    {
        [Fact]
        public void SaveStoresGridAndDefaultRestoresTable()
        {
            // The test switches the port type to serial, so the connection is dropped first; the
            // finally block restores TCP/IP, App.TcpPort and the 10006 bytes.
            App.Disconnect();
            try
            {
                App.Ui(delegate
                {
                    Program.toolSettingData.SetIntData(10001, (int)Const.PORTTYPE.SERIAL);
                    // The grid is refreshed from the table before rows are selected, so it shows
                    // the serial port type.
                    F.UpdateToolSetting();
                    F.tabLeft.SelectedTab = F.tabTool;
                    // Picks list index 1 for 10001 and index 7 for 10002; Save must store exactly
                    // these indexes, as checked just after.
                    F.ucToolGrid.SetListSel(10001, 1);
                    F.ucToolGrid.SetListSel(10002, 7);
                });
                App.Click(F.btnToolSave);
                App.Ui(delegate
                {
                    Assert.Equal(1, Program.toolSettingData.GetIntData(10001));
                    Assert.Equal(7, Program.toolSettingData.GetIntData(10002));
                    // Writes non-default values straight into the table and refreshes the grid, so
                    // Default has real changes to overwrite.
                    Program.toolSettingData.SetIntData(10052, 1234);
                    Program.toolSettingData.SetByteData(10006, new byte[] { 0x21, 0, 0, 0 });
                    F.UpdateToolSetting();
                });
                // Default only changes the grid and Save writes it back, so the checks below see
                // the table defaults: 10001 at 0, 10002 at 4, port 9004.
                App.Click(F.btnToolDefault);
                App.Click(F.btnToolSave);
                App.Ui(delegate
                {
                    Assert.Equal(0, Program.toolSettingData.GetIntData(10001));
                    Assert.Equal(4, Program.toolSettingData.GetIntData(10002));
                    Assert.Equal(9004, Program.toolSettingData.GetIntData(10052));
                    Assert.Equal(new byte[] { 0x5E, 0, 0, 0 }, Program.toolSettingData.GetByteData(10006));
                    Assert.Equal(new byte[] { 1, 0, 0, 127 }, Program.toolSettingData.GetByteData(10051));
                    Assert.Equal("COM1", Program.toolSettingData.GetStringData(10019));
                });
            }
            finally
            {
                App.Ui(delegate
                {
                    Program.toolSettingData.SetIntData(10001, (int)Const.PORTTYPE.TCPIP);
                    Program.toolSettingData.SetIntData(10052, App.TcpPort);
                    Program.toolSettingData.SetByteData(10006, new byte[] { 0x5E, 0, 0, 0 });
                    F.UpdateToolSetting();
                });
            }
        }

        /// <summary>
        /// Opens the row's editor as a click on its value label does; the open editor is closed.
        /// </summary>
        private static NumTextBox OpenEditor(int id)
        {
            // label_Click receives a label whose name is "B" plus the id, and the editor it opens
            // is found by the bare id as its control name.
            App.Call(F.ucToolGrid, "label_Click", new System.Windows.Forms.Label { Name = "B" + id }, EventArgs.Empty);
            return (NumTextBox)F.ucToolGrid.Controls.Find(id.ToString(), true)[0];
        }

        [Fact]
        public void GridEditorFallsBackToLastValidBeforeSave()
        {
            App.Ui(delegate
            {
                Program.toolSettingData.SetIntData(10016, 7);
                Program.toolSettingData.SetIntData(10017, 5);
                F.UpdateToolSetting();
                F.tabLeft.SelectedTab = F.tabTool;
                // The row's label exists only while its heading is open, so the heading is clicked
                // only when that label is missing.
                if (F.ucToolGrid.Controls.Find("B10016", true).Length == 0)
                {
                    // Opens the Communication heading.
                    App.Call(F.ucToolGrid, "label_Click", new System.Windows.Forms.Label { Name = "X10000" }, EventArgs.Empty);
                }
                // Puts "1001" into 10016 and an empty text into 10017, which this test expects to
                // be rejected. Opening the next editor closes the previous one.
                OpenEditor(10016).Text = "1001";
                OpenEditor(10017).Text = "";
                // Reopening 10016 closes the 10017 editor, so both bad entries have been left
                // before Save.
                OpenEditor(10016);
            });
            App.Click(F.btnToolSave);
            App.Ui(delegate
            {
                Assert.Equal(7, Program.toolSettingData.GetIntData(10016));
                Assert.Equal(5, Program.toolSettingData.GetIntData(10017));
                // Cleanup is not in a finally block, so a failed assert above leaves 7 and 5 in
                // the table.
                Program.toolSettingData.SetIntData(10016, 0);
                Program.toolSettingData.SetIntData(10017, 0);
                F.UpdateToolSetting();
            });
        }

        [Fact]
        public void IpEditorCommitsWhenLeftAndRowsReadBack()
        {
            try
            {
                App.Ui(delegate
                {
                    F.UpdateToolSetting();
                    F.tabLeft.SelectedTab = F.tabTool;
                    if (F.ucToolGrid.Controls.Find("B10051", true).Length == 0)
                    {
                        // Opens the Network heading.
                        App.Call(F.ucToolGrid, "label_Click", new System.Windows.Forms.Label { Name = "X10050" }, EventArgs.Empty);
                    }
                    // Opens the IP editor and loads it with new bytes. The value only reaches the
                    // grid once focus leaves the editor.
                    App.Call(F.ucToolGrid, "label_Click", new System.Windows.Forms.Label { Name = "B10051" }, EventArgs.Empty);
                    ((HexTextBox)F.ucToolGrid.Controls.Find("10051", true)[0]).SetData(new byte[] { 2, 0, 0, 127 });
                    // Focus moves to a button outside the grid, as a click on it does.
                    F.btnToolDefault.Focus();
                });
                App.Ui(delegate
                {
                    Assert.Equal("127.0.0.2", F.ucToolGrid.GetSettingData().First(s => s.id == 10051).data);
                    // Chooses the item by its text rather than by its index; reading back index 7
                    // shows that sentence 600207 is the eighth item of the list.
                    F.ucToolGrid.SetListTextSel(10002, Program.FindSentenceString(600207));
                    Assert.Equal(7, F.ucToolGrid.GetListSel(10002));
                });
            }
            finally
            {
                // Reloads the grid from the table, dropping the unsaved IP edit.
                App.Ui(() => F.UpdateToolSetting());
            }
        }

        [Fact]
        public void NextSettingInfoWalksIdsAndEndsWithZero()
        {
            // -1 yields the first id. 11011 is followed by 100000, so gaps between id blocks are
            // skipped. After the last id, and for any larger id, the walk returns id 0, which the
            // loop in the mask test uses as its end.
            Assert.Equal(10000, Program.GetNextSettingInfo(-1)._id);
            Assert.Equal(10001, Program.GetNextSettingInfo(10000)._id);
            Assert.Equal(100000, Program.GetNextSettingInfo(11011)._id);
            Assert.Equal(0, Program.GetNextSettingInfo(300009)._id);
            Assert.Equal(0, Program.GetNextSettingInfo(int.MaxValue)._id);
        }

        /// <summary>
        /// The real tables are read from the Data folder beside the test binaries.
        /// </summary>
        internal static readonly string RealData = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");

        /// <summary>
        /// A copy of the tables with SettingInfo.csv's data rows passed through edit (null drops).
        /// </summary>
        internal static string TableCopy(Func<string[], string[]> edit)
        {
            // Every table file is copied so that only SettingInfo.csv differs. Its header line is
            // kept as is. Each data row is split on plain commas, and a null from edit drops the
            // row.
            string tmp = App.NewDir();
            foreach (string f in Directory.GetFiles(RealData))
            {
                File.Copy(f, Path.Combine(tmp, Path.GetFileName(f)));
            }
            string csv = Path.Combine(tmp, "SettingInfo.csv");
            string[] lines = File.ReadAllLines(csv);
            File.WriteAllLines(csv, new[] { lines[0] }.Concat(lines.Skip(1).Select(l => edit(l.Split(',')))
                .Where(v => v != null).Select(v => string.Join(",", v))));
            return tmp;
        }

        [Fact]
        public void StatusZeroRowsAreSkipped()
        {
            string tmp = TableCopy(delegate (string[] v)
            {
                if (v[0] == "10002" || v[0] == "120002")
                {
                    // Column 5 is the row status; 0 marks the row as skipped.
                    v[5] = "0";
                }
                return v;
            });
            bool[] mask = null;
            // LoadTables changes global state, so the mask and a new ToolSettingData are both
            // taken while the edited tables are loaded. The finally block restores the real tables
            // even when that fails.
            ToolSettingData d = App.Ui(delegate
            {
                try
                {
                    Program.LoadTables(tmp);
                    mask = Program.GetSettingInfoMask();
                    return new ToolSettingData();
                }
                finally
                {
                    Program.LoadTables(RealData);
                }
            });
            // The skipped row has no data type (-1), while its neighbours keep their defaults: 0,
            // 1 and 100.
            Assert.Equal(-1, d.GetDataType(10002));
            Assert.Equal(0, d.GetIntData(10001));
            Assert.Equal(1, d.GetIntData(10003));
            Assert.Equal(100, d.GetIntData(11009));
            // Only rows with id 20000 and up reach the mask, so the skipped device row 120002
            // clears mask bits while the nearby bits stay set.
            Assert.False(mask[0x0B01] || mask[0x0B02]);
            Assert.True(mask[0x0B00] && mask[0x0B80]);
        }

        [Fact]
        public void HexNumberSavedAndListDefaultFoundByNumber()
        {
            // 11009 as a hex-number row; 10002 on list 10, whose numbers (10, 0, 1, ...) are not
            // its indexes, with default number 3.
            string tmp = TableCopy(delegate (string[] v)
            {
                if (v[0] == "11009")
                {
                    v[3] = "3";
                }
                if (v[0] == "10002")
                {
                    v[8] = "10";
                    v[11] = "3";
                }
                return v;
            });
            try
            {
                App.Ui(delegate
                {
                    UcSettingGrid g = new UcSettingGrid();
                    try
                    {
                        Program.LoadTables(tmp);
                        // The grid is built while the edited tables are loaded and keeps those
                        // rows after the real tables come back.
                        g.Init((int)UiID.BTN_SET_SETTING, false, new[] { 1 }, new[] { 20000 }, "", "", new[] { "" }, false);
                    }
                    finally
                    {
                        Program.LoadTables(RealData);
                    }
                    // 0x1F goes through the grid and back by Save and must come out unchanged.
                    Program.toolSettingData.SetIntData(11009, 0x1F);
                    g.UpdateToolSettingControlData();
                    g.SaveToolSetting();
                    Assert.Equal(0x1F, Program.toolSettingData.GetIntData(11009));
                    g.SetToolSetttingDefault();
                    // The default number 3 is looked up in list 10, whose numbers run 10, 0, 1, 2,
                    // 3, so it is found at index 4.
                    Assert.Equal(4, g.GetListSel(10002));
                });
            }
            finally
            {
                App.Ui(delegate
                {
                    // 100 is the table default for 11009, as seen in the status test.
                    Program.toolSettingData.SetIntData(11009, 100);
                    F.UpdateToolSetting();
                });
            }
        }

        [Fact]
        public void HexAndIpDefaults()
        {
            ToolSettingData d = new ToolSettingData();
            Assert.Equal(new byte[] { 0x5E, 0, 0, 0 }, d.GetByteData(10006));
            Assert.Equal(new byte[] { 0x0D, 0x0A, 0, 0 }, d.GetByteData(10007));
            Assert.Equal(new byte[] { 1, 0, 0, 127 }, d.GetByteData(10051));
        }

        [Fact]
        public void MaskCoversDeviceSettingsAndMenuBlocksCoverMask()
        {
            bool[] mask = Program.GetSettingInfoMask();
            int n = 0;
            // Every address a setting covers must be masked exactly when its id is 20000 or more
            // and its status is not 0. The count of masked bits must also equal n, which rules out
            // extra bits and overlapping rows.
            for (Program.SettingInfo si = Program.GetNextSettingInfo(-1); si._id != 0; si = Program.GetNextSettingInfo(si._id))
            {
                for (int i = 0; i < si._datasize; i++)
                {
                    Assert.True(mask[si._address + i] == (si._id >= 20000 && si._status != 0), si._id.ToString());
                }
                n += si._id >= 20000 && si._status != 0 ? si._datasize : 0;
            }
            Assert.Equal(n, mask.Count(m => m));
            bool[] blocks = new bool[0x10000];
            for (Program.MenuSymbolInfo mi = Program.GetNextMenuSymbolInfo(-1); mi.enable; mi = Program.GetNextMenuSymbolInfo(mi._id))
            {
                // A menu entry with data size 0 counts as a 256-address block, and the walk stops
                // at the first entry that is not enabled.
                for (int i = 0; i < (mi._datasize == 0 ? 256 : mi._datasize); i++)
                {
                    blocks[mi._address + i] = true;
                }
            }
            for (int a = 0; a < mask.Length; a++)
            {
                // Every masked address must fall inside some menu block.
                Assert.False(mask[a] && !blocks[a], a.ToString("X4"));
            }
            // Changing the returned array must not reach the next call, so each call returns its
            // own array.
            mask[0] = true;
            Assert.False(Program.GetSettingInfoMask()[0]);
        }

        /// <summary>
        /// Exposes the protected OnLeave so the test can leave the box without a form.
        /// </summary>
        private class Box : NumTextBox
        {
            public void LeaveBox()
            {
                OnLeave(EventArgs.Empty);
            }
        }

        [Fact]
        public void NumTextBoxRefusesOutOfRange()
        {
            Box b = new Box { MinValue = 10, MaxValue = 100 };
            b.Text = "50";
            Assert.True(b.IsValid);
            // "101" is above the maximum, "9" is below the minimum and "5x" is not a number.
            // Leaving the box after each one restores the last valid text, "50".
            foreach (string bad in new[] { "101", "9", "5x" })
            {
                b.Text = bad;
                Assert.False(b.IsValid, bad);
                b.LeaveBox();
                Assert.Equal("50", b.Text);
            }
            Assert.Equal(50UL, b.ulongValue);
        }
    }
}
