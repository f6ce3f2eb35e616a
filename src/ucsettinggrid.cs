/*
 * Builds and runs a scrollable settings grid inside a WinForms user control. The grid has a fixed
 * header, then rows grouped under collapsible headings, and each row shows an address, a
 * description and one value cell per column. Init or Init2 reads row definitions from Program's
 * setting tables into settingDataList, the full per-column row store, and into uiDataList, the
 * rows currently on screen; UpdateItemPos then places them. Clicking a value label swaps it for an
 * editor panel from MakePanel, and leaving or clicking elsewhere commits the editor text back to
 * the label and, in scanner mode, into Program.settingData. Public methods move values by id
 * between the rows and Program's scanner or tool-setting stores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics;
using System.Drawing;

namespace WB2FSupportTool
{
    /// <summary>
    /// Init or Init2 creates the row lists that every other member walks, so one of them has to run
    /// first.
    /// </summary>
    public class UcSettingGrid : UserControl
    {
        /// <summary>
        /// Running total of _datasize over the editors MakePanel builds for parameter types 0 to 2.
        /// </summary>
        private int m_itemCnt;
        /// <summary>
        /// Font taken from the window object in Init or Init2. It is used by every label and
        /// editor, and it sets the row height.
        /// </summary>
        private Font m_fn;

        /// <summary>
        /// Number of value columns. Init sets it to the length of ids and Init2 sets it to 1; it
        /// divides the width left after the address and description columns.
        /// </summary>
        public int m_columsize = 1;
        /// <summary>
        /// Width in pixels of the address column, the leftmost column of the grid.
        /// </summary>
        public int m_addrhsize = 60;
        /// <summary>
        /// Width in pixels of the description column, which sits right after the address column;
        /// value columns start at m_addrhsize + m_arthsize, 300 with these defaults.
        /// </summary>
        public int m_arthsize = 240;

        /// <summary>
        /// Row height: font height plus 10, e.g. 22 for a 12-pixel font.
        /// </summary>
        private int m_vstride;
        /// <summary>
        /// Width of each value column, recomputed on every layout pass.
        /// </summary>
        private int m_hstride;
        /// <summary>
        /// Usable width of the grid. It is first estimated from the control width, then taken from
        /// panel3 less any vertical scrollbar.
        /// </summary>
        private int m_controlwidth;
        /// <summary>
        /// True when rows come from the scanner tables. Only then do commits write to
        /// Program.settingData, modified rows get highlighted, off-default values turn red and
        /// UpdateSettingControlData does anything.
        /// </summary>
        private bool m_isscannar;

        /// <summary>
        /// One grid row in one column. Column 0 rows carry the heading or address label and the
        /// description; a row in any column may carry a value label and the editor panel it swaps
        /// with. Lists of UiData are indexed by row position, and each index means the same row in
        /// every column.
        /// </summary>
        private class UiData
        {
            /// <summary>
            /// Column 0 only: the four-digit hex address, or the heading text on a heading row
            /// (named "X"+id).
            /// </summary>
            public Label labelA;
            /// <summary>
            /// Description label placed in the second column.
            /// </summary>
            public Label labelS;
            /// <summary>
            /// Editor panel built by MakePanel; it takes the value label's place on screen while
            /// the cell is edited.
            /// </summary>
            public Panel panel;
            /// <summary>
            /// Value label shown when the cell is not being edited, named "B"+id. It is null for
            /// headings and for filler entries.
            /// </summary>
            public Label label;
            /// <summary>
            /// Help text sent through MsgEvent when the row is selected.
            /// </summary>
            public string msg;
            public Program.SettingInfo info;
            /// <summary>
            /// Up arrow, visible while the heading's group is expanded.
            /// </summary>
            public PictureBox sbtn;
            /// <summary>
            /// Down arrow, visible while the group is collapsed. It shares sbtn's spot, so only one
            /// of the two is visible.
            /// </summary>
            public PictureBox ebtn;
            /// <summary>
            /// Whether this heading's group is currently expanded.
            /// </summary>
            public bool fexpand;
        };

        /// <summary>
        /// Every stored row, one list per column, in the order read. Only Init and Init2 add to it,
        /// and the public getters and setters search it by id.
        /// </summary>
        private List<UiData>[] settingDataList;
        /// <summary>
        /// Rows currently on screen, one list per column, in the same order as settingDataList.
        /// Expanding and collapsing insert and remove at the same index in every column, so all
        /// lists keep the same length and rows stay aligned.
        /// </summary>
        private List<UiData>[] uiDataList;

        /// <summary>
        /// Handler type for MsgEvent; it receives the help text to display.
        /// </summary>
        public delegate void MsgEventHandler(MsgEventArgs e);
        /// <summary>
        /// Raised with a row's help text when the row is selected, and with an empty string when
        /// editing ends.
        /// </summary>
        public event MsgEventHandler MsgEvent;

        //メッセージイベント送信
        private void UpdateMessage(string msg)
        {
            // With no subscriber MsgEvent is null and the call throws; the empty catch swallows
            // that and any exception a handler throws.
            try
            {
                MsgEvent(new MsgEventArgs(msg));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Carries one help string to MsgEvent subscribers.
        /// </summary>
        public class MsgEventArgs : EventArgs
        {
            private readonly string _msg; //イベントデータを格納するフィールド

            public MsgEventArgs(string msg)
            {
                _msg = msg; //コンストラクタでイベントデータを設定
            }

            //イベントデータを取得するための読み取り専用プロパティ
            public string msg
            {
                get { return _msg; }
            }
        }

        //
        //  外部データ配布用構造体
        //
        public struct SettingDataIf
        {
            /// <summary>
            /// Row id as used by the setting tables.
            /// </summary>
            public int id;
            /// <summary>
            /// Text of the value label, not the raw bytes behind it.
            /// </summary>
            public string data;
        };

        //
        // 外部設定データ取得
        //
        public SettingDataIf[] GetSettingData()
        {
            // One entry per stored row in all columns, column by column. Each entry carries the
            // value label's text rather than the editor's; rows without one (headings, fillers)
            // carry null.
            SettingDataIf[] sd = new SettingDataIf[settingDataList.Sum(l => l.Count())];

            // Write index into sd; it keeps counting across columns so entries from later columns
            // follow the earlier ones.
            int ct = 0;
            foreach (List<UiData> colDataList in settingDataList)
            {
                foreach (UiData d in colDataList)
                {
                    sd[ct].id = d.info._id;
                    sd[ct].data = (d.label != null) ? d.label.Text : null;
                    ct++;
                }
            }
            return sd;
        }
        /// <summary>
        /// An id with no row that has a value label returns a default struct: id 0 and null data.
        /// </summary>
        public SettingDataIf GetSettingData(int id)
        {
            int cnt = settingDataList[0].Count();
            SettingDataIf sd = new SettingDataIf();
            foreach (List<UiData> colDataList in settingDataList)
            {
                foreach (UiData d in colDataList)
                {
                    // Heading and filler rows have no value label, so their ids never match and
                    // return the default struct.
                    if ((d.info._id == id) && (d.label != null))
                    {
                        sd.id = d.info._id;
                        sd.data = d.label.Text;
                        break;
                    }
                }
            }
            return sd;
        }
        //
        // 外部設定データ設定
        //
        public void SetSettingData(SettingDataIf[] settingdataif)
        {
            // Sets only the value labels; editors and setting data are untouched. Ids with no row
            // are ignored, and every row with a matching id and a value label is updated.
            foreach (SettingDataIf sd in settingdataif)
            {
                foreach (List<UiData> colDataList in settingDataList)
                {
                    foreach (UiData d in colDataList)
                    {
                        if ((sd.id == d.info._id) && (d.label != null))
                        {
                            d.label.Text = sd.data;
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Row index in uiDataList and column of the cell whose editor is open, -1 when none. These
        /// index the visible list, so collapsing a group resets them.
        /// </summary>
        private int lastControlPos = -1;
        private int lastControlCol = -1;

        /// <summary>
        /// Header labels above the value columns, one per column, filled from istr.
        /// </summary>
        private Label[] m_itemLabels;
        /// <summary>
        /// Header above the address column.
        /// </summary>
        private Label m_a0label;
        /// <summary>
        /// Header above the description column.
        /// </summary>
        private Label m_a1label;
        #region コンストラクタ　他

        /// <summary>
        /// Creates only the three panels; rows come later from Init or Init2.
        /// </summary>
        public UcSettingGrid()
        {
            // Sets up panel2 as the header, panel3 as the scrolling area and panel1 as the surface
            // for all row controls.
            InitializeComponent();
        }
        #endregion

        //ラベル作成
        private Label make_label(string str)
        {
            // AutoSize is off so that only UpdateItemPos sets label sizes, and Dock None lets it
            // place labels by absolute coordinates.
            return (new Label { Text = str, Dock = DockStyle.None, BorderStyle = BorderStyle.None, TextAlign = ContentAlignment.MiddleLeft, Font = m_fn, AutoSize = false });
        }


        /// <summary>
        /// Builds the grid from id ranges: column c takes the rows with ids from ids[c] up to but
        /// not including ide[c]. ide and istr need at least ids.Length entries. With expand true
        /// every row is shown at once; with false only headings are. bScannar picks the scanner
        /// tables over the tool-setting tables.
        /// </summary>
        public void Init(int controlid,bool expand, int[] ids, int[] ide, string a0str, string a1str, string[] istr, bool bScannar)
        {
            Program.WindowObjectInfo wo = Program.FindWindowObjectInfo(controlid);
            // An unknown window object leaves the control empty, and the row lists stay unset.
            if (wo.status == 0) return;
            m_fn = Program.GetAppFont(wo);
            // Provisional width; UpdateItemPos replaces it with panel3's width.
            m_controlwidth = this.Width - 30;
            m_columsize = ids.Count();
            settingDataList = new List<UiData>[m_columsize];
            uiDataList = new List<UiData>[m_columsize];
            //サイズ計算
            m_vstride = m_fn.Height + 10;
            // Integer division, e.g. width 424 with one column gives (424 - 60 - 240) / 1 = 124
            // pixels.
            m_hstride = (m_controlwidth - m_addrhsize - m_arthsize) / m_columsize;

            //タイトル設定
            m_a0label = make_label(a0str);
            m_a0label.BackColor = System.Drawing.SystemColors.GradientActiveCaption;
            m_a0label.ForeColor = System.Drawing.SystemColors.ControlText;
            m_a1label = make_label(a1str);
            m_a1label.BackColor = System.Drawing.SystemColors.GradientActiveCaption;
            m_a1label.ForeColor = System.Drawing.SystemColors.ControlText;

            m_itemLabels = new Label[m_columsize];
            // Header labels go on panel2, which stays at the top while panel3 scrolls.
            panel2.Controls.Add(this.m_a0label);
            panel2.Controls.Add(this.m_a1label);
            for (int i = 0; i < m_columsize; i++)
            {
                m_itemLabels[i] = make_label(istr[i]);
                m_itemLabels[i].BackColor = System.Drawing.SystemColors.GradientActiveCaption;
                m_itemLabels[i].ForeColor = System.Drawing.SystemColors.ControlText;
                panel2.Controls.Add(m_itemLabels[i]);
            }

            //データ登録
            //先ず１行
            Label lb;
            int c;
            int ii = 0;
            for (c = 0; c < m_columsize; c++)
            {
                settingDataList[c] = new List<UiData>();
                uiDataList[c] = new List<UiData>();
                // The cursor starts one below the first id and becomes each returned id in turn,
                // so the column walks upward. It ends when the lookup returns 0 or an id at or
                // past ide[c].
                ii = ids[c] - 1;
                while (ii < ide[c])
                {
                    // Stored here so later commits and reloads know which store the values belong
                    // to.
                    m_isscannar = bScannar;
                    Program.SettingInfo pi;
                    if (bScannar)
                    {
                        //データ取り出し
                        pi = Program.GetNextSettingInfo(ii);
                    }
                    else
                    {
                        pi = Program.GetNextToolSettingInfo(ii);
                    }
                    if ((pi._id == 0) || (pi._id >= ide[c]))
                        break;
                    ii = pi._id;
                    // Rows with status 0 are skipped entirely and get no place in any column list.
                    if (pi._status != 0)
                    {
                        //データ保管
                        UiData d = new UiData();
                        //選択肢表示ラベル作成
                        lb = new Label();
                        // Only column 0 holds headings and the address and description labels;
                        // other columns hold just value cells.
                        if (c == 0)
                        {
                            // Hierarchy 0 is a group heading: a full-width clickable label with up
                            // and down arrows. All three are named "X"+id, so label_Click reaches
                            // the same heading from any of them.
                            if (pi._hierarchy == 0)
                            {
                                lb = make_label(Program.FindSentenceString(pi._sentenceID));
                                lb.BackColor = System.Drawing.SystemColors.ControlLight;
                                lb.ForeColor = System.Drawing.SystemColors.WindowText;
                                lb.Name = "X" + pi._id;
                                lb.Click += new System.EventHandler(label_Click);
                                d.labelA = lb;
                                d.msg = Program.FindSentenceString(pi._textmessage);
                                d.info = pi;
                                d.fexpand = false;

                                PictureBox pic0 = new PictureBox();
                                pic0.Location = new Point(0, 0);
                                pic0.Size = new Size(20, 20);
                                pic0.Image = Properties.Resources.up;
                                pic0.Name = "X" + pi._id;
                                pic0.Click += new System.EventHandler(label_Click);
                                // Headings start collapsed: down arrow shown, up arrow hidden.
                                pic0.Visible = false;
                                pic0.BackColor = System.Drawing.SystemColors.ControlLight;
                                d.sbtn = pic0;

                                PictureBox pic1 = new PictureBox();
                                pic1.Location = new Point(0, 0);
                                pic1.Size = new Size(20, 20);
                                pic1.Image = Properties.Resources.down;
                                pic1.Name = "X" + pi._id;
                                pic1.Click += new System.EventHandler(label_Click);
                                pic1.Visible = true;
                                pic1.BackColor = System.Drawing.SystemColors.ControlLight;
                                d.ebtn = pic1;




                            }
                            else
                            {
                                // Address as four uppercase hex digits, e.g. 26 becomes 001A.
                                lb = make_label(string.Format("{0:X4}", pi._address));
                                lb.BackColor = System.Drawing.SystemColors.Window;
                                lb.ForeColor = System.Drawing.SystemColors.WindowText;
                                // Address and description labels share the name "A"+id; clicking
                                // either selects the row without opening an editor.
                                lb.Name = "A" + pi._id;
                                lb.Click += new System.EventHandler(label_Click);
                                d.labelA = lb;
                                lb = make_label(Program.FindSentenceString(pi._sentenceID));
                                lb.BackColor = System.Drawing.SystemColors.Window;
                                lb.ForeColor = System.Drawing.SystemColors.WindowText;
                                lb.Name = "A" + pi._id;
                                lb.Click += new System.EventHandler(label_Click);
                                d.labelS = lb;
                                // The value label starts empty and is filled when data loads. It
                                // shares the name "B"+id with its editor panel.
                                lb = make_label("");
                                Panel pan = new Panel();
                                lb.BackColor = System.Drawing.SystemColors.Window;
                                lb.ForeColor = System.Drawing.SystemColors.WindowText;
                                lb.Name = "B" + pi._id;
                                lb.Click += new System.EventHandler(label_Click);
                                d.label = lb;
                                pan = MakePanel(pi);
                                pan.Size = new System.Drawing.Size(m_hstride, m_vstride - 2);
                                d.panel = pan;
                                // Attribute 0 rows are display only: the label is greyed, and
                                // labelToControlChange will not swap in their editor.
                                if (pi._attribute == 0)
                                {
                                    lb.Enabled = false;
                                }
                                d.msg = Program.FindSentenceString(pi._textmessage);
                                d.info = pi;
                            }
                        }
                        else
                        {
                            // Other columns get a value cell only for hierarchy 1 rows. Any other
                            // row is stored as an empty UiData so that row positions line up with
                            // column 0.
                            if (pi._hierarchy == 1)
                            {
                                lb = make_label(Program.FindSentenceString(pi._sentenceID));
                                lb.BackColor = System.Drawing.SystemColors.Window;
                                lb.ForeColor = System.Drawing.SystemColors.WindowText;
                                lb.Name = "A" + pi._id;
                                lb.Click += new System.EventHandler(label_Click);
                                // Only the value label and editor are kept for this column; the
                                // description label built just above is not stored.
                                d.labelS = null;
                                lb = make_label("");
                                Panel pan = new Panel();
                                lb.BackColor = System.Drawing.SystemColors.Window;
                                lb.ForeColor = System.Drawing.SystemColors.WindowText;
                                lb.Name = "B" + pi._id;
                                lb.Click += new System.EventHandler(label_Click);
                                d.label = lb;
                                pan = MakePanel(pi);
                                pan.Size = new System.Drawing.Size(m_hstride, m_vstride - 2);
                                d.panel = pan;
                                d.msg = Program.FindSentenceString(pi._textmessage);
                                d.info = pi;
                            }
                        }
                        
                        //余計な所に入ってしまう可能性の解消
                        settingDataList[c].Add(d);
                        // With expand, each row's controls go onto panel1 and into the visible
                        // list right away.
                        if (expand)
                        {
                            /***********************
                             * 
                             * 初回全展開
                             * 
                             **********************/
                            if (d.sbtn != null)
                            {
                                panel1.Controls.Add(d.sbtn);
                            }

                            if (d.ebtn != null)
                            {
                                panel1.Controls.Add(d.ebtn);
                            }

                            if (d.labelA != null)
                            {
                                panel1.Controls.Add(d.labelA);
                            }
                            if (d.labelS != null)
                            {
                                panel1.Controls.Add(d.labelS);
                            }
                            if (d.label != null)
                            {
                                panel1.Controls.Add(d.label);
                            }

                            uiDataList[c].Add(d);
                        }
                        else
                        {
                            /***********
                             * 
                             * 区分描画
                             * 見出し部分は初回から表示
                             * 
                             ****************/
                            if (pi._hierarchy == 0)
                            {
                                if (d.sbtn != null)
                                {
                                    panel1.Controls.Add(d.sbtn);
                                }

                                if (d.ebtn != null)
                                {
                                    panel1.Controls.Add(d.ebtn);
                                }

                                if (d.labelA != null)
                                {
                                    panel1.Controls.Add(d.labelA);
                                }
                                if (d.labelS != null)
                                {
                                    panel1.Controls.Add(d.labelS);
                                }
                                if (d.label != null)
                                {
                                    panel1.Controls.Add(d.label);
                                }

                                uiDataList[c].Add(d);
                            }
                        }

                    }
                }
            }
            // Places everything just added and sizes panel1 for scrolling.
            UpdateItemPos();
        }

        /// <summary>
        /// Single-column variant that takes an explicit list of ids instead of ranges and looks
        /// each one up directly, so rows appear in the order of ids. istr needs at least one entry.
        /// </summary>
        public void Init2(int controlid,bool expand, int[] ids, string a0str, string a1str, string[] istr, bool bScannar=true)
        {
            Program.WindowObjectInfo wo = Program.FindWindowObjectInfo(controlid);
            if (wo.status == 0) return;
            m_fn = Program.GetAppFont(wo);
            m_controlwidth = this.Width - 30;
            // Always one column here, so the c != 0 branches below are never reached.
            m_columsize = 1;
            settingDataList = new List<UiData>[m_columsize];
            uiDataList = new List<UiData>[m_columsize];
            //サイズ計算
            m_vstride = m_fn.Height + 10;
            m_hstride = (m_controlwidth - m_addrhsize - m_arthsize) / m_columsize;

            //タイトル設定
            m_a0label = make_label(a0str);
            m_a0label.BackColor = System.Drawing.SystemColors.GradientActiveCaption;
            m_a0label.ForeColor = System.Drawing.SystemColors.ControlText;
            m_a1label = make_label(a1str);
            m_a1label.BackColor = System.Drawing.SystemColors.GradientActiveCaption;
            m_a1label.ForeColor = System.Drawing.SystemColors.ControlText;

            m_itemLabels = new Label[m_columsize];
            panel2.Controls.Add(this.m_a0label);
            panel2.Controls.Add(this.m_a1label);
            for (int i = 0; i < m_columsize; i++)
            {
                m_itemLabels[i] = make_label(istr[i]);
                m_itemLabels[i].BackColor = System.Drawing.SystemColors.GradientActiveCaption;
                m_itemLabels[i].ForeColor = System.Drawing.SystemColors.ControlText;
                panel2.Controls.Add(m_itemLabels[i]);
            }

            //データ登録
            //先ず１行
            Label lb;
            int c;
            Program.SettingInfo pi;
            for (c = 0; c < m_columsize; c++)
            {
                settingDataList[c] = new List<UiData>();
                uiDataList[c] = new List<UiData>();
                // Each id is looked up exactly. An id whose row has status 0 is skipped, so gaps
                // in the list cost nothing.
                foreach (int i in ids)
                {
                    //データ取り出し
                    m_isscannar = bScannar;
                    if (bScannar)
                    {
                        pi = Program.FindSettingInfo(i);
                    }
                    else
                    {
                        pi = Program.FindToolSettingInfo(i);
                    }
                    if (pi._status != 0)
                    {
                        //データ保管
                        UiData d = new UiData();
                        //選択肢表示ラベル作成
                        lb = new Label();
                        if (c == 0)
                        {
                            if (pi._hierarchy == 0)
                            {
                                lb = make_label(Program.FindSentenceString(pi._sentenceID));
                                lb.BackColor = System.Drawing.SystemColors.ControlLight;
                                lb.ForeColor = System.Drawing.SystemColors.WindowText;
                                lb.Name = "X" + pi._id;
                                lb.Click += new System.EventHandler(label_Click);
                                d.labelA = lb;
                                d.msg = Program.FindSentenceString(pi._textmessage);
                                d.info = pi;
                                d.fexpand = false;

                                PictureBox pic0 = new PictureBox();
                                pic0.Location = new Point(0, 0);
                                pic0.Size = new Size(20, 20);
                                pic0.Image = Properties.Resources.up;
                                pic0.Name = "X" + pi._id;
                                pic0.Click += new System.EventHandler(label_Click);
                                pic0.Visible = false;
                                pic0.BackColor = System.Drawing.SystemColors.ControlLight;
                                d.sbtn = pic0;

                                PictureBox pic1 = new PictureBox();
                                pic1.Location = new Point(0, 0);
                                pic1.Size = new Size(20, 20);
                                pic1.Image = Properties.Resources.down;
                                pic1.Name = "X" + pi._id;
                                pic1.Click += new System.EventHandler(label_Click);
                                pic1.Visible = true;
                                pic1.BackColor = System.Drawing.SystemColors.ControlLight;
                                d.ebtn = pic1;




                            }
                            else
                            {
                                lb = make_label(string.Format("{0:X4}", pi._address));
                                lb.BackColor = System.Drawing.SystemColors.Window;
                                lb.ForeColor = System.Drawing.SystemColors.WindowText;
                                lb.Name = "A" + pi._id;
                                lb.Click += new System.EventHandler(label_Click);
                                d.labelA = lb;
                                lb = make_label(Program.FindSentenceString(pi._sentenceID));
                                lb.BackColor = System.Drawing.SystemColors.Window;
                                lb.ForeColor = System.Drawing.SystemColors.WindowText;
                                lb.Name = "A" + pi._id;
                                lb.Click += new System.EventHandler(label_Click);
                                d.labelS = lb;
                                lb = make_label("");
                                Panel pan = new Panel();
                                lb.BackColor = System.Drawing.SystemColors.Window;
                                lb.ForeColor = System.Drawing.SystemColors.WindowText;
                                lb.Name = "B" + pi._id;
                                lb.Click += new System.EventHandler(label_Click);
                                d.label = lb;
                                pan = MakePanel(pi);
                                if(pi._attribute==0)
                                {
                                    lb.Enabled = false;
                                }
                                pan.Size = new System.Drawing.Size(m_hstride, m_vstride - 2);
                                d.panel = pan;
                                d.msg = Program.FindSentenceString(pi._textmessage);
                                d.info = pi;
                            }
                        }
                        else
                        {
                            if (pi._hierarchy == 1)
                            {
                                lb = make_label(Program.FindSentenceString(pi._sentenceID));
                                lb.BackColor = System.Drawing.SystemColors.Window;
                                lb.ForeColor = System.Drawing.SystemColors.WindowText;
                                lb.Name = "A" + pi._id;
                                lb.Click += new System.EventHandler(label_Click);
                                d.labelS = lb;
                                lb = make_label("");
                                Panel pan = new Panel();
                                lb.BackColor = System.Drawing.SystemColors.Window;
                                lb.ForeColor = System.Drawing.SystemColors.WindowText;
                                lb.Name = "B" + pi._id;
                                lb.Click += new System.EventHandler(label_Click);
                                d.label = lb;
                                pan = MakePanel(pi);
                                pan.Size = new System.Drawing.Size(m_hstride, m_vstride - 2);
                                d.panel = pan;
                                d.msg = Program.FindSentenceString(pi._textmessage);
                                d.info = pi;
                            }
                        }
                        //余計な所に入ってしまう可能性の解消
                        settingDataList[c].Add(d);
                        if (expand)
                        {
                            /***********************
                             * 
                             * 初回全展開
                             * 
                             **********************/
                            if (d.sbtn != null)
                            {
                                panel1.Controls.Add(d.sbtn);
                            }

                            if (d.ebtn != null)
                            {
                                panel1.Controls.Add(d.ebtn);
                            }

                            if (d.labelA != null)
                            {
                                panel1.Controls.Add(d.labelA);
                            }
                            if (d.labelS != null)
                            {
                                panel1.Controls.Add(d.labelS);
                            }
                            if (d.label != null)
                            {
                                panel1.Controls.Add(d.label);
                            }

                            uiDataList[c].Add(d);
                        }
                        else
                        {
                            /***********
                             * 
                             * 区分描画
                             * 見出し部分は初回から表示
                             * 
                             ****************/
                            if (pi._hierarchy == 0)
                            {
                                if (d.sbtn != null)
                                {
                                    panel1.Controls.Add(d.sbtn);
                                }

                                if (d.ebtn != null)
                                {
                                    panel1.Controls.Add(d.ebtn);
                                }

                                if (d.labelA != null)
                                {
                                    panel1.Controls.Add(d.labelA);
                                }
                                if (d.labelS != null)
                                {
                                    panel1.Controls.Add(d.labelS);
                                }
                                if (d.label != null)
                                {
                                    panel1.Controls.Add(d.label);
                                }

                                uiDataList[c].Add(d);
                            }
                        }

                    }
                }
            }
            UpdateItemPos();
        }

        /*************************
         * 設定リストアイテム位置更新
         * 選択肢のサイズに依存する部分
         * テキストボックス
         * ｺﾝﾎﾞボックス
         * ﾎｯｸｽﾃｷｽﾄﾎﾞｯｸｽ等
         * 
         * ↑自動でｻｲｽﾞ･ｵﾌﾌﾟｾｯﾄ調整
         * 
         ***********************/
        private void UpdateItemPos()
        {
            // Rows start below the header, because panel2 overlays the top of panel3. Its height
            // is read before it is resized below: 23 from the designer on the first call,
            // m_vstride afterwards.
            int ypos = this.panel2.Size.Height;
            // Column 0 sets the number of visible rows; every other column must have at least as
            // many entries.
            int idxmax = uiDataList[0].Count();


            // panel1 is sized first with the old width so that its height (rows plus one header
            // row) can be compared with panel3 below.
            panel1.Size = new System.Drawing.Size(m_controlwidth, (uiDataList[0].Count() + 1) * m_vstride);
            m_controlwidth = this.panel3.Size.Width;
            if (panel3.Size.Height < panel1.Size.Height)
            {
                // A VScrollBar is created only to read the standard scrollbar width. That width is
                // taken off the usable width when panel1 is taller than panel3, since panel3 will
                // then show a scrollbar.
                VScrollBar vsb = new System.Windows.Forms.VScrollBar();
                int wid = vsb.Width;
                m_controlwidth -= wid;
            }
            // Final size with the corrected width; this size sets panel3's scroll range.
            panel1.Size = new System.Drawing.Size(m_controlwidth, (uiDataList[0].Count() + 1) * m_vstride);

            // e.g. panel3 width 454 less a 17-pixel scrollbar leaves 437, and (437 - 300) / 1 =
            // 137 pixels per value column.
            m_hstride = (m_controlwidth - m_addrhsize - m_arthsize) / m_columsize;
            this.panel2.Location = new Point(0, 0);
            this.panel2.Size = new Size(m_controlwidth, m_vstride);
            // Each cell is one pixel smaller than its slot, so a gap of background shows between
            // cells as a grid line.
            this.m_a0label.Size = new Size(m_addrhsize - 1, m_vstride - 1);
            this.m_a0label.Location = new Point(0, 0);
            this.m_a1label.Size = new Size(m_arthsize - 1, m_vstride - 1);
            this.m_a1label.Location = new Point(m_addrhsize, 0);

            for (int i = 0; i < m_itemLabels.Count(); i++)
            {
                m_itemLabels[i].Size = new Size(m_hstride - 1, m_vstride - 1);
                // Header for value column i starts at 300 + i * m_hstride with the default widths.
                m_itemLabels[i].Location = new Point(m_addrhsize + m_arthsize + i * m_hstride, 0);
            }
            //２段目以降			
            for (int i = 0; i < idxmax; i++)
            {
                UiData d = uiDataList[0][i];
                if (d.labelA != null)
                {
                    int orgpos = 0;
                    // Heading rows put both arrows at x = 0, only one of them visible; the heading
                    // text starts after the arrow's 20-pixel width and runs to the right edge.
                    if (d.sbtn != null)
                    {
                        d.sbtn.Location = new Point(0, ypos);
                    }
                    if (d.ebtn != null)
                    {
                        d.ebtn.Location = new Point(0, ypos);
                    }

                    if (d.sbtn != null)
                    {
                        orgpos = d.sbtn.Size.Width;
                    }

                    d.labelA.Location = new Point(orgpos, ypos);
                    if (d.info._hierarchy == 0)
                    {
                        d.labelA.Size = new Size(m_controlwidth - orgpos - 1, m_vstride - 1);
                    }
                    else
                    {
                        // On ordinary rows labelA is just the address cell.
                        d.labelA.Size = new Size(m_addrhsize - 1, m_vstride - 1);
                    }
                }
                if (d.labelS != null)
                {
                    d.labelS.Size = new Size(m_arthsize - 1, m_vstride - 1);
                    d.labelS.Location = new Point(m_addrhsize, ypos);
                }
                // Each column's label and panel get the same rectangle; only one of the pair is on
                // panel1 at a time.
                for (int col = 0; col < uiDataList.Count(); col++)
                {
                    d = uiDataList[col][i];
                    if (d.label != null)
                    {
                        d.label.Size = new Size(m_hstride - 1, m_vstride - 1);
                        d.label.Location = new Point(m_addrhsize + m_arthsize + col * m_hstride, ypos);
                    }
                    if (d.panel != null)
                    {
                        d.panel.Size = new Size(m_hstride - 1, m_vstride - 1);
                        d.panel.Location = new Point(m_addrhsize + m_arthsize + col * m_hstride, ypos);
                    }
                }
                ypos += m_vstride;
            }


        }

        /****************************
         * 
         * リスト展開
         * 
         * **************************/
        private void expand_items(UiData d)
        {
            // Shows one heading's group. It collects the visible rows that follow heading d in
            // settingDataList up to the next heading, puts their labels on panel1, then inserts
            // them right after the heading in every column of uiDataList. label_Click collapses
            // all groups before calling this.
            List<UiData>[] setting_tab = new List<UiData>[settingDataList.Count()];
            for (int i = 0; i < settingDataList.Count(); i++)
            {
                setting_tab[i] = new List<UiData>();
            }

            int pos;
            for (pos = 0; pos < settingDataList[0].Count(); pos++)
            {
                // Rows are gathered by position from the row after the heading, the same index in
                // every column.
                if (settingDataList[0][pos].info._id == d.info._id)
                {
                    pos++;
                    for (; pos < settingDataList[0].Count(); pos++)
                    {
                        // The next heading ends this group.
                        if (settingDataList[0][pos].info._hierarchy == 0) break;
                        // Only rows with _visible 1 are shown; other rows stay stored but never
                        // appear.
                        if (settingDataList[0][pos].info._visible == 1)
                        {
                            for (int i = 0; i < settingDataList.Count(); i++)
                            {
                                UiData dd = settingDataList[i][pos];
                                // Only labels go on panel1 here; an editor panel appears later
                                // through labelToControlChange.
                                if (dd.labelA != null)
                                {
                                    panel1.Controls.Add(dd.labelA);
                                }
                                if (dd.labelS != null)
                                {
                                    panel1.Controls.Add(dd.labelS);
                                }
                                if (dd.label != null)
                                {
                                    panel1.Controls.Add(dd.label);
                                }
                                setting_tab[i].Add(settingDataList[i][pos]);
                            }
                        }
                    }
                    break;
                }
            }
            for (pos = 0; pos < uiDataList[0].Count(); pos++)
            {
                // Inserting after the heading's index in every column keeps the column lists the
                // same length and in step.
                if (uiDataList[0][pos].info._id == d.info._id)
                {
                    pos++;
                    for (int i = 0; i < settingDataList.Count(); i++)
                    {
                        uiDataList[i].InsertRange(pos, setting_tab[i]);
                    }
                }
            }
            UpdateItemPos();
        }

        /// <summary>
        /// Collapses every group. Any open editor is committed first, every non-heading row is
        /// taken off panel1 and out of uiDataList in all columns, and each heading goes back to the
        /// down arrow.
        /// </summary>
        private void remove_item()
        {
            clearLastControl();
            int pos = 0;
            // pos only advances past headings; after RemoveAt, the next row slides into the same
            // pos.
            while (pos < uiDataList[0].Count())
            {
                if (uiDataList[0][pos].info._hierarchy != 0)
                {
                    for (int i = 0; i < settingDataList.Count(); i++)
                    {
                        UiData dd = uiDataList[i][pos];
                        if (dd.labelA != null)
                        {
                            panel1.Controls.Remove(dd.labelA);
                        }
                        if (dd.labelS != null)
                        {
                            panel1.Controls.Remove(dd.labelS);
                        }
                        if (dd.label != null)
                        {
                            panel1.Controls.Remove(dd.label);
                        }
                        if (dd.panel != null)
                        {
                            panel1.Controls.Remove(dd.panel);
                        }
                        uiDataList[i].RemoveAt(pos);
                    }
                }
                else
                {
                    uiDataList[0][pos].fexpand = false;
                    if (uiDataList[0][pos].sbtn != null)
                    {
                        uiDataList[0][pos].sbtn.Visible = false;
                    }
                    if (uiDataList[0][pos].ebtn != null)
                    {
                        uiDataList[0][pos].ebtn.Visible = true;
                    }
                    pos++;
                }

            }
            // Row positions have changed, so no remembered cell may survive.
            lastControlPos = -1;
            lastControlCol = -1;
            UpdateItemPos();
        }


        #region コントロール　他クリック処理他イベント

        /// <summary>
        /// True while label_Click runs, so that Control_Leave (raised as focus moves off an editor)
        /// leaves the commit to the click handler.
        /// </summary>
        private bool flag_labelclick = false;
        private void label_Click(object sender, EventArgs e)
        {
            flag_labelclick = true;
            // The first letter of the name tells what was clicked: "X" a heading or arrow, "A" an
            // address or description, "B" a value label.
            string tname = ((Control)sender).Name;
            if (tname[0] == 'X')
            {
                if (settingDataList.Count() > 0)
                {
                    foreach (UiData d in uiDataList[0])
                    {
                        if (d.labelA.Name == tname)
                        {
                            // Open heading: commit any editor and collapse all groups.
                            if (d.fexpand)
                            {
                                controlToLabelChange();
                                remove_item();
                                if (d.sbtn != null)
                                {
                                    d.sbtn.Visible = false;
                                }
                                if (d.ebtn != null)
                                {
                                    d.ebtn.Visible = true;
                                }
                                d.fexpand = false;
                            }
                            else
                            {
                                // Closed heading: collapse any open group first, then open this
                                // one, so at most one group is expanded at a time.
                                remove_item();
                                expand_items(d);
                                if (d.sbtn != null)
                                {
                                    d.sbtn.Visible = true;
                                }
                                if (d.ebtn != null)
                                {
                                    d.ebtn.Visible = false;
                                }
                                d.fexpand = true;
                            }
                            break;
                        }
                    }
                }
                ((Control)sender).Focus();
            }
            else if (tname[0] == 'A' || tname[0] == 'B')
            {
                // Turns the clicked name into the matching value label's name, e.g. "A12" becomes
                // "B12", and searches every visible cell for it.
                string lname = "B" + tname.Remove(0, 1);
                for (int i = 0; i < uiDataList[0].Count; i++)
                {
                    if (uiDataList[0][i].label != null)
                    {
                        for (int col = 0; col < uiDataList.Count(); col++)
                        {
                            if ((uiDataList[col][i].label != null) && (uiDataList[col][i].label.Name == lname))
                            {
                                // A value label opens its editor after committing any other. An
                                // address or description click only commits and shows the row's
                                // help text.
                                if (tname[0] == 'B')
                                {
                                    controlToLabelChange();
                                    labelToControlChange(i, col);
                                }
                                else
                                {
                                    controlToLabelChange();
                                    UpdateMessage(uiDataList[0][i].msg);
                                }
                            }
                        }
                    }
                }
                ((Control)sender).Focus();

            }
            flag_labelclick = false;
        }

        /// <summary>
        /// Any editor losing focus commits its value, unless a label click is being handled at that
        /// moment.
        /// </summary>
        private void Control_Leave(object sender, EventArgs e)
        {
            //この処理が無いと取り出しボタンクリックで埋まらない
            if (!flag_labelclick)
            {
                controlToLabelChange();
            }
        }
        #endregion

        //コントロールクリア(Appコード越しのリセット処理とは別)
        public void ClearControl()
        {
            // Closes any open editor before the values are emptied.
            controlToLabelChange();
            foreach (List<UiData> colDataList in settingDataList)
            {
                foreach (UiData d in colDataList)
                {
                    Panel panl;
                    // Headings and filler entries (hierarchy 0) have no value cell and are
                    // skipped.
                    if (d.info._hierarchy <= 0) continue;
                    d.label.Text = "";
                    d.label.BackColor = System.Drawing.SystemColors.Window;
                    panl = d.panel;
                    // Each editor type is emptied in its own way: text cleared, list selection
                    // removed, hex boxes cleared; for types 3 and 4 only the label is cleared.
                    if (d.info._param_type == 0)
                    {
                        panl.Controls[0].Text = "";
                        d.label.Text = "";

                    }
                    else if (d.info._param_type == 1)
                    {
                        ComboBox cb = (ComboBox)panl.Controls[0];
                        cb.SelectedIndex = -1;
                        d.label.Text = "";
                    }
                    else if (d.info._param_type == 2)
                    {
                        HexTextBox htb = (HexTextBox)panl.Controls[0];
                        htb.ClearHex();
                        d.label.Text = "";
                    }
                    else if (d.info._param_type == 3)
                    {
                        d.label.Text = "";
                    }
                    else if (d.info._param_type == 4)
                    {
                        d.label.Text = "";
                    }
                    else if (d.info._param_type == 5)
                    {
                        HexTextBox htb = (HexTextBox)panl.Controls[0];
                        htb.ClearHex();
                        d.label.Text = "";
                    }
                }
            }
        }


        //フォームデータ取り出し
        private byte[] GetFormData(Program.SettingInfo info)
        {
            // Finds the first row with info's id in any column and turns its editor content into
            // info._datasize bytes, least significant first. Returns null when the editor holds no
            // valid value, the type has no branch, or no row matches.
            foreach (List<UiData> colDataList in settingDataList)
            {
                foreach (UiData d in colDataList)
                {
                    if (d.info._id == info._id)
                    {
                        if (info._param_type == 0)
                        {
                                NumTextBox tb = (NumTextBox)d.panel.Controls[0];
                                if (tb.IsValid)
                                {
                                    ulong ui = tb.ulongValue;

                                    // e.g. value 4660 (0x1234) with size 2 gives {0x34, 0x12}.
                                    byte[] retbyte = new byte[info._datasize];
                                    for (int i = 0; i < info._datasize; i++)
                                    {
                                        retbyte[i] = (byte)(ui >> (i * 8) & 0xff);
                                    }
                                    return retbyte;
                                }
                                else
                                {
                                    return null;
                                }
                        }
                        else if (info._param_type == 1)
                        {
                            // The selected position is mapped through the list table to the number
                            // stored for that item; with nothing selected the result is null.
                            int sel = ((ComboBox)d.panel.Controls[0]).SelectedIndex;
                            Program.ListTableInfo li = Program.FindListInfo(info._listid);
                            if ((sel >= 0) && sel < li._list_num.Length)
                            {
                                ulong temp = li._list_num[sel];
                                byte[] retbyte = new byte[info._datasize];
                                for (int i = 0; i < info._datasize; i++)
                                {
                                    retbyte[i] = (byte)(temp >> (i * 8) & 0xff);
                                }
                                return retbyte;
                            }
                            else
                            {
                                return null;
                            }
                        }
                        else if (info._param_type == 2)
                        {
                            // Hex boxes already hold bytes, so they are copied one by one in
                            // order.
                            byte[] retbyte = new byte[info._datasize];
                            HexTextBox htb = (HexTextBox)d.panel.Controls[0];
                            for (int i = 0; i < info._datasize; i++)
                            {
                                retbyte[i] = htb.GetData(i);
                            }
                            return retbyte;
                        }
                        else if (info._param_type == 3)
                        {
                            HexNumTextBox tb = (HexNumTextBox)d.panel.Controls[0];
                            if (tb.IsValid) 
                            {
                                ulong ui = tb.ulongValue;
                                byte[] retbyte = new byte[info._datasize];
                                for (int i = 0; i < info._datasize; i++)
                                {
                                    retbyte[i] = (byte)(ui >> (i * 8) & 0xff);
                                }
                                return retbyte;
                            }
                            else
                            {
                                return null;
                            }
                        }
                        else if (info._param_type == 4)
                        {
                                DecNumTextBox tb = (DecNumTextBox)d.panel.Controls[0];
                                if (tb.IsValid) 
                                {
                                ulong ui = tb.ulongValue;
                                byte[] retbyte = new byte[info._datasize];
                                for (int i = 0; i < info._datasize; i++)
                                {
                                    retbyte[i] = (byte)(ui >> (i * 8) & 0xff);
                                }
                                return retbyte;
                            }
                            else
                            {
                                return null;
                            }
                        }
                        else if (info._param_type == 5)
                        {
                            byte[] val = new byte[info._datasize];
                            HexTextBox htb = (HexTextBox)d.panel.Controls[0];
                            for (int i = 0; i < info._datasize; i++)
                            {
                                val[i] = htb.GetData(i);
                            }
                            return val;
                        }
                    }
                }
            }
            return null;
        }
        //ラベル化以降
        private void setTextControlToLabel(int col, int row)
        {
            // Copies the editor's displayed text into the value label. Out-of-range rows, headings
            // and empty panels are left alone.
            if (row >= 0 && row < uiDataList[0].Count)
            {
                if (uiDataList[col][row].info._hierarchy > 0)
                {
                    if (uiDataList[col][row].panel != null)
                    {
                        if (uiDataList[col][row].panel.Controls.Count > 0)
                        {
                            /***********
                             * エンプティはHEXだけにしか機能しない
                             * 
                             * *********/
                            if ((uiDataList[col][row].info._param_type == 2) && ((HexTextBox)(uiDataList[col][row].panel.Controls[0])).IsEmpty())
                            {
                                uiDataList[col][row].label.Text = "";
                                return;
                            }
                            uiDataList[col][row].label.Text = uiDataList[col][row].panel.Controls[0].Text;
                        }
                    }
                }
            }
        }
        //最終修飾制御部
        public void clearLastControl()
        {
            // Closes the open cell: restores the row's colours, swaps the editor back to its
            // label, writes the value to the scanner store and colours the label as modified or at
            // default. checkdefvalue colours it red when it is off default. Program's buttons are
            // refreshed and the cell forgotten even when no cell was open.
            if (lastControlPos >= 0)
            {
                uiDataList[0][lastControlPos].labelA.ForeColor = System.Drawing.SystemColors.WindowText;
                uiDataList[0][lastControlPos].labelA.BackColor = System.Drawing.SystemColors.Window;
                uiDataList[0][lastControlPos].labelS.ForeColor = System.Drawing.SystemColors.WindowText;
                uiDataList[0][lastControlPos].labelS.BackColor = System.Drawing.SystemColors.Window;
                if ((uiDataList[0][lastControlPos].info._attribute == 1) ||
                    (uiDataList[0][lastControlPos].info._attribute == 2))
                {
                    // Only editable rows (attribute 1 or 2) had their label swapped out by
                    // labelToControlChange, so only they are swapped back.
                    panel1.Controls.Remove(uiDataList[lastControlCol][lastControlPos].panel);
                    panel1.Controls.Add(uiDataList[lastControlCol][lastControlPos].label);

                    //ラベル反映待ち
                    setTextControlToLabel(lastControlCol, lastControlPos);
                    //フラグ
                    byte[] formdata = GetFormData(uiDataList[lastControlCol][lastControlPos].info);
                    // An invalid editor value gives null bytes. The label keeps the typed text,
                    // and its colours stay as they were.
                    if (formdata != null)
                    {
                        int temp = uiDataList[lastControlCol][lastControlPos].info._address;
                        bool tempflag = false;
                        if (m_isscannar)
                        {
                            // Bytes go into the temporary scanner data one per address, e.g. a
                            // 2-byte row at 0x10 covers 0x10 and 0x11.
                            Program.settingData.SetTempData(temp, formdata, false);
                            for (int i = 0; i < formdata.Length; i++)
                            {
                                // Any modified byte in the range marks the whole row as modified.
                                if (Program.settingData.IsModified(temp + i))
                                {
                                    tempflag = true;
                                    break;
                                }
                            }
                        }
                        if ((m_isscannar) & tempflag)
                        {
                            uiDataList[lastControlCol][lastControlPos].label.BackColor = System.Drawing.SystemColors.Highlight;
                            uiDataList[lastControlCol][lastControlPos].label.ForeColor = System.Drawing.SystemColors.HighlightText;
                        }
                        else
                        {
                            // Unmodified, or in tool-setting mode: normal colours when the value
                            // equals its default.
                            if (checkdefvalue(uiDataList[lastControlCol][lastControlPos]))
                            {
                                uiDataList[lastControlCol][lastControlPos].label.BackColor = System.Drawing.SystemColors.Window;
                                uiDataList[lastControlCol][lastControlPos].label.ForeColor = System.Drawing.SystemColors.WindowText;
                            }
                        }
                    }
                }
            }
            Program.UpdateButtons();
            lastControlPos = -1;
            lastControlCol = -1;
        }
        //
        //デフォルト値チェック
        //
        private bool checkdefvalue(UiData d)
        {
            // Returns true when the value label shows the row's default; a row with no default
            // always counts as matching. Each branch formats the default the way its editor would
            // and compares text. On a mismatch in scanner mode the label turns red.
            if (d.info._defval == "")
            {
                return true;
            }
            if (d.info._param_type == 0)
            {
                // int.Parse normalises the default, e.g. "007" is compared as "7"; a default that
                // is not an integer throws.
                int n = int.Parse(d.info._defval);
                if (d.label.Text == n.ToString())
                {
                    return true;
                }
            }
            else if (d.info._param_type == 1)
            {
                ComboBox cb = (ComboBox)d.panel.Controls[0];
                Program.ListTableInfo li = Program.FindListInfo(d.info._listid);
                int v = -1;
                // Any failure here, such as a non-numeric default or no selection (index -1), is
                // swallowed and counts as not matching.
                try
                {
                    v = int.Parse(d.info._defval);
                    int sel = cb.SelectedIndex;
                    if ((long)li._list_num[sel] == v)
                    {
                        return true;
                    }
                }
                catch
                {
                }


            }
            else if (d.info._param_type == 2)
            {
                // A scratch HexTextBox formats the default, so the comparison uses the same text
                // the real editor shows.
                HexTextBox htb = new HexTextBox();
                htb.ByteCount = d.info._datasize;
                htb.HexMode = true;
                byte[] v = new byte[d.info._datasize];
                try
                {
                    // Comma-separated hex bytes, e.g. "0A,FF" fills bytes 0 and 1; missing bytes
                    // stay 0, and a bad or surplus entry stops the fill there.
                    string[] s = d.info._defval.Split(',');
                    int cnt = 0;
                    foreach (string ss in s)
                    {
                        v[cnt++] = Convert.ToByte(ss, 16);
                    }
                }
                catch
                {
                }
                htb.SetData(v);
                if (d.label.Text == htb.Text)
                {
                    return true;
                }

            }
            else if (d.info._param_type == 3)
            {
                HexNumTextBox htb = new HexNumTextBox();
                htb.MaxValue = d.info._max;
                // The default is hex text, e.g. "1F" means 31.
                int v = int.Parse(d.info._defval, System.Globalization.NumberStyles.HexNumber);
                htb.ulongValue = (ulong)v;
                if (d.label.Text == htb.Text)
                {
                    return true;
                }
            }
            else if (d.info._param_type == 4)
            {
                System.Windows.Forms.TextBox t = new System.Windows.Forms.TextBox();
                t.Text = d.info._defval;
                if (d.label.Text == t.Text)
                {
                    return true;
                }
            }
            else if (d.info._param_type == 5)
            {
                HexTextBox htb = new HexTextBox();
                htb.ByteCount = d.info._datasize;
                htb.HexMode = false;
                htb.IPMode = true;
                byte[] v = new byte[d.info._datasize];
                try
                {
                    string[] s = d.info._defval.Split('.');
                    int cnt = 3;
                    foreach (string ss in s)
                    {
                        v[cnt--] = Convert.ToByte(ss, 10);
                    }
                }
                catch
                {
                }
                htb.SetData(v);
                if (d.label.Text == htb.Text)
                {
                    return true;
                }

            }
            else if (d.info._param_type == 7)
            {
                System.Windows.Forms.TextBox tb = new System.Windows.Forms.TextBox();
                tb.Text = d.info._defval;
                if (d.label.Text == tb.Text)
                {
                    return true;
                }
            }

            // Reached only when no branch matched: the value differs from its default.
            if ((d.label != null) && (m_isscannar))
            {
                d.label.BackColor = System.Drawing.SystemColors.Window;
                d.label.ForeColor = System.Drawing.Color.Red;
            }
            return false;
        }


        //最終修飾制御部
        private void labelToControlChange(int pos, int col)
        {
            // Clicking the cell already being edited changes nothing.
            if (lastControlPos == pos &&
                 lastControlCol == col)
            {
                return;
            }
            // Only one cell is edited at a time, so the previous one is committed first.
            clearLastControl();
            uiDataList[0][pos].labelA.ForeColor = System.Drawing.SystemColors.HighlightText;
            uiDataList[0][pos].labelA.BackColor = System.Drawing.SystemColors.Highlight;
            uiDataList[0][pos].labelS.ForeColor = System.Drawing.SystemColors.HighlightText;
            uiDataList[0][pos].labelS.BackColor = System.Drawing.SystemColors.Highlight;
            // Editable rows swap the label for its panel at the label's size and place and focus
            // the editor; read-only rows only focus the label.
            if ((uiDataList[0][pos].info._attribute == 1) ||
                (uiDataList[0][pos].info._attribute == 2))
            {
                System.Drawing.Size sz = uiDataList[col][pos].label.Size;
                System.Drawing.Point ptn = uiDataList[col][pos].label.Location;
                panel1.Controls.Remove(uiDataList[col][pos].label);
                panel1.Controls.Add(uiDataList[col][pos].panel);
                uiDataList[col][pos].panel.Size = sz;
                uiDataList[col][pos].panel.Location = ptn;
                if (uiDataList[col][pos].panel.Controls.Count > 0)
                {
                    uiDataList[col][pos].panel.Controls[0].Focus();
                }
            }
            else
            {
                uiDataList[0][pos].label.Focus();
            }
            // Help text always comes from column 0's row.
            UpdateMessage(uiDataList[0][pos].msg);
            // Remembered so that clearLastControl can commit this cell later.
            lastControlPos = pos;
            lastControlCol = col;
        }
        //解除
        private void controlToLabelChange()
        {
            // Acts only when a cell is open: commits it and clears the message text.
            if (lastControlPos >= 0)
            {
                clearLastControl();
                UpdateMessage("");

            }
        }

        /// <summary>
        /// Replaces the item texts of each list row with this id, selects sel and copies the shown
        /// text to the value label. The list table's numbers are untouched, so GetFormData still
        /// maps positions to those numbers. sel must be -1 or a valid index into items.
        /// </summary>
        public void ChangeListText(int id, int sel, string[] items)
        {
            foreach (List<UiData> colDataList in settingDataList)
            {
                foreach (UiData d in colDataList)
                {
                    if ((d.info._id == id) && (d.info._param_type == 1))
                    {
                        ComboBox cb = (ComboBox)d.panel.Controls[0];
                        cb.Items.Clear();
                        for (int i = 0; i < items.Count(); i++)
                        {
                            cb.Items.Add(items[i]);
                        }

                        cb.SelectedIndex = sel;
                        if ((d.info._param_type == 2) && ((HexTextBox)(d.panel.Controls[0])).IsEmpty())
                        {
                            d.label.Text = "";
                        }
                        else
                        {
                            d.label.Text = d.panel.Controls[0].Text;
                        }
                    }

                }
            }
        }
        //IDで探してHEXをセット
        public void SetHexText(int id, byte[] data)
        {
            // Loads bytes into the editor of each type-2 row with this id and mirrors its text to
            // the label; the label is left empty when the box is empty.
            foreach (List<UiData> colDataList in settingDataList)
            {
                foreach (UiData d in colDataList)
                {
                    if ((d.info._id == id) && (d.info._param_type == 2))
                    {
                        HexTextBox htb = (HexTextBox)d.panel.Controls[0];
                        htb.SetData(data);
                        if ((d.info._param_type == 2) && ((HexTextBox)(d.panel.Controls[0])).IsEmpty())
                        {
                            d.label.Text = "";
                        }
                        else
                        {
                            d.label.Text = d.panel.Controls[0].Text;
                        }
                    }
                }
            }
        }
        //IDで探してHEXを取り出し
        public byte[] GetHexText(int id)
        {
            // Returns the bytes of the last type-2 row with this id, or null when none matches. As
            // a side effect it refreshes the value label from the editor.
            byte[] retdata = null;
            foreach (List<UiData> colDataList in settingDataList)
            {
                foreach (UiData d in colDataList)
                {
                    if ((d.info._id == id) && (d.info._param_type == 2))
                    {
                        HexTextBox htb = (HexTextBox)d.panel.Controls[0];
                        retdata = new byte[d.info._datasize];
                        retdata = htb.GetByteData();
                        if ((d.info._param_type == 2) && ((HexTextBox)(d.panel.Controls[0])).IsEmpty())
                        {
                            d.label.Text = "";
                        }
                        else
                        {
                            d.label.Text = d.panel.Controls[0].Text;
                        }
                    }
                }
            }
            return retdata;
        }

        //IDで探して取り出し
        public Int32 GetListSel(int id)
        {
            // Returns the selected index of the first list row with this id; -1 means either no
            // matching row or nothing selected.
            foreach (List<UiData> colDataList in settingDataList)
            {
                foreach (UiData d in colDataList)
                {
                    if ((d.info._id == id) && (d.info._param_type == 1))
                    {
                        return ((ComboBox)d.panel.Controls[0]).SelectedIndex;
                    }

                }
            }
            return -1;
        }

        ////IDで探して変更
        public void SetListSel(int id, int sel)
        {
            foreach (List<UiData> colDataList in settingDataList)
            {
                foreach (UiData d in colDataList)
                {
                    if ((d.info._id == id) && (d.info._param_type == 1))
                    {
                        ComboBox cb = (ComboBox)d.panel.Controls[0];
                        // An index at or past the item count is ignored, and the selection is
                        // kept.
                        if ((cb.Items.Count > sel))
                        {
                            cb.SelectedIndex = sel;
                            if ((d.info._param_type == 2) && ((HexTextBox)(d.panel.Controls[0])).IsEmpty())
                            {
                                d.label.Text = "";
                            }
                            else
                            {
                                d.label.Text = d.panel.Controls[0].Text;
                            }
                        }
                    }

                }
            }

        }

        ////ボックス内容を指定　機種切替後の位置合わせ用戻し
        public void SetListTextSel(int id, string text)
        {
            // Selects the item whose text equals text, then mirrors the shown text to the label.
            foreach (List<UiData> colDataList in settingDataList)
            {
                foreach (UiData d in colDataList)
                {
                    if ((d.info._id == id) && (d.info._param_type == 1))
                    {
                        ComboBox cb = (ComboBox)d.panel.Controls[0];
                        cb.SelectedItem = text;
                        if ((d.info._param_type == 2) && ((HexTextBox)(d.panel.Controls[0])).IsEmpty())
                        {
                            d.label.Text = "";
                        }
                        else
                        {
                            d.label.Text = d.panel.Controls[0].Text;
                        }
                    }
                }
            }

        }
        /*****************************
         * パネル生成
         * ラベルクリックで入れ替え
         * 
         * *****************************/
        private Panel MakePanel(Program.SettingInfo info)
        {
            // Builds one row's editor inside a borderless panel named "B"+id, the same name as the
            // value label it replaces. Each editor fills the panel and sends its Leave event to
            // Control_Leave, so leaving the editor commits it. A parameter type without a branch
            // gives an empty panel.
            Panel panel = new Panel();
            panel.Dock = DockStyle.None;
            panel.AutoSize = false;
            panel.BackColor = System.Drawing.SystemColors.Window;
            panel.BorderStyle = BorderStyle.None;
            panel.Margin = new Padding(1, 1, 0, 0);
            panel.Text = "";
            panel.Font = this.m_fn;
            panel.Name = "B" + info._id;
            if (info._param_type == 0)
            {
                NumTextBox tb = new NumTextBox();
                tb.Dock = DockStyle.Fill;
                tb.Font = this.m_fn;
                tb.Name = info._id.ToString();
                tb.Text = "";
                // The number box takes its range from the row's limits.
                tb.MaxValue = info._max;
                tb.MinValue = info._min;
                panel.Controls.Add(tb);
                m_itemCnt += info._datasize;
                tb.Leave += new System.EventHandler(Control_Leave);
            }
            else if (info._param_type == 1)
            {
                ComboBox cb = new ComboBox();
                cb.Dock = DockStyle.Fill;
                // DropDownList allows only the list's items. Each item's position matches the same
                // position in the list table's numbers.
                cb.DropDownStyle = ComboBoxStyle.DropDownList;
                cb.Font = this.m_fn;
                cb.Name = info._id.ToString();
                Program.ListTableInfo li = Program.FindListInfo(info._listid);
                for (int i = 0; i < li._list_num.Length; i++)
                {
                    cb.Items.Add(Program.FindSentenceString(li._list_setence[i]));
                }
                // Starts with nothing selected until data is loaded.
                cb.SelectedIndex = -1;
                cb.Leave += new System.EventHandler(Control_Leave);
                panel.Controls.Add(cb);
                m_itemCnt += info._datasize;
            }
            else if (info._param_type == 2)
            {
                HexTextBox htb = new HexTextBox();
                htb.Dock = DockStyle.Fill;
                htb.ByteCount = info._datasize;
                htb.HexMode = true;
                htb.HexDelete = false;
                htb.Name = info._id.ToString();
                htb.Font = this.m_fn;
                htb.Leave += new System.EventHandler(Control_Leave);
                panel.Controls.Add(htb);
                m_itemCnt += info._datasize;
            }
            else if (info._param_type == 3)
            {
                HexNumTextBox htb = new HexNumTextBox();
                htb.Dock = DockStyle.Fill;
                htb.Name = info._id.ToString();
                htb.MinValue = info._min;
                htb.MaxValue = info._max;
                htb.Leave += new System.EventHandler(Control_Leave);
                // Two hex digits per byte, e.g. 8 characters for a 4-byte row.
                htb.MaxLength = info._datasize * 2;

                htb.Font = this.m_fn;
                panel.Controls.Add(htb);
            }
            else if (info._param_type == 4)
            {
                DecNumTextBox tb = new DecNumTextBox();

                tb.Dock = DockStyle.Fill;
                tb.Leave += new System.EventHandler(Control_Leave);
                tb.Font = this.m_fn;
                tb.Name = info._id.ToString();
                tb.Text = "";
                tb.MaxValue = info._max;
                tb.MinValue = info._min;
                panel.Controls.Add(tb);
            }
            else if (info._param_type == 5)
            {
                HexTextBox htb = new HexTextBox();
                htb.Dock = DockStyle.Fill;
                htb.ByteCount = info._datasize;
                htb.HexMode = false;
                // Same box as type 2, but with HexMode off and IPMode on.
                htb.IPMode = true;
                htb.HexDelete = false;
                htb.Name = info._id.ToString();
                htb.Font = this.m_fn;
                htb.Leave += new System.EventHandler(Control_Leave);
                panel.Controls.Add(htb);
            }
            else if (info._param_type == 7)
            {
                // Type 7 is free text with no range or length set.
                System.Windows.Forms.TextBox tb = new System.Windows.Forms.TextBox();
                tb.Leave += new System.EventHandler(Control_Leave);
                tb.Dock = DockStyle.Fill;
                tb.Font = this.m_fn;
                tb.Name = info._id.ToString();
                tb.Text = "";
                panel.Controls.Add(tb);
            }
            return panel;
        }
        //
        // 受信フォームデータセット 
        //
        private void RecvDataControlSet(UiData d, Byte[] data)
        {
            // Shows received bytes in the row's editor and label. Numeric types rebuild the value
            // from little-endian bytes, so data must hold at least _datasize bytes.
            if (d.info._param_type == 0)
            {
                NumTextBox t = (NumTextBox)d.panel.Controls[0];
                ulong ret = 0;
                for (int i = 0; i < d.info._datasize; i++)
                {
                    // e.g. {0x34, 0x12} with size 2: 0x12 is taken first, then shifted left by 8
                    // and 0x34 added, giving 0x1234 = 4660.
                    ret = ret << 8;
                    ret = ret + data[d.info._datasize - i - 1];
                }
                t.Text = ret.ToString();
                d.label.Text = ret.ToString();
            }
            else if (d.info._param_type == 1)
            {
                ulong ret = 0;
                for (int i = 0; i < d.info._datasize; i++)
                {
                    ret = ret << 8;
                    ret = ret + data[d.info._datasize - i - 1];
                }
                ComboBox cb = (ComboBox)d.panel.Controls[0];
                Program.ListTableInfo lst = Program.FindListInfo(d.info._listid);
                // Selects the item whose list number equals the value. A value not in the list
                // keeps the old selection, and the label shows whatever is selected.
                if (cb.Items.Count > 0)
                {
                    for (int i = 0; i < lst._list_num.Length; i++)
                    {
                        if (lst._list_num[i] == ret)
                        {
                            cb.SelectedIndex = i;
                            break;
                        }
                    }
                }
                d.label.Text = cb.Text;
            }
            else if ((d.info._param_type == 2) || (d.info._param_type == 5))
            {
                // Byte rows copy the bytes straight into the box in order.
                HexTextBox htb = (HexTextBox)d.panel.Controls[0];
                for (int i = 0; i < d.info._datasize; i++)
                {
                    htb.SetData(i, data[i]);
                }
                d.label.Text = htb.Text;
            }
            else if (d.info._param_type == 3)
            {
                ulong ret = 0;
                for (int i = 0; i < d.info._datasize; i++)
                {
                    ret = ret << 8;
                    ret = ret + data[d.info._datasize - i - 1];
                }
                HexNumTextBox t = (HexNumTextBox)d.panel.Controls[0];
                t.ulongValue = ret;
                d.label.Text = t.Text;
            }
            else if (d.info._param_type == 4)
            {
                ulong ret = 0;
                for (int i = 0; i < d.info._datasize; i++)
                {
                    ret = ret << 8;
                    ret = ret + data[d.info._datasize - i - 1];
                }
                DecNumTextBox t = (DecNumTextBox)d.panel.Controls[0];
                t.ulongValue = ret;
                d.label.Text = t.Text;
            }
        }
        //
        // ツール設定での設定控えデータ書き込み関数
        //
        private void ToolSettingControlSet(UiData d)
        {
            // Fills the row's editor and label from the tool-setting store by id, then runs the
            // default check; red marking of off-default values happens only in scanner mode.
            if (d.info._param_type == 0)
            {
                long ret = Program.toolSettingData.GetIntData(d.info._id);

                ((System.Windows.Forms.TextBox)d.panel.Controls[0]).Text = ret.ToString();
                d.label.Text = ret.ToString();
            }
            else if (d.info._param_type == 1)
            {
                Int64 ret = Program.toolSettingData.GetIntData(d.info._id);

                ComboBox cb = (ComboBox)d.panel.Controls[0];
                Program.ListTableInfo lst = Program.FindListInfo(d.info._listid);
                if (cb.Items.Count > 0)
                {
                    for (int i = 0; i < lst._list_num.Length; i++)
                    {
                        // The stored number is compared as unsigned against the list numbers.
                        if (lst._list_num[i] == (ulong)ret)
                        {
                            cb.SelectedIndex = i;
                            break;
                        }
                    }
                }
                d.label.Text = cb.Text;
            }
            else if (d.info._param_type == 2)
            {
                HexTextBox htb = (HexTextBox)d.panel.Controls[0];
                byte[] ret = Program.toolSettingData.GetByteData(d.info._id);
                for (int i = 0; i < d.info._datasize; i++)
                {
                    htb.SetData(i, ret[i]);
                }
                d.label.Text = htb.Text;
            }
            else if (d.info._param_type == 3)
            {
                Int64 ret = Program.toolSettingData.GetIntData(d.info._id);
                HexNumTextBox t = (HexNumTextBox)d.panel.Controls[0];
                t.ulongValue = (ulong)ret;
                d.label.Text = t.Text;
            }
            else if (d.info._param_type == 4)
            {
                Int64 ret = Program.toolSettingData.GetIntData(d.info._id);
                DecNumTextBox t = (DecNumTextBox)d.panel.Controls[0];
                t.ulongValue = (ulong)ret;
                d.label.Text = t.Text;
            }
            else if (d.info._param_type == 5)
            {
                HexTextBox htb = (HexTextBox)d.panel.Controls[0];
                byte[] ret = Program.toolSettingData.GetByteData(d.info._id);
                for (int i = 0; i < d.info._datasize; i++)
                {
                    htb.SetData(i, ret[i]);
                }
                d.label.Text = htb.Text;
            }
            else if (d.info._param_type == 7)
            {
                System.Windows.Forms.TextBox t = (System.Windows.Forms.TextBox)d.panel.Controls[0];
                t.Text = Program.toolSettingData.GetStringData(d.info._id);
                d.label.Text = t.Text;
            }
            checkdefvalue(d);
        }

        /// <summary>
        /// Reloads every stored row from the tool settings, including rows in collapsed groups,
        /// then refreshes Program's buttons.
        /// </summary>
        public void UpdateToolSettingControlData()
        {
            foreach (List<UiData> colDataList in settingDataList)
            {
                foreach (UiData d in colDataList)
                {
                    ToolSettingControlSet(d);
                }
            }

            Program.UpdateButtons();
        }

        //
        //	設定画面データ無し設定用
        //
        public void UpdateSettingControlData()
        {
            // In tool-setting mode this returns at once, leaving the controls unchanged.
            if (m_isscannar == false) return;
            foreach (List<UiData> colDataList in settingDataList)
            {
                foreach (UiData d in colDataList)
                {
                    Byte[] data;
                    int length = d.info._datasize;
                    int addr = d.info._address;
                    data = new byte[length];
                    int j;
                    for (j = 0; j < data.Length; j++)
                    {
                        // Reading stops at the first address not yet received. The row is filled
                        // only when every byte of its range has arrived.
                        if (Program.settingData.isReceive(addr + j) == false) break;
                        data[j] = Program.settingData.GetTempData(addr + j);
                    }
                    // Rows with a data size of 0 are skipped.
                    if ((data.Length > 0) && (j == data.Length))
                    {
                        try
                        {
                            RecvDataControlSet(d, data);
                        }
                        catch
                        {
                            // A row that fails to load is logged by id, and the loop moves on to
                            // the next row.
                            Trace.WriteLine(string.Format("{0} id", d.info._id));

                        }
                        //ラベル部修飾機能に更新チェック修飾処理追加
                        bool mdflag = false;
                        // Same modified test as in clearLastControl: any modified byte highlights
                        // the row.
                        for (j = 0; j < data.Length; j++)
                        {
                            if (Program.settingData.IsModified(addr + j))
                            {
                                mdflag = true;
                                break;
                            }
                        }
                        if (mdflag)
                        {
                            if (d.label != null)
                            {
                                d.label.BackColor = System.Drawing.SystemColors.Highlight;
                                d.label.ForeColor = System.Drawing.SystemColors.HighlightText;
                            }
                        }
                        else
                        {
                            if (d.label != null)
                            {
                                if (checkdefvalue(d))
                                {
                                    d.label.BackColor = System.Drawing.SystemColors.Window;
                                    d.label.ForeColor = System.Drawing.SystemColors.WindowText;
                                }
                            }
                        }

                    }
                }
            }
            Program.UpdateButtons();


        }

        /// <summary>
        /// Puts the row's default into its editor and label and resets the label colours. Defaults
        /// use the same text formats as checkdefvalue; type 0 and 4 defaults must parse as decimal
        /// integers and type 3 as hex, or this throws.
        /// </summary>
        private void ToolSettingDefault(UiData d)
        {
            if (d.info._param_type == 0)
            {
                System.Windows.Forms.TextBox tb = (System.Windows.Forms.TextBox)d.panel.Controls[0];
                int val = int.Parse(d.info._defval);
                // Passing through int normalises the text, e.g. "007" shows as "7".
                tb.Text = val.ToString();
                d.label.Text = tb.Text;
            }
            else if (d.info._param_type == 1)
            {
                ComboBox cb = (ComboBox)d.panel.Controls[0];
                Program.ListTableInfo lst = Program.FindListInfo(d.info._listid);
                int val = -1;
                try
                {
                    val = int.Parse(d.info._defval);
                }
                catch
                {
                }
                // The default is a list number, so its item is looked up. An unparsable or
                // unlisted default gives -1, which clears the selection.
                cb.SelectedIndex = Array.IndexOf(lst._list_num, (ulong)val);
                d.label.Text = cb.Text;
            }
            else if (d.info._param_type == 2)
            {
                HexTextBox htb = (HexTextBox)d.panel.Controls[0];
                byte[] val = new byte[d.info._datasize];
                try
                {
                    // Same comma-separated hex format as checkdefvalue; a bad or surplus entry
                    // stops the fill, and the rest stays 0.
                    string[] s = d.info._defval.Split(',');
                    int cnt = 0;
                    foreach (string ss in s)
                    {
                        val[cnt++] = Convert.ToByte(ss, 16);
                    }
                }
                catch
                {
                }
                htb.SetData(val);
                d.label.Text = htb.Text;
            }
            else if (d.info._param_type == 3)
            {
                HexNumTextBox htb = (HexNumTextBox)d.panel.Controls[0];
                int val = int.Parse(d.info._defval, System.Globalization.NumberStyles.HexNumber);
                htb.ulongValue = (ulong)val;
                d.label.Text = htb.Text;
            }
            else if (d.info._param_type == 4)
            {
                System.Windows.Forms.TextBox tb = (System.Windows.Forms.TextBox)d.panel.Controls[0];
                int val = int.Parse(d.info._defval);
                tb.Text = val.ToString();
                d.label.Text = tb.Text;
            }
            else if (d.info._param_type == 5)
            {
                HexTextBox htb = (HexTextBox)d.panel.Controls[0];
                byte[] val = new byte[d.info._datasize];
                try
                {
                    // Dotted decimal written from byte 3 downward, as in checkdefvalue.
                    string[] s = d.info._defval.Split('.');
                    int cnt = 3;
                    foreach (string ss in s)
                    {
                        val[cnt--] = Convert.ToByte(ss, 10);
                    }
                }
                catch
                {
                }
                htb.SetData(val);
                d.label.Text = htb.Text;
            }
            else if (d.info._param_type == 7)
            {
                System.Windows.Forms.TextBox tb = (System.Windows.Forms.TextBox)d.panel.Controls[0];
                tb.Text = d.info._defval;
                d.label.Text = tb.Text;
            }
            if (d.label != null)
            {
                d.label.BackColor = System.Drawing.SystemColors.Window;
                d.label.ForeColor = System.Drawing.SystemColors.WindowText;
            }

        }

        /// <summary>
        /// Resets every stored row to its default, including hidden ones. Nothing reaches the
        /// tool-setting store until SaveToolSetting.
        /// </summary>
        public void SetToolSetttingDefault()
        {
            foreach (List<UiData> colDataList in settingDataList)
            {
                foreach (UiData d in colDataList)
                {
                    ToolSettingDefault(d);
                }
            }
        }

        /// <summary>
        /// Writes one row's editor content into the tool-setting store by id, the reverse of
        /// ToolSettingControlSet. Numeric editors must hold text int.Parse accepts (hex for type
        /// 3), or it throws.
        /// </summary>
        private void ControllDataToToolSetting(UiData d)
        {
            if (d.info._param_type == 0)
            {
                int temp = int.Parse(((System.Windows.Forms.TextBox)d.panel.Controls[0]).Text);
                Program.toolSettingData.SetIntData(d.info._id, temp);

            }
            else if (d.info._param_type == 1)
            {
                ComboBox cb = (ComboBox)d.panel.Controls[0];
                Program.ListTableInfo li = Program.FindListInfo(d.info._listid);
                int sel = cb.SelectedIndex;
                if ((sel >= 0) && sel < li._list_num.Length)
                {
                    // The store receives the list number of the selection, not its position; with
                    // nothing selected the stored value is left as it was.
                    int temp = (int)li._list_num[sel];
                    Program.toolSettingData.SetIntData(d.info._id, temp);
                }
            }
            else if (d.info._param_type == 2)
            {
                byte[] ret = ((HexTextBox)d.panel.Controls[0]).GetByteData();
                Program.toolSettingData.SetByteData(d.info._id, ret);
            }
            else if (d.info._param_type == 3)
            {
                int sel = int.Parse(((System.Windows.Forms.TextBox)d.panel.Controls[0]).Text, System.Globalization.NumberStyles.HexNumber);
                Program.toolSettingData.SetIntData(d.info._id, sel);
            }
            else if (d.info._param_type == 4)
            {
                int sel = int.Parse(((System.Windows.Forms.TextBox)d.panel.Controls[0]).Text);
                Program.toolSettingData.SetIntData(d.info._id, sel);
            }
            else if (d.info._param_type == 5)
            {
                byte[] ret = ((HexTextBox)d.panel.Controls[0]).GetByteData();
                Program.toolSettingData.SetByteData(d.info._id, ret);
            }
            else if (d.info._param_type == 7)
            {
                System.Windows.Forms.TextBox tb = (System.Windows.Forms.TextBox)d.panel.Controls[0];
                Program.toolSettingData.SetStringData(d.info._id, tb.Text);
            }
        }

        /// <summary>
        /// Saves every stored row, including rows in collapsed groups.
        /// </summary>
        public void SaveToolSetting()
        {
            foreach (List<UiData> colDataList in settingDataList)
            {
                foreach (UiData d in colDataList)
                {
                    ControllDataToToolSetting(d);
                }
            }
        }

        #region  Ｗｉｎｄｏｗｓ フォーム デザイナで生成されたコード 
        /// <summary>
        /// Designer container; nothing is added to it here, so it stays null.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Panel panel3;
        #endregion

        /// <summary>
        /// Disposes the designer container when called from Dispose(), then lets UserControl
        /// dispose the rest.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// panel2 is the fixed header; panel3 fills the control and scrolls panel1, the surface for
        /// all row controls. panel2 is added before panel3, so it sits in front and covers panel3's
        /// top, which is why UpdateItemPos starts rows below the header height.
        /// </summary>
        private void InitializeComponent()
        {
            panel2 = new System.Windows.Forms.Panel();
            panel1 = new System.Windows.Forms.Panel();
            panel3 = new System.Windows.Forms.Panel();
            panel3.SuspendLayout();
            SuspendLayout();
            panel2.Location = new System.Drawing.Point(0, 0);
            panel2.Margin = new System.Windows.Forms.Padding(0);
            panel2.Name = "panel2";
            panel2.Size = new System.Drawing.Size(454, 23);
            panel2.TabIndex = 1;
            panel1.Location = new System.Drawing.Point(0, 0);
            panel1.Name = "panel1";
            panel1.Size = new System.Drawing.Size(454, 135);
            panel1.TabIndex = 0;
            panel3.AutoScroll = true;
            panel3.Controls.Add(panel1);
            panel3.Dock = System.Windows.Forms.DockStyle.Fill;
            panel3.Location = new System.Drawing.Point(0, 0);
            panel3.Name = "panel3";
            panel3.Size = new System.Drawing.Size(454, 349);
            panel3.TabIndex = 2;
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            Controls.Add(panel2);
            Controls.Add(panel3);
            Margin = new System.Windows.Forms.Padding(0);
            Name = "UcSettingGrid";
            Size = new System.Drawing.Size(454, 349);
            panel3.ResumeLayout(false);
            ResumeLayout(false);
        }
    }




}
