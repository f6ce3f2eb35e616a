/*
 * Drives the Manage page end to end: a test captures an image, saves it to the device's temp
 * storage, and then lists, formats or fetches it with the page's buttons. It then waits on the
 * scanner's busy flag and on the page's list and label. Entries reads the list box on the UI
 * thread. List returns only after a listing has filled the list or put text in the label. The last
 * two tests call the static parsers for directory frames and file chunks directly, with no device.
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
    /// The images stored in the device, on the Manage page.
    /// </summary>
    public class ManageTests : AppTest
    {
        private static string[] Entries()
        {
            return App.Ui(() => F.lstEntries.Items.Cast<object>().Select(o => o.ToString()).ToArray());
        }

        /// <summary>
        /// Lists one storage and waits for the listing's end.
        /// </summary>
        private static string[] List(bool temp)
        {
            App.Click(temp ? F.btnDirT : F.btnDirP);
            // An empty storage adds no entries but sets the label, so waiting for either one, with
            // the scanner idle, covers both outcomes.
            Assert.True(App.WaitFor(() => !Program.IsScannarBusy() && (F.lstEntries.Items.Count > 0 || F.lblManage.Text.Length > 0)), "no listing");
            return Entries();
        }

        /// <summary>
        /// Captures an image and saves it in the device's temp storage; gives the captured file.
        /// </summary>
        private static string CaptureAndSave()
        {
            App.Connect();
            string file = ImageTests.Capture();
            App.Click(F.btnSaveTemp);
            Assert.Equal(Program.FindSentenceString(700000012), App.Message());
            return file;
        }

        [Fact]
        public void SavedImagesAreListed()
        {
            string file = CaptureAndSave();
            App.Click(F.btnSavePerm);
            Assert.Equal(Program.FindSentenceString(700000012), App.Message());
            // Each entry ends with "," and the byte size, so the captured file's size ties the
            // listed entry to it.
            string size = "," + new FileInfo(file).Length;
            Assert.Contains(List(true), e => e.StartsWith("RAM    IMG") && e.EndsWith(".JPG" + size));
            // Listing one storage replaces the other storage's entries rather than adding to them.
            Assert.True(Entries().All(e => e.StartsWith("RAM ")));
            Assert.Contains(List(false), e => e.StartsWith("EEPROM IMG") && e.EndsWith(".JPG" + size));
            Assert.Equal("", App.Ui(() => F.lblManage.Text));
        }

        [Fact]
        public void FormatEmptiesStorage()
        {
            CaptureAndSave();
            App.Click(F.btnFmtRam);
            Assert.Equal(Program.FindSentenceString(700000013), App.Message());
            Assert.Empty(List(true));
            Assert.Equal(Program.FindSentenceString(700000015), App.Ui(() => F.lblManage.Text));
        }

        [Fact]
        public void GetImageShowsStoredImage()
        {
            string file = CaptureAndSave();
            // Cleared first so that LastImagePath cannot already match an earlier image.
            App.Ui(() => F.ucImage.ImageClear());
            List(true);
            App.Ui(() => F.lstEntries.SelectedIndex = F.lstEntries.Items.Count - 1);
            // A snapshot of the folder; the fetched file is whatever appears beyond it.
            string[] before = Directory.GetFiles(Program.monitordir);
            App.Click(F.btnGetImage);
            string got = null;
            Assert.True(App.WaitFor(delegate
            {
                got = Directory.GetFiles(Program.monitordir).Except(before).FirstOrDefault();
                return got != null && (string)App.Get(F.ucImage, "LastImagePath") == got && !Program.IsScannarBusy();
            }), "no image shown");
            Assert.NotNull(App.Get(F.ucImage, "monimage"));
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(got));
            Assert.Null(App.OpenMessage());
        }

        [Fact]
        public void GetFileStoresItsBytes()
        {
            string file = CaptureAndSave();
            List(true);
            App.Ui(() => F.lstEntries.SelectedIndex = F.lstEntries.Items.Count - 1);
            // The storage name is padded to seven characters ("RAM    ", "EEPROM "), so
            // Substring(7) leaves e.g. "IMG1.JPG,1234" and the split keeps "IMG1.JPG".
            string name = Entries().Last().Substring(7).Split(',')[0];
            string path = Path.Combine(Program.monitordir, name);
            // Deleted so that the byte comparison below cannot pass on a file left by an earlier
            // run.
            File.Delete(path);
            App.Click(F.btnGetFile);
            Assert.True(App.WaitFor(() => F.lblManage.Text == path && !Program.IsScannarBusy()), "no file");
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(path));
            Assert.Null(App.OpenMessage());
        }

        [Fact]
        public void ParseDirEntriesSplitsFramesAndEntries()
        {
            // Each frame runs from '^' to CRLF and holds entries separated by '/'; empty input or
            // an empty frame yields no entries.
            List<string> e = Program.ParseDirEntries(Encoding.ASCII.GetBytes("^A.JPG,10/B.BMP,20\r\n^C.JPG,30\r\n"));
            Assert.Equal(new[] { "A.JPG,10", "B.BMP,20", "C.JPG,30" }, e);
            Assert.Empty(Program.ParseDirEntries(new byte[0]));
            Assert.Empty(Program.ParseDirEntries(Encoding.ASCII.GetBytes("^\r\n")));
        }

        [Fact]
        public void AppendChunkChecksEveryChunk()
        {
            MemoryStream ms = new MemoryStream();
            // Chunks are "total,offset,hex"; 0 means more is due, 1 means the total is reached,
            // and -1 is an error. Here 2 of 4 bytes arrive at offset 0.
            Assert.Equal(0, Program.AppendChunk(ms, "4,0,0102"));
            // Offset 3 does not follow the 2 bytes already held, so it is refused, and the final
            // array shows nothing was written.
            Assert.Equal(-1, Program.AppendChunk(ms, "4,3,03"));
            Assert.Equal(1, Program.AppendChunk(ms, "4,2,0304"));
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, ms.ToArray());
            // Rejected: a non-hex digit, 3 bytes against a total of 2, an odd count of digits, and
            // a missing data field.
            foreach (string bad in new[] { "4,0,0G", "2,0,010203", "4,0,012", "4,0" })
            {
                Assert.Equal(-1, Program.AppendChunk(new MemoryStream(), bad));
            }
        }
    }
}
