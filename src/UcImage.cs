/*
 * Shows captured images on a 320-pixel-wide preview, lets the user drag a selection on it, and
 * drives a capture cycle through commands sent by Program. A single shot or a repeated run goes
 * through SendSsshotDrow, which sends SHOT and sets nextdraw. SshotOK then arms image_get_timer to
 * request the image, SetImage loads the resulting file, and ImageModeEnd either schedules the next
 * shot or finishes a pending save or viewer request. Stopping a run is only requested through
 * continuestop and takes effect at the next continuecheck or SetImage. Overlays such as the grid,
 * selection frames and recognition outlines are drawn on pictureBox2, which is laid over
 * pictureBox1.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Timers;
using System.Windows.Forms;

namespace WB2FSupportTool {
    public partial class UcImage : UserControl {
        /// <summary>
        /// Size of the last loaded image, defaulting to 1280x960. Every scaling between preview
        /// pixels and image pixels divides by these values, so they keep the previous image's size
        /// while no image is loaded.
        /// </summary>
        private int imagewidth = 1280;
        private int imageheight = 960;
        private Point getrectst = new Point(0,0);
        private Point getrected = new Point(0,0);
        /// <summary>
        /// Corners of the selection being dragged, in pictureBox1 pixels. Setting both X values to
        /// 0 marks that no new selection is pending, which ValidateSelectRect checks.
        /// </summary>
        private Point getrectuist = new Point(0,0);
        private Point getrectuied = new Point(0,0);
        /// <summary>
        /// Last mouse position over the preview, used to convert the pointer into image
        /// coordinates.
        /// </summary>
        private Point mousepos = new Point(0, 0);
        /// <summary>
        /// Confirmed capture rectangle in image pixels, inclusive on both ends, so the default
        /// covers the full 1280x960 frame as 0..1279 by 0..959.
        /// </summary>
        public Point getrectdevst = new Point(0,0);
        public Point getrectdeved = new Point(1280-1, 960-1);
        /// <summary>
        /// Filled by UiInit and handed to Program.initControls together with the numeric ids used
        /// for each control.
        /// </summary>
        UiInfo[] uitbl;
        /// <summary>
        /// Static, so every UcImage instance shares the same loaded image. It is disposed and
        /// replaced by SetImageFile and ImageClear, and set to null before an expanded view is
        /// requested.
        /// </summary>
        private static Image monimage;
        //イメージコマンド送信用
        private bool continuemode = false;
        /// <summary>
        /// Set when a running capture loop should stop. It is cleared together with continuemode by
        /// continuecheck and SetImage.
        /// </summary>
        private bool continuestop = false;
        /// <summary>
        /// Set while a save waits for the device to leave its mode; ImageModeEnd performs the save
        /// and clears it.
        /// </summary>
        private bool flagimagesave = false;
        private bool flagimageexpand = false;
        /// <summary>
        /// Set when a SHOT has been sent and its image not yet requested. SshotOK arms the image
        /// fetch only while it is set, and SshotTimeout reacts only while it is set.
        /// </summary>
        private bool nextdraw = false;
        /// <summary>
        /// Both timers are used as one-shot delays: each Elapsed handler stops its own timer before
        /// doing its work.
        /// </summary>
        private System.Timers.Timer image_get_timer;
        private System.Timers.Timer sshot_timer;
        /// <summary>
        /// Index of the selected read table, or -1 for none. A value of 0 or more is sent as an
        /// argument of SHOT.
        /// </summary>
        private int selecttable = -1;
        /// <summary>
        /// True while a dragged selection exists that has not been confirmed or cleared; the orange
        /// frame is drawn only while it is set.
        /// </summary>
        private bool bDecodeEdit = false;
        /// <summary>
        /// Path of the last file loaded by SetImage. Saving, reloading and the viewer all read from
        /// this file rather than from monimage.
        /// </summary>
        private string LastImagePath = null;
        MenuInfo[] menutbl;
        /// <summary>
        /// Result of the last SendBrightnessSetting call. When true, the next shot is left to
        /// SendComplete instead of being scheduled by DelaySshot.
        /// </summary>
        private bool BrParamSend = false;
        /// <summary>
        /// True between a left button press and release on the preview, so MouseMove extends the
        /// selection only during a drag.
        /// </summary>
        private bool pictmousedown = false;

        /// <summary>
        /// UiInit must run after InitializeComponent because it stores and configures the controls
        /// that method creates.
        /// </summary>
        public UcImage() {
            InitializeComponent();

            UiInit();
        }

        /// <summary>
        /// Public, so it can also be called again after construction; each call builds a fresh
        /// table and new timer objects.
        /// </summary>
        public void UiInit() {
            uitbl = new UiInfo[] {
                new UiInfo(100300000, this.label1),
                new UiInfo(100300000, this.label2),
                new UiInfo(100300001, this.checkBox1),
                new UiInfo(100300002, this.button8),
                new UiInfo(100300003, this.button1),
                new UiInfo(100300004, this.button3),
                new UiInfo(100300005, this.button4),
                new UiInfo(100300006, this.button6),
                new UiInfo(100300007, this.button7),
                new UiInfo(100300008, this.button2),
                new UiInfo(100300009, this.button5),//Tempコピー
                new UiInfo(100300010, this.button9)//選択範囲キャンセル
            };

            // label1 and label2 share the id 100300000.
            Program.initControls(uitbl);
            label2.Text = "";
            InitMenu();

            // The interval of 10 ms is only a starting value; SshotOK sets the real interval from
            // setting 11009 before each start.
            image_get_timer = new System.Timers.Timer();
            image_get_timer.Enabled = false;
            image_get_timer.Interval = 10;
            image_get_timer.Elapsed += new System.Timers.ElapsedEventHandler(image_get_timer_Elapsed);

            // Its interval is replaced before each start, by setting 11010 in DelaySshot or by 50
            // ms in SendComplete.
            sshot_timer = new System.Timers.Timer();
            sshot_timer.Enabled = false;
            // Elapsed runs on the UI thread, as continuecheck changes pictureBox1's menu.
            sshot_timer.SynchronizingObject = this;
            sshot_timer.Interval = 10;
            sshot_timer.Elapsed += new System.Timers.ElapsedEventHandler(sshot_timer_Elapsed);
        }

        private void InitMenu() {
            menutbl = new MenuInfo[] {
                new MenuInfo(100310001, this.menu11),//カメラ画像保存
                new MenuInfo(100310002, this.menu12),//位置調整
                new MenuInfo(100310003, this.menu13),//グリッド
                new MenuInfo(100310004, this.menu14),//座標表示
                new MenuInfo(100310005, this.menu15),//認識結果を表示
                new MenuInfo(100310006, this.menu16),//範囲選択表示
                new MenuInfo(100310007, this.menu17),//再生
                new MenuInfo(100310008, this.menu21),//撮像と範囲指定を全領域に戻す
                new MenuInfo(100310009, this.menu18),//撮像範囲切換
                new MenuInfo(100310010, this.menu31),//RPT切換
                new MenuInfo(100310011, this.menu40),//撮像範囲切換RPTSym
                new MenuInfo(100310012, this.menu41),//撮像範囲切換RPT01
                new MenuInfo(100310013, this.menu42),//撮像範囲切換RPT02
                new MenuInfo(100310014, this.menu43),//撮像範囲切換RPT03
                new MenuInfo(100310015, this.menu44),//撮像範囲切換RPT04
                new MenuInfo(100310016, this.menu45),//撮像範囲切換RPT05
                new MenuInfo(100310017, this.menu46),//撮像範囲切換RPT06
                new MenuInfo(100310018, this.menu47),//撮像範囲切換RPT07
                new MenuInfo(100310019, this.menu22),//選択範囲を確定
                new MenuInfo(100310020, this.menu48),//撮像範囲切換RPT
                new MenuInfo(100310021, this.menu23)//選択範囲キャンセル
            };
            // menu_Click dispatches on item names that equal the ids listed here, so an id changed
            // in this table must also change in menu_Click.
            Program.initMenu(menutbl);
        }

        /// <summary>
        /// Raised on the UI thread through SynchronizingObject. The timer is stopped first so each
        /// start gives exactly one shot.
        /// </summary>
        private void sshot_timer_Elapsed(Object sender, EventArgs e) {
            sshot_timer.Stop();
            sshot_timer.Enabled = false;
            SendSsshotDrow();
        }

        /// <summary>
        /// One-shot like sshot_timer, but it runs off the UI thread. It is armed only by
        /// SshotOK while nextdraw is set.
        /// </summary>
        private void image_get_timer_Elapsed(Object sender, EventArgs e) {
            image_get_timer.Stop();
            image_get_timer.Enabled = false;

            Trace.WriteLine(string.Format("{0} SG   {1}", Environment.TickCount.ToString(), ""));

            // Setting 11001 is reduced below to a multiple of 256, and setting 11004 picks which
            // image command is sent.
            int spn = Program.toolSettingData.GetIntData(11001);
            int scantype = Program.toolSettingData.GetIntData(11004);
            int spncomm;
            // Scan type 1 picks SSIMAGE2 and 2 picks SSIMAGE3. Anything else, including an unset
            // value, falls back to SSIMAGE1.
            switch (scantype) {
                case 1:
                    spncomm = (int)Const.CMD.SSIMAGE2;
                    break;
                case 2:
                    spncomm = (int)Const.CMD.SSIMAGE3;
                    break;
                default:
                    spncomm = (int)Const.CMD.SSIMAGE1;
                    break;
            }

            // Integer division rounds down to a multiple of 256: 700 becomes 512, and any value
            // from 0 to 255 becomes 0 and takes the single-command path.
            spn = (spn / 256) * 256;

            // With a zero value only the image command is sent; otherwise it is sent between
            // IGDIVA and IGDIVA2, all three queued in that order.
            if (spn == 0) {
                Program.SendCommand(spncomm, true);
            }
            else {
                // DivaSpn is assigned before the three sends, so it already holds the rounded
                // value when IGDIVA is queued.
                Program.GetMainForm().DivaSpn = (uint)spn;

                Program.SendCommand((int)Const.CMD.IGDIVA, true);  // 設定 
                Program.SendCommand(spncomm, true);     // 認識
                Program.SendCommand((int)Const.CMD.IGDIVA2, true);      // 撮像
            }
        }

        /// <summary>
        /// Does nothing during a capture run or while no image is loaded.
        /// </summary>
        private void button3_Click(object sender, EventArgs e) {
            if (continuemode) {
                return;
            }
            if (monimage == null) {
                return;
            }
            // Opens the viewer at once when setting 10713 is 0, IsMagageSelected is true, or the
            // port type is not serial. Otherwise a mode command goes first.
            if ((Program.toolSettingData.GetIntData(10713) == 0) || Program.GetMainForm().IsMagageSelected() ||
                Program.GetPortType() != (int)Const.PORTTYPE.SERIAL) {
                FormImageView fiv= new FormImageView();
                fiv.SetImage(LastImagePath);
                fiv.ShowDialog();
            }
            else {
                // The viewer is opened later by ImageModeEnd, after the mode command completes;
                // the main form stays disabled until then.
                flagimageexpand = true;
                Program.GetMainForm().Enabled = false;

                // The loaded image is released here, so monimage stays null until the next
                // SetImage loads a file.
                monimage.Dispose();
                monimage = null;
                if (Program.toolSettingData.GetIntData(10714) == 0) {
                    //スーパーバイザモード解除
                    Program.SendCommand((int)Const.CMD.SIMAGE2, true);
                }
                else {
                    //エクスパートへ移行
                    Program.SendCommand((int)Const.CMD.GIMAGE, true);
                }
            }
        }

        /// <summary>
        /// Checking starts a repeated capture run after several guards, each of which unchecks the
        /// box again. Unchecking requests a stop.
        /// </summary>
        private void checkBox1_CheckedChanged(object sender, EventArgs e) {
            if (checkBox1.Checked) {
                // Read before the guards, so the table index is updated even when the start is
                // refused.
                selecttable = Program.GetMainForm().GetReadSelectedIndex();
                if (continuemode) {
                    checkBox1.Checked = false;
                    return;
                }
                // A read run or supervisor mode already in progress blocks the capture run.
                if (Program.GetMainForm().ReadContinueMode || Program.IsSupMode() ) {
                    checkBox1.Checked = false;
                    return;
                }

                //ハードに繋がっていない時にTune中又はRead中の時
                //撮像不可の為エラー表示する
                if ( !Program.IsReceived() ) {
                    if ( Program.GetMainForm().IsTuneSelected() ||
                        Program.GetMainForm().IsReadSelected()) {
                        CenterMessageBox.Show(Program.GetMainForm(), Program.FindSentenceString(700000018));
                        checkBox1.Checked = false;

                        return;
                    }
                }
                // Clearing the recognition results before the first shot keeps outlines from an
                // earlier read off the new images.
                Program.GetMainForm().symlist.Clear();
                start_continuemode();
                Program.GetMainForm().BrightnessEnable(true);
            }
            else {
                // Only requests a stop, and only while a run is active; the run ends at the next
                // continuecheck or SetImage. With the port closed, ImageModeEnd is called here
                // instead of waiting for another cycle.
                continuestop = continuemode;
                Program.GetMainForm().BrightnessEnable(false);
                if (!Program.IsOpen()) {
                    ImageModeEnd();
                }
            }
        }

        /// <summary>
        /// With queue false, as used by button8, SHOT is passed with queue false and the method
        /// returns straight after it; the continuation of a run relies on nextdraw being set either
        /// way.
        /// </summary>
        private void SendSsshotDrow(bool queue=true) {
            Trace.WriteLine(string.Format("{0} SX   {1}", Environment.TickCount.ToString(), ""));
            // continuecheck consumes a pending stop request. When one is pending, no capture is
            // sent and the main form's buttons are refreshed.
            if ( continuecheck() ) {
                this.Invoke(new delegateUpdateContinue(UpdateContinue));
            }
            else {
                // Set before SHOT is sent so that SshotOK, once reached, arms the image request.
                nextdraw = true;
                bool result;
                if(selecttable >=0 ) {
                    // The index is formatted as a space followed by two digits, so table 3 becomes
                    // " 03", and sent as Shift_JIS bytes after SHOT.
                    string op = string.Format(" {0:00}", selecttable);
                    byte[] bArr = Encoding.GetEncoding("Shift_JIS").GetBytes(op);
                    result = Program.SendCommand((int)Const.CMD.SHOT, bArr, queue);
                }
                else {
                   result = Program.SendCommand((int)Const.CMD.SHOT, queue);
                }
                if (!queue ) {
                    return;
                }
            }
        }

        /* 輝度設定コマンドの送信遅延のための処理
         * 輝度パラメータコマンド送信してからSSHOT送信までの間に100msの休止を
         * 本番では入れる設計になっているので
         * 正しく機能する為にこの遅延を入れてシミュレート
         * 輝度パラメータコマンドを送信しない場合は特に遅延することなく、次の処理へ移行
         * 100ms遅延後Sshotコマンド送信
         */

        private void DelaySshot() {
            // SendBrightnessSetting returns true when it sent a brightness command; in that case
            // no timer is started here.
            bool bb = Program.GetMainForm().SendBrightnessSetting();
            BrParamSend = bb;
            if (!bb) {
                sshot_timer.Stop();
                sshot_timer.Interval = Program.toolSettingData.GetIntData(11010);
                sshot_timer.Start();
                sshot_timer.Enabled = true;
                Trace.WriteLine(string.Format("{0} SN   {1}", Environment.TickCount.ToString(), ""));
            }
        }

        /// <summary>
        /// Resumes a run after the brightness command has been sent: it only acts while a run is
        /// active and DelaySshot recorded a brightness send, then schedules the next shot 50 ms
        /// later.
        /// </summary>
        public void SendComplete() {
            if (continuemode) {
                if (BrParamSend) {
                    BrParamSend = false;
                    sshot_timer.Stop();
                    sshot_timer.Interval = 50;
                    sshot_timer.Start();
                    sshot_timer.Enabled = true;
                    Program.GetMainForm().ClearSendCompFlag();
                    Trace.WriteLine(string.Format("{0} SC   {1}", Environment.TickCount.ToString(), ""));
                }
            }
        }

        /// <summary>
        /// Takes one shot outside a capture run; refused during a run, a read run or supervisor
        /// mode.
        /// </summary>
        private void button8_Click(object sender, EventArgs e) {
            if (continuemode) {
                return;
            }
            if (Program.GetMainForm().ReadContinueMode || Program.IsSupMode()) {
                return;
            }
            selecttable = Program.GetMainForm().GetReadSelectedIndex();
            Program.GetMainForm().symlist.Clear();
            // Passes false so the command is not queued.
            SendSsshotDrow(false);
        }

        /// <summary>
        /// Copies the last loaded file rather than encoding monimage, so the saved file keeps its
        /// original format and extension. With bFail set or no image loaded, nothing is saved.
        /// </summary>
        private void save_image(bool bFail = false ) {
            if (monimage != null) {
                if (!bFail) {
                    string prepath = "WB2F_" + DateTime.Now.ToString("yyyyMMddHHmmss");

                    string ext;
                    SaveFileDialog sfd = new SaveFileDialog();
                    ext = Path.GetExtension(this.LastImagePath);
                    // The filter lists only the extension of the last file, for example "|*.bmp"
                    // when that file ended in .bmp.
                    sfd.Filter = "|*"+ext;
                    sfd.InitialDirectory = Program.monitordir;
                    sfd.FileName = "WB2F_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ext;
                    if (sfd.ShowDialog() == DialogResult.OK) {
                        try {
                            // Overwrites an existing file. A failed copy shows its error.
                            System.IO.File.Copy(this.LastImagePath, sfd.FileName, true);
                        }
                        catch (Exception err) {
                            CenterMessageBox.Show(Program.GetMainForm(), err.Message);
                        }
                    }
                    sfd.Dispose();
                }
            }
        }

        /// <summary>
        /// Saves at once when setting 10715 is 0 or the port is not serial. Otherwise a mode
        /// command is sent first and the save happens in ImageModeEnd.
        /// </summary>
        private void button1_Click(object sender, EventArgs e) {
            if (continuemode) {
                return;
            }
            if ( Program.IsScannarBusy() ) {
                return;
            }
            if (Program.GetMainForm().ReadContinueMode || Program.IsSupMode()) {
                return;
            }
            if ((Program.toolSettingData.GetIntData(10715) == 0) || 
                Program.GetPortType() != (int)Const.PORTTYPE.SERIAL) {
                save_image();
            }
            else {
                // The flag and the disabled main form are both undone in ImageModeEnd once the
                // mode command has finished.
                flagimagesave = true;
                Program.GetMainForm().Enabled = false;

                if (Program.toolSettingData.GetIntData(10704) == 0) {
                    //スーパーバイザモード解除
                    Program.SendCommand((int)Const.CMD.SIMAGE2, true);
                }
                else {
                    //エクスパートへ移行
                    Program.SendCommand((int)Const.CMD.GIMAGE, true);
                }
            }
        }

        /// <summary>
        /// Sends STORE without queueing; nothing else in this control changes.
        /// </summary>
        private void button5_Click(object sender, EventArgs e) {
            Program.SendCommand((int)Const.CMD.STORE, false);
        }

        /// <summary>
        /// Clears the recognition results as well as the image, so no outlines are redrawn over the
        /// empty preview.
        /// </summary>
        private void button4_Click(object sender, EventArgs e) {
            Program.GetMainForm().symlist.Clear();
            ImageClear();
        }

        /// <summary>
        /// Reloads the image from LastImagePath after clearing it, which also removes the selection
        /// frame being edited.
        /// </summary>
        private void button6_Click(object sender, EventArgs e) {
            ImageClear();
            if(this.LastImagePath != null) {
                SetImageFile(this.LastImagePath);
            }
        }

        /// <summary>
        /// Marks the run on the main form and refreshes its buttons before the first shot is sent.
        /// </summary>
        private void start_continuemode() {
            continuemode = true;
            Program.GetMainForm().ImageContinueMode = true;
            Program.GetMainForm().UpdateButtons();
            // An empty context menu replaces the normal one for the length of the run, so its
            // items cannot be used; end_continuemode and continuecheck put contextMenuStrip1 back.
            this.pictureBox1.ContextMenuStrip = new ContextMenuStrip();
            continuestop = false;

            SendSsshotDrow();
        }

        private void end_continuemode() {
            continuemode = false;
            this.pictureBox1.ContextMenuStrip = contextMenuStrip1;

        }

        /// <summary>
        /// Disposes the shown preview bitmap and the loaded image, greys the title label, drops any
        /// pending selection, and redraws an empty preview.
        /// </summary>
        public void ImageClear() {
            // The bitmap is detached from the picture box before disposal so the control never
            // holds a disposed image.
            Image shown = pictureBox1.Image;
            pictureBox1.Image = null;
            if (shown != null) {
                shown.Dispose();
            }
            if (monimage != null) {
                monimage.Dispose();
            }
            monimage = null;
            ImageValid(false);
            ClearBoxEdit();
            draw_monimage();
        }

        private void SetImageFile(string imagepath) {
            // Image.FromFile keeps the file open until the image is disposed, and throws on a
            // missing or unreadable file. The previous image is disposed once the new one has
            // loaded, which releases its file.
            Image old = monimage;
            monimage = Image.FromFile(imagepath);
            if (old != null) {
                old.Dispose();
            }
            if (monimage != null) {
                ImageValid(true);
                draw_monimage();
            }
        }

        /// <summary>
        /// Used through Invoke from SendSsshotDrow to update the main form when a run stops.
        /// </summary>
        private delegate void delegateUpdateContinue();
        private void UpdateContinue() {
            Program.GetMainForm().ImageContinueMode = false;
            Program.GetMainForm().UpdateButtons();
        }


        /// <summary>
        /// Consumes a pending stop: when continuestop is set it ends the run, restores the context
        /// menu and returns true once; later calls return false until another stop is requested.
        /// </summary>
        private bool continuecheck() {
            bool result = continuestop;
            if (result) {
                continuemode = false;
                continuestop = false;
                this.pictureBox1.ContextMenuStrip = this.contextMenuStrip1;
            }
            return result;
        }

        /// <summary>
        /// Called after an image command cycle. It first applies a pending stop, then schedules the
        /// next shot if the run goes on, then finishes a pending save or viewer request.
        /// </summary>
        public void ImageModeEnd(bool bFail=false) {
            if ( continuecheck() ) {
                Program.GetMainForm().ImageContinueMode = false;
                Program.GetMainForm().UpdateButtons();
            }
            // continuemode is still true only when no stop was consumed just above.
            if (continuemode) {
                DelaySshot();
            }
            // bFail is passed on, so a failed cycle skips the save but still re-enables the main
            // form.
            if (flagimagesave) {
                save_image(bFail);
                flagimagesave = false;
                Program.GetMainForm().Enabled = true;
                Program.GetMainForm().EndProgress();
            }
            // The viewer is opened modally on the file from LastImagePath, after the main form is
            // re-enabled and its progress ended.
            if (flagimageexpand) {
                flagimageexpand = false;
                Program.GetMainForm().Enabled = true;
                FormImageView fiv = new FormImageView();
                fiv.SetImage(LastImagePath);
                Program.GetMainForm().EndProgress();
                fiv.ShowDialog();
            }
        }

        /// <summary>
        /// LastImagePath changes only after the file has loaded; if SetImageFile throws, the path
        /// and the run state stay as they were.
        /// </summary>
        public void SetImage(string imagepath) {
            SetImageFile(imagepath);
            if (monimage != null) {
                this.LastImagePath = imagepath;
            }
            // A stop requested during the cycle ends the run here, without waiting for the next
            // continuecheck.
            if ( continuestop ) {
                continuemode = false;
                continuestop = false;
                this.pictureBox1.ContextMenuStrip = this.contextMenuStrip1;
                Program.GetMainForm().ImageContinueMode = false;
                Program.GetMainForm().UpdateButtons();
            }
        }

        /// <summary>
        /// Both points are in image pixels; the frame is redrawn at once through draw_monimage.
        /// </summary>
        public void SetGetRect(Point st, Point ed) {
            getrectdevst = st;
            getrectdeved = ed;

            draw_monimage();
        }
        /// <summary>
        /// Resizes pictureBox1 to keep the image aspect ratio at a fixed width, draws the image
        /// into a new bitmap, swaps it in and then redraws the overlay.
        /// </summary>
        private void draw_monimage() {
            Bitmap bmp=null;
            Graphics g=null;
            if ( monimage == null ) {
                bmp = new Bitmap(pictureBox1.Width, pictureBox1.Height);
                g = Graphics.FromImage(bmp);
            }
            if (monimage != null) {
                imagewidth = monimage.Width;
                imageheight = monimage.Height;
            }
            // Height follows the image shape: with a 320-pixel width, 1280x960 gives 240 and
            // 1280x720 gives 180.
            int height = pictureBox1.Width * imageheight / imagewidth;

            this.pictureBox1.Height = height;
            // Centres the preview inside a 240-pixel-tall area; a 180-pixel image gets Top
            // (240-180)/2 = 30.
            this.pictureBox1.Top = (240-height)/2;
            if (bmp != null) {
                g.Dispose();
                bmp.Dispose();
            }
            // The new bitmap is sized to the updated height so the image fills it exactly.
            bmp = new Bitmap(pictureBox1.Width, pictureBox1.Height);
            g = Graphics.FromImage(bmp);
            if(monimage != null ) {
                int monheight = pictureBox1.Width * imageheight / imagewidth;
                g.DrawImage(monimage, 0, 0, pictureBox1.Width, monheight);
            }
            g.Dispose();
            Image shown = pictureBox1.Image;
            pictureBox1.Image = bmp;
            if (shown != null) {
                shown.Dispose();
            }

            // The overlay is rebuilt after every image redraw because its size follows the new
            // preview height.
            draw_decoderect();
        }
        /// <summary>
        /// Starts the delayed image request only once per shot: nextdraw is cleared here, so
        /// repeated calls do nothing until the next SHOT.
        /// </summary>
        public void SshotOK() {
            if(nextdraw) {
                image_get_timer.Stop();
                image_get_timer.Interval = Program.toolSettingData.GetIntData(11009);
                image_get_timer.Start();
                image_get_timer.Enabled = true;
                nextdraw = false;
            }
        }

        /// <summary>
        /// When a shot is pending, forces a stop request and runs ImageModeEnd, which then ends the
        /// run instead of scheduling another shot.
        /// </summary>
        public void SshotTimeout() {
            if (nextdraw) {
                continuestop = true;
                ImageModeEnd(false);
            }
        }

        /// <summary>
        /// Draws all overlays into a new transparent bitmap for pictureBox2. Both axes use the
        /// width ratio, which matches the image aspect because the height is derived from the
        /// width.
        /// </summary>
        private void draw_decoderect() {
            Bitmap bmp = null;
            Graphics g = null;

            if (monimage != null) {
                imagewidth = monimage.Width;
                imageheight = monimage.Height;
            }

            // Same aspect rule as the preview: 205 wide with a 1280x960 image gives 153, though
            // UcImage_Load resizes pictureBox2 to match pictureBox1.
            int height = pictureBox2.Width * imageheight / imagewidth;


            pictureBox2.Height = height;
            // pictureBox2 sits at the origin of pictureBox1, so overlay pixels line up with
            // preview pixels.
            pictureBox2.Top = 0;
            bmp = new Bitmap(pictureBox2.Width, pictureBox2.Height);
            g = Graphics.FromImage(bmp);

            // Position mode: short ticks every 20 pixels along the centre lines, plus a 2-pixel
            // dotted cross through the centre.
            if ( this.menu12.Checked ) {
                Pen p = new Pen(Brushes.LightGreen);
                p.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot;
                int cx = pictureBox1.Width / 2;
                int cy = pictureBox1.Height / 2;
                for (int i = 0; i < pictureBox2.Width; i += 20) {
                    g.DrawLine(p, new Point(i, cy - 10), new Point(i, cy + 10));
                }
                for (int i = 0; i < pictureBox2.Height; i += 20) {
                    g.DrawLine(p, new Point(cx - 10, i), new Point(cx + 10, i));
                }
                p.Dispose();
                p = new Pen(Brushes.LightGreen, 2);
                p.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot;
                g.DrawLine(p, new Point(cx, 0), new Point(cx, pictureBox1.Height));
                g.DrawLine(p, new Point(0, cy), new Point(pictureBox1.Width, cy));
                p.Dispose();
            }
            // Grid mode: full dotted lines every 20 pixels in both directions, plus the same
            // centre cross. UcImage_Load and menu_Click keep this mode exclusive with position
            // mode.
            if(this.menu13.Checked ) {
                Pen p = new Pen(Brushes.LightGreen);
                p.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot;
                int cx = pictureBox1.Width / 2;
                int cy = pictureBox1.Height / 2;
                for (int i = 0; i < pictureBox2.Width; i += 20) {
                    g.DrawLine(p, new Point(i, 0), new Point(i, pictureBox1.Height));
                }
                for (int i = 0; i < pictureBox2.Height; i += 20) {
                    g.DrawLine(p, new Point(0, i), new Point(pictureBox1.Width, i));
                }
                p.Dispose();
                p = new Pen(Brushes.LightGreen, 2);
                p.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot;
                g.DrawLine(p, new Point(cx, 0), new Point(cx, pictureBox1.Height));
                g.DrawLine(p, new Point(0, cy), new Point(pictureBox1.Width, cy));
                p.Dispose();
            }
            // The confirmed rectangle is scaled from image to preview pixels; with 1280 and 320
            // the default corner (1279, 959) maps to (319, 239).
            if ( this.menu16.Checked && !Program.GetMainForm().IsMagageSelected()) {
                Pen p = new Pen(Brushes.SkyBlue);
                int w = imagewidth;
                int w2 = pictureBox2.Width;
                int h = imageheight;
                int h2 = pictureBox2.Height;
                int x = getrectdevst.X* w2 / w;
                int y = getrectdevst.Y* w2 / w;
                int x2 = getrectdeved.X* w2 / w;
                int y2 = getrectdeved.Y* w2 / w;
                int neww = x2 - x;
                int newh = y2 - y;
                g.DrawRectangle(p, x, y, neww, newh);
                p.Dispose();
            }
            // The frame still being dragged is already in preview pixels, so it is only normalised
            // to a top-left corner with a positive width and height.
            if (this.menu16.Checked && bDecodeEdit && !Program.GetMainForm().IsMagageSelected()) {
                Pen p = new Pen(Brushes.Orange);
                int w = getrectuist.X - getrectuied.X;
                int h = getrectuist.Y - getrectuied.Y;
                int stx = Math.Min(getrectuist.X, getrectuied.X);
                int sty = Math.Min(getrectuist.Y, getrectuied.Y);
                if (w < 0) {
                    w *= -1;
                }
                if (h < 0) {
                    h *= -1;
                }
                g.DrawRectangle(p, stx, sty, w, h);
                p.Dispose();
            }
            // Outlines are drawn only for entries whose four corners are all non-negative, and
            // only while the main form marks the list as valid.
            if (this.menu15.Checked) {
                int wx = imagewidth;
                int wx2 = pictureBox2.Width;
                int wy = imageheight;
                int wy2 = pictureBox2.Height;
                foreach (FormMain.SYM_INFO inf in Program.GetMainForm().symlist) {
                    if (    Program.GetMainForm().syminfovalid &&
                            (inf.X[0] >= 0) && (inf.Y[0] >= 0) &&
                            (inf.X[1] >= 0) && (inf.Y[1] >= 0) &&
                            (inf.X[2] >= 0) && (inf.Y[2] >= 0) &&
                            (inf.X[3] >= 0) && (inf.Y[3] >= 0) ) {
                        Pen p = new Pen(Brushes.Red);
                        g.DrawLine(p, inf.X[0] * wx2 / wx, inf.Y[0] * wx2 / wx, inf.X[1] * wx2 / wx, inf.Y[1] * wx2 / wx);
                        g.DrawLine(p, inf.X[1] * wx2 / wx, inf.Y[1] * wx2 / wx, inf.X[2] * wx2 / wx, inf.Y[2] * wx2 / wx);
                        g.DrawLine(p, inf.X[2] * wx2 / wx, inf.Y[2] * wx2 / wx, inf.X[3] * wx2 / wx, inf.Y[3] * wx2 / wx);
                        g.DrawLine(p, inf.X[3] * wx2 / wx, inf.Y[3] * wx2 / wx, inf.X[0] * wx2 / wx, inf.Y[0] * wx2 / wx);
                        p.Dispose();
                    }
                }
                // The supsympt outline follows the same rule, checked against its own validity
                // flag.
                FormMain.SYM_INFO supinf = Program.GetMainForm().supsympt;
                if (Program.GetMainForm().supsymptvalid && (supinf.X[0] >= 0) && (supinf.Y[0] >= 0) &&
                    (supinf.X[1] >= 0) && (supinf.Y[1] >= 0) &&
                    (supinf.X[2] >= 0) && (supinf.Y[2] >= 0) &&
                    (supinf.X[3] >= 0) && (supinf.Y[3] >= 0)) {
                    Pen p = new Pen(Brushes.Red);
                    g.DrawLine(p, supinf.X[0] * wx2 / wx, supinf.Y[0] * wx2 / wx, supinf.X[1] * wx2 / wx, supinf.Y[1] * wx2 / wx);
                    g.DrawLine(p, supinf.X[1] * wx2 / wx, supinf.Y[1] * wx2 / wx, supinf.X[2] * wx2 / wx, supinf.Y[2] * wx2 / wx);
                    g.DrawLine(p, supinf.X[2] * wx2 / wx, supinf.Y[2] * wx2 / wx, supinf.X[3] * wx2 / wx, supinf.Y[3] * wx2 / wx);
                    g.DrawLine(p, supinf.X[3] * wx2 / wx, supinf.Y[3] * wx2 / wx, supinf.X[0] * wx2 / wx, supinf.Y[0] * wx2 / wx);
                    p.Dispose();
                }
            }
            if (this.menu14.Checked) {
                Font fnt = new Font("MS UI Gothic", 12);
                int w = imagewidth;
                int w2 = pictureBox2.Width;
                int h = imageheight;
                int h2 = pictureBox2.Height;
                int x = imagewidth * mousepos.X / pictureBox1.Width;
                int y = imageheight * mousepos.Y / pictureBox1.Height;
                string str = string.Format("({0}, {1})", x, y);
                SizeF sz = g.MeasureString(str, fnt,1000);
                fnt.Dispose();
            }

            g.Dispose();
            Image shown = pictureBox2.Image;
            pictureBox2.Image = bmp;
            if (shown != null) {
                shown.Dispose();
            }
        }

        /// <summary>
        /// The control is enabled only while the port is open or a run is active, and only if the
        /// main form allows images.
        /// </summary>
        public void UpdateButtons() {
            if ( Program.IsOpen() || continuemode) {
                if (Program.GetMainForm().IsImageEnable()) {
                    if (Program.GetMainForm().IsMagageSelected()) {
                        this.button1.Enabled = false;   //画像保存
                        this.button2.Enabled = false;   //選択範囲確定
                        this.button3.Enabled = true;    //ビュワー
                        this.button4.Enabled = true;    //クリア
                        this.button5.Enabled = false;   //Tempコピー
                        this.button6.Enabled = false;   //再読み込み
                        this.button7.Enabled = false;   //範囲指定デフォルト
                        this.button8.Enabled = false;   //撮像
                        this.button9.Enabled = false;   //選択範囲キャンセル

                        this.checkBox1.Enabled = false;
                    }
                    else {
                        this.button1.Enabled = !continuemode;   //画像保存
                        this.button2.Enabled = !continuemode;   //選択範囲確定
                        this.button3.Enabled = !continuemode;   //ビュワー
                        this.button4.Enabled = !continuemode;   //クリア
                        this.button5.Enabled = !continuemode;   //Tempコピー
                        this.button6.Enabled = !continuemode;   //再読み込み
                        this.button7.Enabled = !continuemode;   //範囲指定デフォルト
                        this.button9.Enabled = !continuemode;   //選択範囲キャンセル
                        this.button8.Enabled = !continuemode;   //撮像

                        if (Program.GetMainForm().IsTuneWizSelected()) {
                            this.checkBox1.Enabled = false;
                        }
                        else {
                            this.checkBox1.Enabled = true;
                        }
                    }
                    this.Enabled = true;
                    // menu48 is turned off while the read or tune page is selected.
                    if ( Program.GetMainForm().IsReadSelected() || Program.GetMainForm().IsTuneSelected()) {
                        this.menu48.Enabled = false;    //撮像範囲RPTTuneが選択された時は無効
                    }
                    else {
                        this.menu48.Enabled = true;
                    }
                    // The table items menu40 to menu47 are turned off while the command page is
                    // selected.
                    if (Program.GetMainForm().IsCommandSelected()) {
                        this.menu40.Enabled = false;    //TABLE 撮像範囲-開始(機種毎)
                        this.menu41.Enabled = false;    //TABLE 撮像範囲-開始01
                        this.menu42.Enabled = false;    //TABLE 撮像範囲-開始02
                        this.menu43.Enabled = false;    //TABLE 撮像範囲-開始03
                        this.menu44.Enabled = false;    //TABLE 撮像範囲-開始04
                        this.menu45.Enabled = false;    //TABLE 撮像範囲-開始05
                        this.menu46.Enabled = false;    //TABLE 撮像範囲-開始06
                        this.menu47.Enabled = false;    //TABLE 撮像範囲-開始07
                    }
                    else {
                        this.menu40.Enabled = true;    //TABLE 撮像範囲-開始(機種毎)
                        this.menu41.Enabled = true;    //TABLE 撮像範囲-開始01
                        this.menu42.Enabled = true;    //TABLE 撮像範囲-開始02
                        this.menu43.Enabled = true;    //TABLE 撮像範囲-開始03
                        this.menu44.Enabled = true;    //TABLE 撮像範囲-開始04
                        this.menu45.Enabled = true;    //TABLE 撮像範囲-開始05
                        this.menu46.Enabled = true;    //TABLE 撮像範囲-開始06
                        this.menu47.Enabled = true;    //TABLE 撮像範囲-開始07
                    }
                }
                else {
                    this.Enabled = false;
                }
            }
            else {
                this.Enabled = false;
            }
        }

        /// <summary>
        /// Both picture boxes share this handler, so the press is caught even though pictureBox2
        /// covers the preview. A left press starts a new selection at a single point.
        /// </summary>
        private void pictureBox1_MouseDown(object sender, MouseEventArgs e) {
            if (continuemode) {
                return;
            }
            mousepos.X = e.X;
            mousepos.Y = e.Y;
            if (e.Button == MouseButtons.Left) {
                pictmousedown = true;
                bDecodeEdit = true;
                getrectuist.X = e.X;
                getrectuist.Y = e.Y;
                getrectuied.X = e.X;
                getrectuied.Y = e.Y;
            }
        }

        /// <summary>
        /// Ends the drag. If the pointer never moved, both corners are still equal and the empty
        /// selection is dropped.
        /// </summary>
        private void pictureBox1_MouseUp(object sender, MouseEventArgs e) {
            if (continuemode) {
                return;
            }
            int x = e.X;
            int y = e.Y;
            pictmousedown = false;
            if ( (getrectuist.X == getrectuied.X) && (getrectuist.Y == getrectuied.Y) ) {
                ClearBoxEdit();
            }
        }

        /// <summary>
        /// Drops the pending selection and redraws, which removes its orange frame.
        /// </summary>
        private void ClearBoxEdit() {
            bDecodeEdit = false;
            draw_monimage();
        }

        /// <summary>
        /// The coordinate label is updated even during a run; only the selection drag is blocked
        /// then.
        /// </summary>
        private void pictureBox1_MouseMove(object sender, MouseEventArgs e) {
            mousepos.X = e.X;
            mousepos.Y = e.Y;
            // Converts preview pixels into image pixels: (160, 120) over a 320x240 preview of a
            // 1280x960 image shows (640, 480).
            if (this.menu14.Checked) {
                int w = imagewidth;
                int w2 = pictureBox1.Width;
                int h = imageheight;
                int h2 = pictureBox1.Height;
                int x = imagewidth * mousepos.X / pictureBox1.Width;
                int y = imageheight * mousepos.Y / pictureBox1.Height;
                this.label2.Text = string.Format("({0}, {1})", x, y);
            }
            if (continuemode) {
                return;
            }
            if (pictmousedown) {
                getrectuied.X = e.X;
                getrectuied.Y = e.Y;
                // The dragged corner is clamped to 0 through the preview width and height, so a
                // drag outside the box stops at its edge.
                if (getrectuied.X >= pictureBox1.Width) {
                    getrectuied.X = pictureBox1.Width;
                }
                if (getrectuied.Y >= pictureBox1.Height) {
                    getrectuied.Y = pictureBox1.Height;
                }
                if (getrectuied.X < 0) {
                    getrectuied.X = 0;
                }
                if (getrectuied.Y < 0) {
                    getrectuied.Y = 0;
                }

                draw_decoderect();
            }
        }

        /// <summary>
        /// Leaves only the given item checked among menu40 to menu48 and passes its position to
        /// SelectTable.
        /// </summary>
        private void updateselecttable(ToolStripMenuItem item) {
            ToolStripMenuItem[] items = { this.menu40, this.menu41, this.menu42, this.menu43, this.menu44, this.menu45, this.menu46, this.menu47, this.menu48 };
            int ii = 0;
            int jj = 0;
            foreach (ToolStripMenuItem itm in items) {
                // Items are matched by Name. If none matches, ii stays 0, so the first table is
                // selected.
                if (itm.Name == item.Name) {
                    ii = jj;
                }
                else {
                    itm.Checked = false;
                }
                jj++;
            }
            // Positions 0 to 7 are menu40 to menu47; menu48 has position 8 and so does not call
            // SelectTable.
            if (ii <= 7) {
                Program.GetMainForm().SelectTable(ii);
            }
        }
        //その他メニューボタン
        private void menu_Click(object sender, EventArgs e) {
            // Items are told apart by Name, which must equal the ids given in menutbl.
            ToolStripMenuItem item = (ToolStripMenuItem)sender;
            //カメラ画像保存
            if (item.Name == "100310001") {
                this.button1.PerformClick();
            }
            //位置調整
            else if (item.Name == "100310002") {
                // Position and grid modes exclude each other: turning one on turns the other off,
                // and both states are stored as settings 10706 and 10707.
                item.Checked = !item.Checked;
                if (item.Checked) {
                    this.menu13.Checked = false;
                }
                Program.toolSettingData.SetIntData(10706, this.menu12.Checked ? 1 : 0);
                Program.toolSettingData.SetIntData(10707, this.menu13.Checked ? 1 : 0);

                draw_monimage();
            }
            //グリッド
            else if (item.Name == "100310003") {
                item.Checked = !item.Checked;
                if (item.Checked) {
                    this.menu12.Checked = false;
                }
                Program.toolSettingData.SetIntData(10706, this.menu12.Checked ? 1 : 0);
                Program.toolSettingData.SetIntData(10707, this.menu13.Checked ? 1 : 0);

                draw_monimage();
            }
            //座標表示
            else if (item.Name == "100310004") {
                item.Checked = !item.Checked;

                label2.Visible = item.Checked;
                Program.toolSettingData.SetIntData(10708, this.menu14.Checked ? 1 : 0);

                draw_monimage();
            }
            //認識結果を表示
            else if (item.Name == "100310005") {
                item.Checked = !item.Checked;

                Program.toolSettingData.SetIntData(10709, this.menu15.Checked ? 1 : 0);

                draw_monimage();
            }
            //枠表示
            else if (item.Name == "100310006") {
                item.Checked = !item.Checked;
                ClearBoxEdit();

                Program.toolSettingData.SetIntData(10711, this.menu16.Checked ? 1 : 0);

                draw_monimage();
            }
            //再生
            else if (item.Name == "100310007") {

            }

            //撮像と範囲指定全画面
            else if (item.Name == "100310008") {
                SelectRectDefault();
            }
            //選択範囲を確定
            else if (item.Name == "100310019") {
                ValidateSelectRect();
            }
            //選択範囲をキャンセル
            else if (item.Name == "100310021") {
                ClearBoxEdit();
            }

            //Read/Tune切換
            else if (item.Name == "100310009") {
            }

            //RPT/Manu切り替え
            else if (item.Name == "100310010") {
                // Setting 531 is used only once it has been received and only when it lies in
                // 0..7, which maps to menu40..menu47.
                if (Program.settingData.GetReceiveFlag(531)) {
                    int i = Program.settingData.GetSettingData(531);
                    if (i >= 0 && i <= 7) {
                        ToolStripMenuItem[] items = { this.menu40, this.menu41, this.menu42, this.menu43, this.menu44, this.menu45, this.menu46, this.menu47 };
                        updateselecttable(items[i]);
                    }
                }
            }

            //撮像範囲切換RPTスーパーバイザー(機種毎)
            else if (item.Name == "100310011") {
                updateselecttable(item);
            }

            //撮像範囲切換RPT01
            else if (item.Name == "100310012") {
                updateselecttable(item);
            }

            //撮像範囲切換RPT02
            else if (item.Name == "100310013") {
                updateselecttable(item);
            }
            //撮像範囲切換RPT03
            else if (item.Name == "100310014") {
                updateselecttable(item);
            }
            //撮像範囲切換RPT04
            else if (item.Name == "100310015") {
                updateselecttable(item);
            }
            //撮像範囲切換RPT05
            else if (item.Name == "100310016") {
                updateselecttable(item);
            }
            //撮像範囲切換RPT06
            else if (item.Name == "100310017") {
                updateselecttable(item);
            }
            //撮像範囲切換RPT07
            else if (item.Name == "100310018") {
                updateselecttable(item);
            }
            //撮像範囲切換RPTTune
            else if (item.Name == "100310020") {
                // Checks menu48 on its own without changing the table, then takes the capture
                // rectangle from the main form's decst and deced.
                updateselecttable(item);
                Program.GetMainForm().SetImageCommandDecRect();
                Point pt1 = Program.GetMainForm().decst;
                Point pt2 = Program.GetMainForm().deced;
                SetGetRect(pt1, pt2);
            }
        }

        /// <summary>
        /// Resets the capture rectangle to the full 1280x960 frame, passes it to the main form and
        /// drops any pending selection.
        /// </summary>
        private void SelectRectDefault() {
            Point st = new Point();
            Point ed = new Point();
            st.X = 0;
            st.Y = 0;
            ed.X = 1280 - 1;
            ed.Y = 960 - 1;
            SetGetRect(st, ed);
            // Clearing both X values makes ValidateSelectRect refuse until a new drag is made.
            getrectuist.X = 0;
            getrectuied.X = 0;
            Program.GetMainForm().SetDecRect(st, ed);
            Program.GetMainForm().UpdateDecRect();
            bDecodeEdit = false;
            draw_monimage();
        }

        /// <summary>
        /// Converts the dragged selection into image pixels, confirms it as the capture rectangle,
        /// and passes it to the main form.
        /// </summary>
        private void ValidateSelectRect() {
            if ( continuemode ) {
                return;
            }
            // Zero-width selections are refused, as are selections already confirmed or reset,
            // since both leave the two X values at 0.
            if (getrectuist.X == getrectuied.X) { //初期化前は無効で設定
                return;
            }
            if (!bDecodeEdit) {                   //選択範囲表示は無効で設定
                return;
            }
            Point st = new Point();
            Point ed = new Point();
            int w = imagewidth;
            int w2 = pictureBox1.Width;
            int h = imageheight;
            int h2 = pictureBox1.Height;
            // Both axes use the width ratio: with 1280 and 320 a drag from (10, 20) to (50, 60)
            // becomes (40, 80) to (200, 240).
            int stx = getrectuist.X * w / w2;
            int sty = getrectuist.Y * w / w2;
            int edx = getrectuied.X * w / w2;
            int edy = getrectuied.Y * w / w2;
            st.X = Math.Min(stx,edx);
            st.Y = Math.Min(sty, edy);
            // The far corner is made inclusive by subtracting 1, so the example above confirms
            // (40, 80) to (199, 239).
            ed.X = Math.Max(stx, edx) - 1;
            ed.Y = Math.Max(sty, edy) - 1;
            SetGetRect(st, ed);
            getrectuist.X = 0;
            getrectuied.X = 0;
            Program.GetMainForm().SetDecRect(st, ed);
            Program.GetMainForm().UpdateDecRect();
            bDecodeEdit = false;
            draw_monimage();
        }

        private void button7_Click(object sender, EventArgs e) {
            SelectRectDefault();
        }

        private void button2_Click(object sender, EventArgs e) {
            ValidateSelectRect();
        }

        /// <summary>
        /// With commandpanel set the menu48 click handler does the work; otherwise the rectangle is
        /// copied from the main form and the table items are unchecked except the selected index.
        /// </summary>
        public void SetImageDecRect(bool commandpanel=false) {
            if (commandpanel) {
                this.menu48.PerformClick();
            }
            else {
                Point st = Program.GetMainForm().decst;
                Point ed = Program.GetMainForm().deced;
                SetGetRect(st, ed);
                int i = Program.GetMainForm().GetReadSelectedIndex();
                if (i >= 0) {
                    // A selected index of 0 keeps menu40 as it was; every other item is unchecked
                    // without checking the selected one.
                    ToolStripMenuItem[] items = { this.menu40, this.menu41, this.menu42, this.menu43, this.menu44, this.menu45, this.menu46, this.menu47, this.menu48 };
                    int ii = 0;
                    foreach (ToolStripMenuItem itm in items) {
                        if (ii != i) {
                            itm.Checked = false;
                        }
                        ii++;
                    }
                }
                draw_monimage();
            }
        }

        /// <summary>
        /// The title label is highlighted while an image is loaded and set to the default control
        /// colour otherwise.
        /// </summary>
        public void ImageValid(bool valid) {
            if (valid) {
                label1.BackColor = SystemColors.GradientActiveCaption;
            }
            else {
                label1.BackColor = SystemColors.Control;
            }
        }

        /// <summary>
        /// Lays the overlay over the preview and restores the overlay menu states from the
        /// settings.
        /// </summary>
        private void UcImage_Load(object sender, EventArgs e) {
            // Making pictureBox2 a child of pictureBox1 lets its transparent background show the
            // preview image beneath it.
            this.pictureBox2.Parent = this.pictureBox1;
            pictureBox2.Location = new System.Drawing.Point(0, 0);
            pictureBox2.Size = pictureBox1.Size;

            label2.Text = "";

            if (Program.toolSettingData == null) {
                return;
            }
            menu12.Checked = (Program.toolSettingData.GetIntData(10706) == 1);
            // Grid mode is restored only when position mode is off, keeping the two exclusive.
            menu13.Checked = ((Program.toolSettingData.GetIntData(10707) == 1) && (!menu12.Checked));
            menu14.Checked = (Program.toolSettingData.GetIntData(10708) == 1);
            menu15.Checked = (Program.toolSettingData.GetIntData(10709) == 1);
            menu16.Checked = (Program.toolSettingData.GetIntData(10711) == 1);

            label2.Visible = menu14.Checked;

            toolTip1.SetToolTip(button4, Program.FindSentenceString(100300005));
            toolTip1.SetToolTip(button6, Program.FindSentenceString(100300006));
            toolTip1.SetToolTip(button3, Program.FindSentenceString(100300004));
        }

        /// <summary>
        /// Redraws the preview and overlay with the current image, rectangle and menu states.
        /// </summary>
        public void ReDrawImage() {
            draw_monimage();
        }

        private void button9_Click(object sender, EventArgs e) {
            ClearBoxEdit();
        }
    }
}
