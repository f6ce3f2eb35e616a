/*
 * Exercises the connection life cycle of the form: connecting over TCP, UDP and a missing serial
 * port, auto-detect, cancelling the first read, writing changed settings, changing the command
 * prefix and handling NG replies. Most checks compare three views of the same data: the device's
 * memory, the tool's received settings and the sent lines in the monitor list.
 * AssertMaskedEqualDevice is the shared proof that a full read finished. Each test that changes
 * port type, prefix, checksum or device bytes restores them in finally, since all tests share one
 * form and one device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WB2FSupportTool;
using Xunit;

namespace WB2FSupportTool.Tests
{
    /// <summary>
    /// Connect, read all settings, write the changed ones, monitor, cancel.
    /// </summary>
    public class LinkTests : AppTest
    {
        internal static void AssertMaskedEqualDevice()
        {
            // The mask marks the addresses the tool reads from the device; only those are
            // compared.
            bool[] mask = Program.GetSettingInfoMask();
            App.Ui(delegate
            {
                for (int a = 0; a < mask.Length; a++)
                {
                    if (mask[a])
                    {
                        // Each masked address must be received and equal to the device's byte; on
                        // failure the address is printed as four hex digits.
                        Assert.True(Program.settingData.isReceive(a), a.ToString("X4"));
                        Assert.True(App.Device.Memory[a] == Program.settingData.GetSettingData(a), a.ToString("X4"));
                    }
                }
            });
        }

        [Fact]
        public void TcpConnectReadsAllThenDisconnects()
        {
            // Cleared first so the version check below can only pass if this connect read it.
            Program.strFWVER = "";
            // A 100 ms command delay for this connect only; restored to 0 in finally even if
            // connecting fails.
            App.Ui(() => Program.toolSettingData.SetIntData(10017, 100));
            try
            {
                App.Connect();
            }
            finally
            {
                App.Ui(() => Program.toolSettingData.SetIntData(10017, 0));
            }
            Assert.Contains("STUB 1.00", Program.strFWVER);
            AssertMaskedEqualDevice();
            // The command delay (10017) parts each sent command from the one before.
            List<DateTime> sent = App.Ui(() => F.lstMonitor.Items.Cast<object>().Select(o => o.ToString())
                .Where(l => l.Substring(12, 4) == " TX ").Select(l => DateTime.ParseExact(l.Substring(0, 12), "HH:mm:ss.fff", null)).ToList());
            // More than 5 sent commands, so the spacing check has gaps to measure.
            Assert.True(sent.Count > 5);
            for (int i = 1; i < sent.Count; i++)
            {
                // Each gap must be at least 90 ms: the 100 ms delay less 10 ms for clock and timer
                // jitter.
                Assert.True((sent[i] - sent[i - 1]).TotalMilliseconds >= 90, sent[i].ToString("ss.fff"));
            }
            // Disconnect must close the port and enable Connect again.
            App.Click(F.btnDisconnect);
            Assert.True(App.WaitFor(() => !Program.IsOpen() && F.btnConnect.Enabled));
        }

        [Fact]
        public void UdpConnectReadsAll()
        {
            try
            {
                // Connects over UDP; finally switches port type 10001 back to TCP so the next
                // tests connect as usual.
                App.Connect(Const.PORTTYPE.UDPIP);
                AssertMaskedEqualDevice();
                // One read must go out as the "^g0400b48" line over UDP too.
                Assert.Contains(App.Monitor(true), l => l.StartsWith("^g0400b48"));
            }
            finally
            {
                App.Disconnect();
                App.Ui(() => Program.toolSettingData.SetIntData(10001, (int)Const.PORTTYPE.TCPIP));
            }
        }

        [Fact]
        public void ConnectToNothingFailsWithMessage()
        {
            App.Disconnect();
            App.Ui(delegate
            {
                Program.toolSettingData.SetIntData(10001, (int)Const.PORTTYPE.TCPIP);
                // Port setting 10052 is aimed 90 above the device's TCP port, where the connect
                // attempt is expected to fail.
                Program.toolSettingData.SetIntData(10052, App.TcpPort + 90);
            });
            App.Click(F.btnConnect);
            // Failure shows sentence 700000001, leaves the port closed and Connect enabled for
            // another try.
            Assert.Equal(Program.FindSentenceString(700000001), App.Message());
            Assert.False(Program.IsOpen());
            Assert.True(App.Ui(() => F.btnConnect.Enabled));
        }

        private static void SerialToMissingPort()
        {
            App.Disconnect();
            App.Ui(delegate
            {
                // Serial port type with port name COM99 in setting 10019, which the test expects
                // to be absent; UpdateButtons refreshes the form for the new type.
                Program.toolSettingData.SetIntData(10001, (int)Const.PORTTYPE.SERIAL);
                Program.toolSettingData.SetStringData(10019, "COM99");
                F.UpdateButtons();
            });
        }

        [Fact]
        public void SerialConnectToMissingPortFailsThenTcpConnects()
        {
            SerialToMissingPort();
            App.Click(F.btnConnect);
            Assert.Equal(Program.FindSentenceString(700000001), App.Message());
            Assert.False(Program.IsOpen());
            // App.Connect must still succeed after the failed serial attempt.
            App.Connect();
        }

        [Fact]
        public void AutoDetectWithoutReaderKeepsGoingUntilStopped()
        {
            SerialToMissingPort();
            string none = Program.FindSentenceString(700000020);
            try
            {
                App.Click(F.btnAutoDetect);
                // The "no reader" sentence showing twice in the monitor proves detection starts
                // another pass instead of stopping; 60 s covers both passes.
                Assert.True(App.WaitFor(() => F.lstMonitor.Items.Cast<object>().Count(l => l.ToString() == none) >= 2, 60000),
                    "fewer than two passes");
                // Detection without a reader must not open a message box.
                Assert.Null(App.OpenMessage());
                // A second click on the same button stops detection and gives Connect back.
                App.Click(F.btnAutoDetect);
                Assert.True(App.Clicked());
                Assert.False(Program.scanner.IsAutoDetect());
                Assert.True(App.Ui(() => F.btnConnect.Enabled));
            }
            finally
            {
                // Detection is stopped and the port type reset even when an assertion failed.
                Program.scanner.AutoDetectStop();
                Program.toolSettingData.SetIntData(10001, (int)Const.PORTTYPE.TCPIP);
            }
        }

        [Fact]
        public void AutoDetectSuccessEndsDetection()
        {
            SerialToMissingPort();
            try
            {
                App.Click(F.btnAutoDetect);
                Assert.True(App.Clicked());
                Assert.True(Program.scanner.IsAutoDetect());
                // Called directly as if detection had found a reader; the message then starts with
                // the port name "COM99: ".
                F.AutoDetectEndNotify(true);
                Assert.StartsWith("COM99: ", App.Message());
                Assert.False(Program.scanner.IsAutoDetect());
                // The button's text returns to "Auto detect" once detection is over.
                Assert.Equal("Auto detect", App.Ui(() => F.btnAutoDetect.Text));
                Assert.True(App.Ui(() => F.btnConnect.Enabled));
            }
            finally
            {
                Program.scanner.AutoDetectStop();
                Program.toolSettingData.SetIntData(10001, (int)Const.PORTTYPE.TCPIP);
            }
        }

        [Fact]
        public void CancelDuringReadStopsItAndRefusesUpload()
        {
            App.Disconnect();
            App.Ui(delegate
            {
                Program.toolSettingData.SetIntData(10001, (int)Const.PORTTYPE.TCPIP);
                // The right TCP port this time, so only the cancel can stop the read.
                Program.toolSettingData.SetIntData(10052, App.TcpPort);
                F.UpdateButtons();
            });
            App.Ui(delegate
            {
                Assert.True(F.btnConnect.CanSelect);
                // Click and cancel share one UI-thread call, so nothing else on that thread runs
                // between them.
                F.btnConnect.PerformClick();
                // Cancel at once, as the progress bar's Cancel button does.
                Program.scanner.ProgressCancel();
            });
            // Cancelling shows sentence 700000002, hides the progress bar and leaves the settings
            // marked as not received.
            Assert.Equal(Program.FindSentenceString(700000002), App.Message());
            Assert.False(App.Ui(() => F.progressBar1.Visible));
            Assert.False(Program.IsReceived());
            // CSV upload before every setting is read: refused with its message.
            App.Click(UcSettingButton("button1"));
            // The expected text takes two lookups: MSG_SET2's window object info gives the
            // sentence id, which is then turned into text.
            Assert.Equal(Program.FindSentenceString(Program.FindWindowObjectInfo(UiID.MSG_SET2).sentence), App.Message());
        }

        [Fact]
        public void ReceivedIpRowIsShownAndKeptByItsEditor()
        {
            // Row 110001 (4 bytes at 0x0302) as an IP-address row.
            string tmp = ToolSettingsTests.TableCopy(delegate (string[] v)
            {
                if (v[0] == "110001")
                {
                    v[3] = "5";
                }
                return v;
            });
            // The 4 bytes at 0x0302 are saved so they can be put back in finally.
            byte[] old = Program.settingData.GetSettingData(0x0302, 4);
            try
            {
                App.Ui(delegate
                {
                    UcSettingGrid g = new UcSettingGrid();
                    try
                    {
                        // The altered table is loaded only for Init; the real tables are reloaded
                        // in finally so a throwing Init does not leave it in place.
                        Program.LoadTables(tmp);
                        g.Init((int)UiID.BTN_SET_SETTING, true, new[] { 100000 }, new[] { 333204 }, "", "", new[] { "" }, true);
                    }
                    finally
                    {
                        Program.LoadTables(ToolSettingsTests.RealData);
                    }
                    // As a reply from the reader stores it.
                    Program.settingData.SetSettingData(0x0302, new byte[] { 4, 3, 2, 1 });
                    g.UpdateSettingControlData();
                    Assert.Equal("1.2.3.4", g.GetSettingData(110001).data);
                    // Clicking the row's label B110001 opens its editor, and clearLastControl
                    // closes it again.
                    App.Call(g, "label_Click", new System.Windows.Forms.Label { Name = "B110001" }, EventArgs.Empty);
                    g.clearLastControl();
                    // Opening and closing the editor must leave the pending bytes in their stored
                    // order, not reversed.
                    Assert.Equal(new byte[] { 4, 3, 2, 1 }, Program.settingData.GetTempData(0x0302, 4));
                });
            }
            finally
            {
                // Restores the saved bytes even when an assertion failed.
                App.Ui(() => Program.settingData.SetSettingData(0x0302, old));
            }
        }

        internal static System.Windows.Forms.Button UcSettingButton(string name)
        {
            return (System.Windows.Forms.Button)App.Get(F.ucSetting, name);
        }

        [Fact]
        public void WriteSendsOnlyChangedValues()
        {
            App.Connect();
            // XOR with 0x11 always changes the byte, e.g. 128 becomes 145 (0x91); the table value
            // moves to the next of 0 to 7, e.g. 7 wraps to 0.
            byte b = (byte)(App.Device.Memory[0x0B00] ^ 0x11);
            byte t = (byte)((App.Device.Memory[0x0213] + 1) % 8);
            try
            {
                App.Ui(delegate
                {
                    Program.settingData.SetTempData(0x0B00, new byte[] { b });
                    Program.settingData.SetTempData(0x0213, new byte[] { t });
                    Program.UpdateButtons();
                });
                // Cleared so only this write's lines are counted.
                App.Ui(() => F.lstMonitor.Items.Clear());
                App.Click(F.btnWrite);
                // The write is done when the scanner is idle, the progress bar hidden and nothing
                // is left modified.
                Assert.True(App.WaitFor(() => !Program.IsScannarBusy() && !F.progressBar1.Visible && !Program.settingData.isModified()));
                Assert.Equal(b, App.Device.Memory[0x0B00]);
                Assert.Equal(t, App.Device.Memory[0x0213]);
                List<string> s = App.Monitor(true).Where(l => l.StartsWith("^s")).ToList();
                // Exactly two set commands, in address order 0x0213 then 0x0B00, each value as two
                // hex digits, e.g. "^s0213x01<0D><0A>" for table 1; no unchanged value is sent.
                Assert.Equal(new[] { string.Format("^s0213x{0:X2}<0D><0A>", t), string.Format("^s0B00x{0:X2}<0D><0A>", b) }, s);
                // With nothing left to write, Write is disabled.
                Assert.False(App.Ui(() => F.btnWrite.Enabled));
            }
            finally
            {
                // Device bytes are put back directly, without a write from the tool.
                App.Device.Memory[0x0B00] = 128;
                App.Device.Memory[0x0213] = 0;
            }
        }

        [Fact]
        public void PrefixWriteReframesBothSides()
        {
            App.Connect();
            try
            {
                // '!' is 0x21: the device's prefix byte at 0x2104 and tool setting 10006 must both
                // take it.
                WritePrefix((byte)'!');
                Assert.Equal((byte)'!', App.Device.Memory[0x2104]);
                Assert.Equal(new byte[] { 0x21, 0, 0, 0 }, Program.toolSettingData.GetByteData(10006));
                // The tool page's hex text must show the new prefix too.
                Assert.True(App.WaitFor(() => F.ucToolGrid.GetHexText(10006)[0] == 0x21), "tool page");
                App.Ui(() => F.lstMonitor.Items.Clear());
                App.Ui(() => F.ReadAllSettings());
                Assert.True(App.WaitFor(() => Program.IsReceived() && !F.progressBar1.Visible), "read after the change");
                // Reads after the change go out with '!' in front, e.g. "!g2100b20", and must
                // still return every setting.
                Assert.Contains(App.Monitor(true), l => l.StartsWith("!g2100b20"));
                AssertMaskedEqualDevice();
                // Writing 0x5E back is sent under the '!' prefix, so its success also shows the
                // device took the new prefix.
                WritePrefix(0x5E);
                Assert.Equal(0x5E, App.Device.Memory[0x2104]);
                Assert.Equal(new byte[] { 0x5E, 0, 0, 0 }, Program.toolSettingData.GetByteData(10006));
            }
            finally
            {
                // Device and tool are forced back to 0x5E and PrefixChange is called, so both
                // sides frame commands alike again even if the test stopped midway.
                App.Device.Memory[0x2104] = 0x5E;
                App.Ui(delegate
                {
                    Program.toolSettingData.SetByteData(10006, new byte[] { 0x5E, 0, 0, 0 });
                    Program.scanner.PrefixChange();
                });
            }
        }

        private static void WritePrefix(byte p)
        {
            App.Ui(delegate
            {
                // Puts p as pending data at 0x2104 and refreshes the buttons so Write can be
                // clicked.
                Program.settingData.SetTempData(0x2104, new byte[] { p });
                Program.UpdateButtons();
            });
            App.Click(F.btnWrite);
            // The same completion wait as in WriteSendsOnlyChangedValues.
            Assert.True(App.WaitFor(() => !Program.IsScannarBusy() && !F.progressBar1.Visible && !Program.settingData.isModified()));
        }

        [Fact]
        public void NgReplyIsRetriedThenShown()
        {
            App.Connect();
            try
            {
                // The device wants a checksum now, the tool sends none: every g gets NG-03.
                App.Device.Memory[0x2101] = 1;
                App.Ui(() => F.lstMonitor.Items.Clear());
                App.Ui(() => F.ReadAllSettings());
                string text = App.Message();
                // The flag is cleared as soon as the message is taken, so the device answers
                // normally again.
                App.Device.Memory[0x2101] = 0;
                // The message fills sentence 700000008 with the command letter "g" and NG code 3.
                Assert.Equal(string.Format(Program.FindSentenceString(700000008), "g", 3), text);
                int tries = 1 + Program.FindCommandInfo((int)Const.CMD.GCMD).retry;
                // The first read at 0x0200 is sent once plus the configured retry count, e.g. 3
                // lines for 2 retries.
                Assert.Equal(tries, App.Monitor(true).Count(l => l.StartsWith("^g0200b30")));
                // The progress bar is hidden once the failure is shown.
                Assert.False(App.Ui(() => F.progressBar1.Visible));
            }
            finally
            {
                // Cleared again in case an assertion failed before the first reset.
                App.Device.Memory[0x2101] = 0;
            }
        }
    }
}
