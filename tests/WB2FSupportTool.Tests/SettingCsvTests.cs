/*
 * Covers the Setting page's CSV buttons against the connected device. Upload writes a FW-VER row,
 * an ADDRESS row, and then one row per address in the setting info mask. Download reads only the
 * rows after ADDRESS, writes them to the device and ends with a save. Format errors must leave the
 * scanner idle and the device unchanged, and a download with the link closed must not leave
 * progress showing. csvLineParse is called directly through reflection.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using WB2FSupportTool;
using Xunit;

namespace WB2FSupportTool.Tests
{
    /// <summary>
    /// Settings to a CSV file and a CSV file into the device (Setting page buttons).
    /// </summary>
    public class SettingCsvTests : AppTest
    {
        private static string Row(int addr, byte v)
        {
            // For example, Row(0x0B00, 0x7F) gives "0x0B00","0x7F", quotes included.
            return string.Format("\"0x{0:X4}\",\"0x{1:X2}\"", addr, v);
        }

        [Fact]
        public void UploadWritesRowPerMaskedAddress()
        {
            App.Connect();
            string path = Path.Combine(App.NewDir(), "up.csv");
            App.Click(LinkTests.UcSettingButton("button1"));
            App.FileDialog(path);
            Assert.True(App.WaitFor(() => File.Exists(path)), "no file");
            string[] lines = File.ReadAllLines(path);
            Assert.StartsWith("\"FW-VER\",\"" + Program.strFWVER + "\"", lines[0]);
            // The data rows follow this row, in mask order, with the device's current values.
            int at = System.Array.IndexOf(lines, "\"ADDRESS\",\"0\"");
            Assert.True(at > 0, "no ADDRESS row");
            bool[] mask = Program.GetSettingInfoMask();
            List<string> want = new List<string>();
            for (int a = 0; a < mask.Length; a++)
            {
                if (mask[a])
                {
                    want.Add(Row(a, App.Device.Memory[a]));
                }
            }
            Assert.Equal(want, lines.Skip(at + 1));
        }

        private static string WriteCsv(IEnumerable<string> rows)
        {
            string path = Path.Combine(App.NewDir(), "down.csv");
            File.WriteAllLines(path, rows, Encoding.ASCII);
            return path;
        }

        [Fact]
        public void DownloadWritesAllAndSaves()
        {
            App.Connect();
            // XOR with 0x22 always changes the byte, and (v + 3) % 8 never equals v, so both
            // writes are visible.
            byte b = (byte)(App.Device.Memory[0x0B00] ^ 0x22);
            byte t = (byte)((App.Device.Memory[0x0213] + 3) % 8);
            // A row before ADDRESS is not read, however it looks.
            List<string> rows = new List<string> { "\"FW-VER\",\"x\",,,,,,,", "junk,0x5", "\"ADDRESS\",\"0\"" };
            bool[] mask = Program.GetSettingInfoMask();
            for (int a = 0; a < mask.Length; a++)
            {
                if (mask[a])
                {
                    rows.Add(Row(a, a == 0x0B00 ? b : a == 0x0213 ? t : App.Device.Memory[a]));
                }
            }
            string path = WriteCsv(rows);
            try
            {
                App.Click(LinkTests.UcSettingButton("button2"));
                App.FileDialog(path);
                Assert.Equal(Program.FindSentenceString(100200005), App.Message());
                Assert.Equal(b, App.Device.Memory[0x0B00]);
                Assert.Equal(t, App.Device.Memory[0x0213]);
                // The last line sent holds "tsnv", which comes after the writes.
                Assert.Contains("tsnv<0D><0A>", App.Monitor(true).Last());
                // Message boxes are switched back on once the download is done.
                Assert.True(Program.m_CenterMessageBoxVisible);
            }
            finally
            {
                // Put back to 128 and 0, the values the other tests expect.
                App.Device.Memory[0x0B00] = 128;
                App.Device.Memory[0x0213] = 0;
            }
        }

        [Fact]
        public void DownloadWhileClosedLeavesToolUsable()
        {
            App.Connect();
            App.Disconnect();
            string path = WriteCsv(new[] { "\"ADDRESS\",\"0\"", Row(0x0B00, 5) });
            try
            {
                // The button may be disabled while the link is closed; then the click is skipped
                // and only the final state is checked.
                if (App.Ui(() => LinkTests.UcSettingButton("button2").Enabled))
                {
                    App.Click(LinkTests.UcSettingButton("button2"));
                    App.FileDialog(path);
                    Assert.True(App.Clicked(), "download still running");
                }
                // Refused or failed, but not left hanging: no endless progress, messages shown.
                Assert.True(App.WaitFor(() => Program.m_CenterMessageBoxVisible && !F.progressBar1.Visible, 5000),
                    "progress left open and messages switched off");
            }
            finally
            {
                // Clears the sending flag and any progress so later tests are not blocked.
                App.Set(F.ucSetting, "bSending", false);
                App.Ui(() => F.EndProgress());
            }
        }

        /// <summary>
        /// The rejected rows are a one-digit value, an address past 0xFFFF, a third field, and an
        /// empty line.
        /// </summary>
        [Theory]
        [InlineData("\"0x0B00\",\"0x5\"")]
        [InlineData("\"0x10000\",\"0x01\"")]
        [InlineData("\"0x0B00\",\"0x01\",\"0x02\"")]
        [InlineData("")]
        public void BadRowGivesFormatError(string bad)
        {
            App.Connect();
            string path = WriteCsv(new[] { "\"ADDRESS\",\"0\"", Row(0x0B00, 1), bad, Row(0x0B01, 2) });
            App.Click(LinkTests.UcSettingButton("button2"));
            App.FileDialog(path);
            Assert.Equal("File format error!!", App.Message());
            Assert.False(Program.IsScannarBusy());
            // The good row before the bad one is not written either, so no row is written once the
            // file holds a bad row.
            Assert.Equal(128, App.Device.Memory[0x0B00]);
        }

        [Fact]
        public void FileWithoutAddressRowGivesFormatError()
        {
            App.Connect();
            App.Click(LinkTests.UcSettingButton("button2"));
            App.FileDialog(WriteCsv(new[] { "\"FW-VER\",\"x\",,,,,,,", Row(0x0B00, 1) }));
            Assert.Equal("File format error!!", App.Message());
            Assert.False(Program.IsScannarBusy());
        }

        /// <summary>
        /// Quoted fields keep commas and turn doubled quotes into one. Unquoted fields are trimmed,
        /// an empty line is one empty field, and a quote inside an unquoted field stays as it is.
        /// </summary>
        [Theory]
        [InlineData("\"a\",\"b,c\"", "a|b,c")]
        [InlineData("\"say \"\"hi\"\"\", x ", "say \"hi\"|x")]
        [InlineData("", "")]
        [InlineData("a\"b,c", "a\"b|c")]
        public void CsvLineParse(string line, string fields)
        {
            string[] got = (string[])App.Call(F.ucSetting, "csvLineParse", line);
            Assert.Equal(fields.Split('|'), got);
        }
    }
}
