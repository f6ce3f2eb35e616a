/*
 * Drives the image panel of the running form through its buttons, mouse handlers and checkbox, and
 * checks the results in the monitor list, the monitordir folder, the device's memory and the
 * panel's fields. Capture is the shared step: it snapshots monitordir, clicks the capture button
 * and waits until the new file is the panel's last image and the scanner is idle, so the next step
 * starts from a settled state. Tests that change brightness, a table rectangle or setting 11001
 * put them back in finally blocks, because all tests share one form and one device. Offline tests
 * disconnect and load a blank JPEG from a file instead.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using WB2FSupportTool;
using Xunit;

namespace WB2FSupportTool.Tests
{
    /// <summary>
    /// Capture (single, continuous, divided), the panel's buttons, decode area.
    /// </summary>
    public class ImageTests : AppTest
    {
        /// <summary>
        /// Looks up a member of the image panel by name through App.Get; the cast fails if that
        /// member is not a Button.
        /// </summary>
        internal static Button ImageButton(string name)
        {
            return (Button)App.Get(F.ucImage, name);
        }

        /// <summary>
        /// Capture with the image panel's button; gives the new file in monitordir once shown.
        /// </summary>
        internal static string Capture()
        {
            // Snapshot of monitordir so the new capture can be told apart from files left by
            // earlier tests.
            string[] before = Directory.GetFiles(Program.monitordir);
            // The panel's buttons are off on the Manage page.
            App.Ui(() => F.tabLeft.SelectedTab = F.tabRead);
            // button8 is the button this helper uses to start a capture.
            App.Click(ImageButton("button8"));
            string file = null;
            // All three conditions are needed: the file can appear before the panel shows it, and
            // a scanner that is still busy would disturb the caller's next command.
            Assert.True(App.WaitFor(delegate
            {
                file = Directory.GetFiles(Program.monitordir).Except(before).FirstOrDefault();
                return file != null && (string)App.Get(F.ucImage, "LastImagePath") == file && !Program.IsScannarBusy();
            }), "no image shown");
            byte[] b = File.ReadAllBytes(file);
            // A complete JPEG begins with the FF D8 marker and ends with FF D9, so a file cut
            // short fails here.
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, b.Take(2));
            Assert.Equal(new byte[] { 0xFF, 0xD9 }, b.Skip(b.Length - 2));
            // "monimage" must hold the loaded picture, not only a path.
            Assert.NotNull(App.Get(F.ucImage, "monimage"));
            return file;
        }

        [Fact]
        public void CaptureShowsNewImage()
        {
            App.Connect();
            // Table index 5 is sent as two digits, which gives the "^sshot 05" line checked below,
            // with CR LF shown as <0D><0A>.
            App.Ui(() => F.cmbTable.SelectedIndex = 5);
            Capture();
            Assert.Contains("^sshot 05<0D><0A>", App.Monitor(true));
            // The shot must be followed by an image request line beginning "^ssimage1".
            Assert.Contains(App.Monitor(true), l => l.StartsWith("^ssimage1"));
        }

        [Fact]
        public void ContinuousCaptureFollowsBrightnessUntilStopped()
        {
            App.Connect();
            // checkBox1 switches continuous capture on and off.
            CheckBox cont = (CheckBox)App.Get(F.ucImage, "checkBox1");
            string[] before = Directory.GetFiles(Program.monitordir);
            try
            {
                App.Ui(() => cont.Checked = true);
                // Two new files prove that capture repeats rather than firing once.
                Assert.True(App.WaitFor(() => Directory.GetFiles(Program.monitordir).Except(before).Count() >= 2), "no images");
                App.Ui(() => F.trackBright.Value = 40);
                // Waiting for the byte at 0x0B00 on the device shows the slider change was written
                // before any image is judged.
                Assert.True(App.WaitFor(() => App.Device.Memory[0x0B00] == 40), "brightness not sent");
                // Only files made after this snapshot can carry the new brightness.
                string[] mid = Directory.GetFiles(Program.monitordir);
                Assert.True(App.WaitFor(() => Directory.GetFiles(Program.monitordir).Except(mid).Any()), "no image after");
                using (Bitmap b = new Bitmap(Directory.GetFiles(Program.monitordir).Except(mid).First()))
                {
                    // With brightness 40 the sampled pixel must read below 60 in red, which leaves
                    // room for JPEG rounding.
                    Assert.True(b.GetPixel(10, 10).R < 60, "image not darker");
                }
            }
            finally
            {
                // Cleanup runs even after a failed assertion, so later tests see capture off and
                // brightness back at 128.
                App.Ui(() => cont.Checked = false);
                Assert.True(App.WaitFor(() => !F.ImageContinueMode && !Program.IsScannarBusy()), "still capturing");
                // Brightness is reset through the tool's own send path and then awaited on the
                // device side.
                App.Ui(() => Program.scanner.ScommandSendByAddr(new ushort[] { 0x0B00 }, new byte[] { 128 }));
                Assert.True(App.WaitFor(() => App.Device.Memory[0x0B00] == 128 && !Program.IsScannarBusy()));
                App.Ui(() => F.ClearSendCompFlag());
            }
            // No file may appear in the 1.2 s after stopping, which proves the continuous loop
            // really ended.
            int n = Directory.GetFiles(Program.monitordir).Length;
            System.Threading.Thread.Sleep(1200);
            Assert.Equal(n, Directory.GetFiles(Program.monitordir).Length);
        }

        [Fact]
        public void PanelSavesClearsReloadsAndCopies()
        {
            App.Connect();
            string file = Capture();
            string target = Path.Combine(App.NewDir(), "copy.jpg");
            // button1 opens a save dialog; App.FileDialog answers it with the target path.
            App.Click(ImageButton("button1"));
            App.FileDialog(target);
            Assert.True(App.WaitFor(() => File.Exists(target)), "not saved");
            // The saved copy must be byte for byte the captured file.
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(target));
            // button4 must empty the panel and button6 must bring the image back.
            App.Click(ImageButton("button4"));
            Assert.True(App.WaitFor(() => App.Get(F.ucImage, "monimage") == null), "not cleared");
            App.Click(ImageButton("button6"));
            Assert.True(App.WaitFor(() => App.Get(F.ucImage, "monimage") != null), "not reloaded");
            // button5 must end with the message whose text is sentence 700000011.
            App.Click(ImageButton("button5"));
            Assert.Equal(Program.FindSentenceString(700000011), App.Message());
        }

        [Fact]
        public void DividedCaptureShowsNewImage()
        {
            App.Connect();
            try
            {
                // Tool setting 11001 set to 1024 must appear as "^igdiva 1024", and several
                // "^igdiva2" lines then show the image came in more than one request.
                App.Ui(() => Program.toolSettingData.SetIntData(11001, 1024));
                Capture();
                Assert.Contains(App.Monitor(true), l => l.StartsWith("^igdiva 1024"));
                Assert.True(App.Monitor(true).Count(l => l.StartsWith("^igdiva2")) > 1);
            }
            finally
            {
                // Reset to 0 even on failure so the setting does not leak into later tests.
                App.Ui(() => Program.toolSettingData.SetIntData(11001, 0));
            }
        }

        private static void Mouse(string handler, int x, int y)
        {
            // Calls the panel's handler directly on the UI thread, with a null sender and a single
            // left-button click at (x, y) and no wheel delta.
            App.Ui(() => App.Call(F.ucImage, handler, null, new MouseEventArgs(MouseButtons.Left, 1, x, y, 0)));
        }

        /// <summary>
        /// The box at its designed width (Mono's font scaling widens it), so the scale is exact.
        /// </summary>
        private static void PinBox()
        {
            App.Ui(delegate
            {
                ((Control)App.Get(F.ucImage, "pictureBox1")).Width = 320;
                // Redraws so the panel works out its scale from the new width.
                F.ucImage.ReDrawImage();
            });
        }

        private static void Drag(int x0, int y0, int x1, int y1)
        {
            // Down, move and up in that order, as a real drag delivers them; the release comes at
            // the same point as the last move.
            Mouse("pictureBox1_MouseDown", x0, y0);
            Mouse("pictureBox1_MouseMove", x1, y1);
            Mouse("pictureBox1_MouseUp", x1, y1);
        }

        [Fact]
        public void ConfirmWritesDraggedAreaToSelectedTable()
        {
            App.Connect();
            Capture();
            // With the 320-pixel box and a 1280-wide camera image each box pixel is 4 image
            // pixels, which the expected numbers below rely on.
            PinBox();
            App.Ui(delegate
            {
                F.tabLeft.SelectedTab = F.tabRead;
                F.cmbTable.SelectedIndex = 2;
            });
            // Table 2's rectangle sits at 0x0410, that is 0x0400 plus 2 times 8 bytes; it is saved
            // to be written back straight into the device at the end.
            byte[] before = App.Device.Memory.Skip(0x0410).Take(8).ToArray();
            try
            {
                // Emptied so that Assert.Empty below proves the zero-size drag sent nothing.
                App.Ui(() => F.lstMonitor.Items.Clear());
                // A press and release at one point is a click, not an area: confirming it must
                // leave the scanner idle.
                Drag(50, 50, 50, 50);
                App.Click(ImageButton("button2"));
                Assert.False(App.Ui(() => Program.IsScannarBusy()), "a click was taken as an area");
                Assert.Empty(App.Monitor(true));
                Drag(40, 30, 200, 150);
                App.Click(ImageButton("button2"));
                // Four little-endian 16-bit words x0, y0, x1, y1: the drag start (40,30) times 4
                // gives (160,120), and the end (200,150) times 4 minus 1 gives the inclusive
                // corner (799,599), which is 0x031F and 0x0257 stored low byte first.
                byte[] want = { 160, 0, 120, 0, 799 & 0xFF, 799 >> 8, 599 & 0xFF, 599 >> 8 };
                Assert.True(App.WaitFor(() => App.Device.Memory.Skip(0x0410).Take(8).SequenceEqual(want) && !Program.IsScannarBusy()),
                    "rectangle of table 2");
                // The form keeps the same rectangle in decst and deced.
                Assert.Equal(new Point(160, 120), F.decst);
                Assert.Equal(new Point(799, 599), F.deced);
            }
            finally
            {
                // Restored straight into device memory, without a send from the tool.
                Array.Copy(before, 0, App.Device.Memory, 0x0410, 8);
            }
        }

        /// <summary>
        /// A w x h JPEG file.
        /// </summary>
        internal static string ImageFile(int w, int h)
        {
            // Each call gets a new directory, so repeated calls never overwrite one another.
            string path = Path.Combine(App.NewDir(), "t.jpg");
            // A new Bitmap is blank; only its size matters to the callers.
            using (Bitmap b = new Bitmap(w, h))
            {
                b.Save(path, ImageFormat.Jpeg);
            }
            return path;
        }

        /// <summary>
        /// With a 640x480 image in the 320-pixel box the scale is 2: (40,30)-(200,150) becomes
        /// (80,60)-(399,299); a drag past the image is clamped to (639,479); a drag of zero width,
        /// (60,60)-(60,200), leaves the earlier (1,1)-(1,1) rectangle as it was.
        /// </summary>
        [Theory]
        [InlineData(200, 150, 40, 30, 80, 60, 399, 299)]
        [InlineData(100, 100, 1000, 1000, 200, 200, 639, 479)]
        [InlineData(60, 60, 60, 200, 1, 1, 1, 1)]
        public void AreaFollowsImageScale(int x0, int y0, int x1, int y1, int sx, int sy, int ex, int ey)
        {
            // Runs offline: the image comes from a file and ValidateSelectRect is called directly
            // instead of through the confirm button.
            App.Disconnect();
            string img = ImageFile(640, 480);
            App.Ui(delegate
            {
                F.ucImage.SetImage(img);
                // Seeds a known rectangle so that a rejected drag can be told from an accepted
                // one.
                F.SetDecRect(new Point(1, 1), new Point(1, 1));
            });
            PinBox();
            Drag(x0, y0, x1, y1);
            App.Ui(() => App.Call(F.ucImage, "ValidateSelectRect"));
            Assert.Equal(new Point(sx, sy), F.decst);
            Assert.Equal(new Point(ex, ey), F.deced);
        }

        [Fact]
        public void NewImageDisposesThePrevious()
        {
            App.Disconnect();
            string first = ImageFile(640, 480);
            string second = ImageFile(320, 240);
            Image old = null;
            App.Ui(delegate
            {
                F.ucImage.SetImage(first);
                old = (Image)App.Get(F.ucImage, "monimage");
                F.ucImage.SetImage(second);
            });
            // Reading a property of a disposed System.Drawing Image throws ArgumentException, so
            // this proves SetImage disposed the first image.
            Assert.Throws<ArgumentException>(() => old.Width);
            // The panel now holds the 320-wide second image.
            Assert.Equal(320, App.Ui(() => ((Image)App.Get(F.ucImage, "monimage")).Width));
        }

        [Fact]
        public void CompleteImageRules()
        {
            // A BMP placed at offset 16: 'B' and 'M', then the little-endian 32-bit size field
            // whose low byte is 30, so the whole file is 30 bytes.
            byte[] bmp = new byte[16 + 40];
            bmp[16] = (byte)'B';
            bmp[17] = (byte)'M';
            bmp[18] = 30;
            // With length 45 only 29 bytes follow the start, one short of 30, so the image is not
            // complete yet.
            Assert.Null(Program.CompleteImage(bmp, 16 + 29, true, 16));
            // With 40 bytes present the result is cut to the 30 bytes the header declares and
            // begins at the 'B'.
            Assert.Equal(30, Program.CompleteImage(bmp, 16 + 40, true, 16).Length);
            Assert.Equal((byte)'B', Program.CompleteImage(bmp, 16 + 40, true, 16)[0]);
            // Five bytes do not yet hold the whole size field, which ends 6 bytes in, so the
            // answer is null.
            Assert.Null(Program.CompleteImage(bmp, 16 + 5, true, 16));
            // A JPEG must end exactly on FF D9 at the given length; with start 0 all six bytes
            // come back.
            byte[] jpg = { 0xFF, 0xD8, 1, 2, 0xFF, 0xD9, 7 };
            Assert.Equal(new byte[] { 0xFF, 0xD8, 1, 2, 0xFF, 0xD9 }, Program.CompleteImage(jpg, 6, false, 0));
            // With start 2 the bytes from index 2 through the end marker are returned, with no
            // leading FF D8 required.
            Assert.Equal(new byte[] { 1, 2, 0xFF, 0xD9 }, Program.CompleteImage(jpg, 6, false, 2));
            // Length 7 leaves byte 7 after the marker, so the data does not end on it; length 5
            // cuts the marker in half; both give null.
            Assert.Null(Program.CompleteImage(jpg, 7, false, 0));
            Assert.Null(Program.CompleteImage(jpg, 5, false, 0));
        }

        [Fact]
        public void ImageWithoutDataEndsAsFailed()
        {
            App.Disconnect();
            string img = ImageFile(640, 480);
            string[] before = Directory.GetFiles(Program.monitordir);
            App.Ui(delegate
            {
                // A local image loaded while disconnected, so no image data will ever arrive.
                F.ucImage.SetImage(img);
                // As a deferred save would: the form waits for the image's end.
                App.Set(F.ucImage, "flagimagesave", true);
                // A disabled form is the waiting state that must be lifted at the end.
                F.Enabled = false;
            });
            Stopwatch sw = Stopwatch.StartNew();
            // The test's own call starts the image timer; with nothing arriving it must run out.
            Program.StartImageTimer(false, 0);
            Assert.True(App.WaitFor(() => F.Enabled && !(bool)App.Get(F.ucImage, "flagimagesave"), 16000), "no end");
            // More than 8 s must pass, so the end comes from the timeout and not from an early
            // stop; 16 s is the upper bound.
            Assert.True(sw.ElapsedMilliseconds > 8000, "ended early");
            // Ending this way must open no message and add no file to monitordir.
            Assert.Null(App.OpenMessage());
            Assert.Equal(before, Directory.GetFiles(Program.monitordir));
        }
    }
}
