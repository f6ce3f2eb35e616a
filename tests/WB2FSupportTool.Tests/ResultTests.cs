/*
 * Exercises the result views and the Command page against the connected device: Read, Tune lot and
 * SUP streams, boot loader start and end, COMGET with RESET, INIT, and commands sent with the
 * page's own framing. Tests pick commands through the Command helper, press buttons and wait on
 * text boxes, flags and the monitor list. App.Monitor(true) gives the lines sent and
 * App.Monitor(false) the lines received, with control bytes shown as <0D><0A>. Tests that change
 * device memory, tool settings or framing put them back in finally blocks so later tests see the
 * usual values. ParseResult is checked on its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using WB2FSupportTool;
using Xunit;

namespace WB2FSupportTool.Tests
{
    /// <summary>
    /// Read page, Tune log, SUP streams, any command from the Command page.
    /// </summary>
    public class ResultTests : AppTest
    {
        private static string[] Lines(System.Windows.Forms.TextBox t)
        {
            // Empty lines are dropped, so a trailing CRLF adds no line.
            return App.Ui(() => t.Text).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Picks a command of the Command page by its id, with an argument.
        /// </summary>
        private static void Command(Const.CMD id, string arg = "")
        {
            App.Ui(delegate
            {
                // Relies on the combo box holding the commands in GetCommandList order, so the
                // index found is also the combo index.
                int i = Program.GetCommandList().ToList().FindIndex(c => c.id == (int)id);
                Assert.True(i >= 0, id.ToString());
                F.cmbCommand.SelectedIndex = i;
                F.txtArg.Text = arg;
            });
        }

        [Fact]
        public void BootLoaderStartShowsBootLine()
        {
            App.Connect();
            try
            {
                App.Click(F.btnBootStart);
                Assert.True(App.WaitFor(() => F.txtBoot.Text.Contains("BOOT")), "no boot line");
                // The start must have sent "^info" followed by CRLF.
                Assert.Contains("^info<0D><0A>", App.Monitor(true));
                // End reopens the serial port of 10019, which is not there: the link stays closed.
                App.Click(F.btnBootEnd);
                Assert.True(App.Clicked());
                Assert.False(Program.IsOpen());
            }
            finally
            {
                // Turns file send mode off whatever the outcome, so later tests do not start in
                // that mode.
                App.Ui(() => Program.scanner.SerialSetFileSendMode(false));
            }
        }

        [Fact]
        public void ReadShowsTableResultAndCorners()
        {
            App.Connect();
            App.Ui(delegate
            {
                F.tabLeft.SelectedTab = F.tabRead;
                F.cmbTable.SelectedIndex = 3;
            });
            App.Click(F.btnRead);
            // Exactly one line together with valid symbol info means the whole result has been
            // parsed.
            Assert.True(App.WaitFor(() => Lines(F.txtResultRead).Length == 1 && F.syminfovalid), "no result");
            Assert.Matches(@"^\[03\] T03-\d{4}$", Lines(F.txtResultRead)[0]);
            FormMain.SYM_INFO s = App.Ui(() => F.symlist.Single());
            // Table 3 covers the frame: the stand-in's 200 px square sits in its middle.
            Assert.Equal(new[] { 540, 739, 739, 540 }, s.X);
            Assert.Equal(new[] { 380, 380, 579, 579 }, s.Y);
        }

        [Fact]
        public void TuneLotRunsUntilStop()
        {
            App.Connect();
            App.Click(F.btnLot);
            Assert.True(App.WaitFor(() => Lines(F.txtResultTune).Length >= 2), "no tune lines");
            // Starting a lot brings the Tune tab forward.
            Assert.Equal((int)Const.RESULTTAB.TUNE, App.Ui(() => F.tabResult.SelectedIndex));
            Assert.Matches(@"^LOT \d{4} B=128 T=00$", Lines(F.txtResultTune)[0]);
            App.Click(F.btnTuneStop);
            // Waits for the device's OK-00 to the stop before checking that the stream has ended.
            Assert.True(App.WaitFor(() => App.Monitor(false).Any(l => l.Contains("OK-00"))), "no stop reply");
            Assert.Contains("^stop<0D><0A>", App.Monitor(true));
            // The stream (a line every 200 ms) has ended: nothing after the stop's reply.
            Thread.Sleep(600);
            List<string> rx = App.Monitor(false);
            // Only lines after the first OK-00 count; lines received before the stop may still
            // hold LOT lines.
            Assert.DoesNotContain(rx.Skip(rx.FindIndex(l => l.Contains("OK-00")) + 1), l => l.Contains("LOT "));
        }

        [Fact]
        public void DisconnectDuringLotThenConnectReadsSettings()
        {
            App.Connect();
            App.Click(F.btnLot);
            Assert.True(App.WaitFor(() => Lines(F.txtResultTune).Length >= 1), "no tune lines");
            App.Click(F.btnDisconnect);
            Assert.True(App.WaitFor(() => !Program.IsOpen()));
            // Cleared so the check below sees only what the new connection sends.
            App.Ui(() => F.lstMonitor.Items.Clear());
            App.Connect();
            // Connecting again must still send "g2100b20", although the disconnect cut off the lot
            // stream rather than stopping it.
            Assert.Contains("^g2100b20<0D><0A>", App.Monitor(true));
        }

        [Fact]
        public void SupaFromCommandPageStreamsUntilStop()
        {
            App.Connect();
            Command(Const.CMD.SUPA);
            App.Click(F.btnSend);
            // Both at least two lines and the symbol point flag are needed, so the stream is known
            // to be running.
            Assert.True(App.WaitFor(() => Lines(F.txtResultSup1).Length >= 2 && F.supsymptvalid), "no SUP1 lines");
            Assert.True(Program.IsSupMode());
            Assert.Equal((int)Const.RESULTTAB.SUP1, App.Ui(() => F.tabResult.SelectedIndex));
            Assert.Matches(@"^T00-\d{4}$", Lines(F.txtResultSup1)[0]);
            App.Click(F.btnCmdStop);
            // Stop must end SUP mode, drop the symbol flag and leave the scanner idle.
            Assert.True(App.WaitFor(() => !Program.IsSupMode() && !F.supsymptvalid && !Program.IsScannarBusy()), "still streaming");
            Assert.Contains("^stop<0D><0A>", App.Monitor(true));
        }

        [Fact]
        public void ComgetThenResetReopensWithDeviceSerialSettings()
        {
            App.Connect();
            try
            {
                // COMGET reports this value as its first field.
                App.Device.Memory[0x2110] = 7;
                Command(Const.CMD.COMGET);
                App.Click(F.btnSend);
                Assert.True(App.WaitFor(() => Program.scanner.GetComgetRes() != null && !Program.IsScannarBusy()), "no comget");
                Assert.Equal(7, Program.scanner.GetComgetRes()[0]);
                Command(Const.CMD.RESET);
                App.Click(F.btnSend);
                // The longer wait leaves time for the link to reopen after RESET.
                Assert.Equal(Program.FindSentenceString(700000004), App.Message(20000));
                Assert.True(Program.IsOpen());
                // The reopened link takes its setting from the device: 7 in device memory shows up
                // as 8 in tool setting 10002.
                Assert.Equal(8, Program.toolSettingData.GetIntData(10002));
                // The reset clears the COMGET result.
                Assert.Null(Program.scanner.GetComgetRes());
                App.Ui(() => F.lstMonitor.Items.Clear());
                App.Click(F.btnVer);
                // A VER reply shows that the reopened link carries traffic.
                Assert.True(App.WaitFor(() => App.Monitor(false).Any(l => l.Contains("VSTUB"))), "no reply after reset");
            }
            finally
            {
                App.Device.Memory[0x2110] = 3;
                App.Ui(() => Program.toolSettingData.SetIntData(10002, 4));
            }
        }

        [Fact]
        public void InitRestoresDefaultsAndFraming()
        {
            App.Connect();
            try
            {
                // Both sides framed with '!' and a changed value, as after writing them.
                App.Device.Memory[0x0B00] = 7;
                App.Device.Memory[0x2104] = (byte)'!';
                App.Ui(delegate
                {
                    // The tool prefix is set to 0x21 ('!') as well, and PrefixChange applies it,
                    // so both sides agree and INIT can still get through.
                    Program.toolSettingData.SetByteData(10006, new byte[] { 0x21, 0, 0, 0 });
                    Program.scanner.PrefixChange();
                });
                Command(Const.CMD.INIT);
                App.Click(F.btnSend);
                Assert.Equal(Program.FindSentenceString(700000006), App.Message());
                // INIT resets the tool's framing: prefix '^', suffix CR LF, and setting 10008 to
                // 0.
                Assert.Equal(new byte[] { 0x5E, 0, 0, 0 }, Program.toolSettingData.GetByteData(10006));
                Assert.Equal(new byte[] { 0x0D, 0x0A, 0, 0 }, Program.toolSettingData.GetByteData(10007));
                Assert.Equal(0, Program.toolSettingData.GetIntData(10008));
                // After INIT the settings are read again; the progress bar going hidden marks the
                // end of that read.
                Assert.True(App.WaitFor(() => Program.IsReceived() && !F.progressBar1.Visible), "no re-read");
                Assert.Equal(128, App.Ui(() => Program.settingData.GetSettingData(0x0B00)));
                // The device's framing byte at 0x2104 is back to '^' as well.
                Assert.Equal((byte)'^', App.Device.Memory[0x2104]);
            }
            finally
            {
                App.Device.Memory[0x2104] = 0x5E;
                App.Device.Memory[0x0B00] = 128;
                App.Ui(delegate
                {
                    Program.toolSettingData.SetByteData(10006, new byte[] { 0x5E, 0, 0, 0 });
                    Program.scanner.PrefixChange();
                });
            }
        }

        [Fact]
        public void OwnFramingGoesOutAsTyped()
        {
            App.Connect();
            Command(Const.CMD.VER, " 1");
            App.Ui(delegate
            {
                F.chkOwnFrame.Checked = true;
                // Prefix '^' and suffix CR LF are typed by hand to match the framing INIT
                // restores, so the device still answers.
                F.hexPrefix.SetData(new byte[] { 0x5E, 0, 0, 0 });
                F.hexSuffix.SetData(new byte[] { 0x0D, 0x0A, 0, 0 });
                F.chkChecksum.Checked = true;
            });
            try
            {
                App.Click(F.btnSend);
                // "^ver 1": 0x5E+0x76+0x65+0x72+0x20+0x31 = 0x1FC, two's complement low byte 04.
                Assert.True(App.WaitFor(() => App.Monitor(true).Contains("^ver 104<0D><0A>")), string.Join("|", App.Monitor(true)));
                Assert.True(App.WaitFor(() => App.Monitor(false).Any(l => l.Contains("VSTUB"))), "no reply");
            }
            finally
            {
                // Own framing and checksum are switched off so later sends use the tool's framing.
                App.Ui(() => F.chkOwnFrame.Checked = F.chkChecksum.Checked = false);
            }
        }

        [Fact]
        public void NgReplyToUnknownCommandShowsNgMessage()
        {
            App.Connect();
            Command(Const.CMD.VER);
            App.Ui(delegate
            {
                F.chkOwnFrame.Checked = true;
                F.hexPrefix.SetData(new byte[] { 0x40, 0, 0, 0 });
                F.hexSuffix.SetData(new byte[] { 0x0D, 0x0A, 0, 0 });
            });
            try
            {
                // The device knows no "@ver": NG-01, sent again as often as Command.csv says.
                App.Click(F.btnSend);
                // Sentence 700000008 is filled with the command name and the NG number.
                Assert.Equal(string.Format(Program.FindSentenceString(700000008), "ver", 1), App.Message());
                // The command is sent once plus the retry count from FindCommandInfo; with a retry
                // count of 1, that makes two "@ver" lines.
                Assert.Equal(1 + Program.FindCommandInfo((int)Const.CMD.VER).retry, App.Monitor(true).Count(l => l == "@ver<0D><0A>"));
            }
            finally
            {
                App.Ui(() => F.chkOwnFrame.Checked = false);
            }
        }

        [Fact]
        public void ParseResultSplitsCorners()
        {
            FormMain.SYM_INFO? s;
            // The text before the last '@' is the result. The eight numbers after it alternate X
            // and Y, so 1,3,5,7 are X and 2,4,6,8 are Y.
            Assert.Equal("a@T01", Program.ParseResult("a@T01@1,2,3,4,5,6,7,8", out s));
            Assert.Equal(new[] { 1, 3, 5, 7 }, s.Value.X);
            Assert.Equal(new[] { 2, 4, 6, 8 }, s.Value.Y);
            // With no '@', with only seven numbers, or with a non-number, the body comes back
            // whole and no corners are set.
            foreach (string body in new[] { "NO READ", "T@1,2,3,4,5,6,7", "T@1,2,3,4,5,6,7,x" })
            {
                Assert.Equal(body, Program.ParseResult(body, out s));
                Assert.Null(s);
            }
        }
    }
}
