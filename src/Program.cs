/*
 * Loads the CSV tables at startup into static lookups and turns the Scanner's raw replies into
 * framed text, read results, images and stored files, then posts every window update to the UI
 * thread. Incoming bytes are split into frames by the configured prefix and suffix (TakeFrames,
 * FrameBodies), and the read corners are separated from the text (ParseResult) before the text
 * reaches FormMain. Image and stored-file transfers share imageBuf, imageActive and fileName under
 * imageLock. An info reply or StartImageTimer opens a transfer, chunks or raw bytes extend it, and
 * either completion or the 10-second watchdog closes it exactly once. Init must run before any
 * other member, because it fills the tables and sets toolSettingData, scanner and mainForm.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace WB2FSupportTool
{
    /// <summary>
    /// The start of the tool, its data tables and the glue between the Scanner and the windows.
    /// The Scanner calls in here from its worker, socket and timer threads, so every handler that
    /// touches a control hands over to the UI thread (FormMain.Post).
    /// </summary>
    static class Program
    {
        /// <summary>
        /// One row of SettingInfo.csv, with columns 0 to 14 in field order; _address is read as
        /// hexadecimal. A lookup miss gives the default value, so _id 0 is how callers recognise
        /// "none".
        /// </summary>
        public struct SettingInfo
        {
            public int _id;
            public int _address;
            public int _datasize;
            public int _param_type;
            public int _hierarchy;
            public int _status;
            public int _attribute;
            public int _visible;
            public int _listid;
            public long _min;
            public long _max;
            public string _defval;
            public int _sentenceID;
            public int _textmessage;
            public string _name;
        }

        /// <summary>
        /// One row of WindowObject.csv. The default value (status 0, enable false, fontsize 0) is
        /// what an unknown id yields, which initControls turns into a hidden, disabled control with
        /// a 9-point font.
        /// </summary>
        public struct WindowObjectInfo
        {
            public int id;
            public int status;
            public bool enable;
            public int sentence;
            public float fontsize;
        }

        /// <summary>
        /// Two parallel arrays of equal length, in the row order of List.csv for one list id:
        /// _list_num[i] pairs with the sentence id in _list_setence[i].
        /// </summary>
        public struct ListTableInfo
        {
            public ulong[] _list_num;
            public int[] _list_setence;
        }

        /// <summary>
        /// A Command.csv row. Loading always sets enable to true, so enable false marks a lookup
        /// miss.
        /// </summary>
        public struct CommandInfo
        {
            public bool enable;
            public int id;
            public string command0;
            public int timeout;
            public int retry;
        }

        /// <summary>
        /// A MenuSymbol.csv row; enable is true for every loaded row and false only in the default
        /// value returned when nothing follows.
        /// </summary>
        public struct MenuSymbolInfo
        {
            public bool enable;
            public int _id;
            public int _address;
            public int _datasize;
        }

        /// <summary>
        /// Created in Init. The parsing code reads the frame prefix (10006) and suffix (10007), the
        /// divided-transfer span (11001) and the port type (10001) from it, so none of those
        /// helpers may run before Init.
        /// </summary>
        public static ToolSettingData toolSettingData;
        public static SettingData settingData;
        public static Scanner scanner;
        private static FormMain mainForm;

        public static string strFWVER = "";
        /// <summary>
        /// Table number prefixed to Read results as "[nn]"; a negative value leaves the result text
        /// unprefixed.
        /// </summary>
        public static int ReadParamNum = -1;
        /// <summary>
        /// When set, the next send-complete event clears it and starts a full settings read, so one
        /// write is followed by exactly one re-read.
        /// </summary>
        public static bool bReread = false;
        public static bool m_CenterMessageBoxVisible = true;
        public static string mTileAddStr = "";
        /// <summary>
        /// Both folders sit under the executable's folder and are created in Init; images and
        /// fetched files are written to monitordir.
        /// </summary>
        public static string device_settingdir;
        public static string monitordir;

        /// <summary>
        /// Sorted by id so that GetNextSettingInfo can binary-search the keys and walk the settings
        /// in ascending id order.
        /// </summary>
        private static SortedList<int, SettingInfo> settingTable = new SortedList<int, SettingInfo>();
        private static Dictionary<int, string> sentenceTable = new Dictionary<int, string>();
        private static Dictionary<int, WindowObjectInfo> windowObjectTable = new Dictionary<int, WindowObjectInfo>();
        private static Dictionary<int, ListTableInfo> listTable = new Dictionary<int, ListTableInfo>();
        private static SortedList<int, CommandInfo> commandTable = new SortedList<int, CommandInfo>();
        private static SortedList<int, MenuSymbolInfo> menuSymbolTable = new SortedList<int, MenuSymbolInfo>();
        /// <summary>
        /// One Font per point size, shared by every control of that size and kept for the life of
        /// the process.
        /// </summary>
        private static Dictionary<float, Font> fontCache = new Dictionary<float, Font>();

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Init must finish before Application.Run, because it creates the form that Run shows.
            Init();
            Application.Run(mainForm);
        }

        /// <summary>
        /// Loads the tables, creates the setting stores, the Scanner and the main window.
        /// </summary>
        public static void Init()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // The tables are loaded first: the form and the setting stores created below may look
            // up sentences and window objects while they are being built. A missing file or a
            // malformed field throws here and stops start-up.
            LoadTables(Path.Combine(dir, "Data"));
            device_settingdir = Path.Combine(dir, "DeviceSetting");
            monitordir = Path.Combine(dir, "Monitor");
            // CreateDirectory does nothing when the folder already exists, so this is repeatable.
            Directory.CreateDirectory(device_settingdir);
            Directory.CreateDirectory(monitordir);

            toolSettingData = new ToolSettingData();
            settingData = new SettingData();
            scanner = new Scanner();
            // The handlers are attached before the form exists; both only post to mainForm, which
            // is set on the next line before any traffic can begin.
            scanner.ReceiveCompEvent += new Scanner.ReceiveCompEventHandler(scanner_ReceiveCompEvent);
            scanner.SendCompEvent += new Scanner.SendCompEventHandler(scanner_SendCompEvent);
            mainForm = new FormMain();
        }

        public static FormMain GetMainForm()
        {
            return mainForm;
        }

        #region Tables

        /// <summary>
        /// Splits a CSV line; a quoted field may hold commas.
        /// </summary>
        private static string[] SplitCsv(string line)
        {
            // Walks the line one character at a time. For example, a,"b,c",d gives a / b,c / d,
            // because the comma inside quotes is kept and the quotes themselves are dropped.
            List<string> ret = new List<string>();
            StringBuilder sb = new StringBuilder();
            bool quote = false;
            for (int i = 0; i < line.Length; i++)
            {
                char ch = line[i];
                if (ch == '"')
                {
                    // Inside quotes, a doubled quote is one literal quote character; the extra
                    // index step skips its second half.
                    if (quote && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        sb.Append('"');
                        i++;
                    }
                    else
                    {
                        quote = !quote;
                    }
                }
                else if (ch == ',' && !quote)
                {
                    // An unquoted comma ends the field; clearing the builder starts the next one.
                    ret.Add(sb.ToString());
                    sb.Length = 0;
                }
                else
                {
                    sb.Append(ch);
                }
            }
            // The last field has no trailing comma, so it is added after the loop; a line ending
            // in a comma therefore gets an empty last field.
            ret.Add(sb.ToString());
            return ret.ToArray();
        }

        private static List<string[]> ReadCsv(string path)
        {
            List<string[]> rows = new List<string[]>();
            string[] lines = File.ReadAllLines(path, Encoding.UTF8);
            // Starts at 1: the first line of every table file is a header and is never parsed.
            for (int i = 1; i < lines.Length; i++)
            {
                // Empty lines are skipped, so a blank line at the end of a file yields no row.
                if (lines[i].Length > 0)
                {
                    rows.Add(SplitCsv(lines[i]));
                }
            }
            return rows;
        }

        public static void LoadTables(string dir)
        {
            // Each table is cleared just before its own file is read, so calling LoadTables again
            // replaces the contents rather than adding to them.
            settingTable.Clear();
            foreach (string[] r in ReadCsv(Path.Combine(dir, "SettingInfo.csv")))
            {
                SettingInfo si = new SettingInfo();
                si._id = int.Parse(r[0]);
                // The address column is hexadecimal text, for example "1A" gives 26; every other
                // integer column is decimal.
                si._address = Convert.ToInt32(r[1], 16);
                si._datasize = int.Parse(r[2]);
                si._param_type = int.Parse(r[3]);
                si._hierarchy = int.Parse(r[4]);
                si._status = int.Parse(r[5]);
                si._attribute = int.Parse(r[6]);
                si._visible = int.Parse(r[7]);
                si._listid = int.Parse(r[8]);
                si._min = long.Parse(r[9]);
                si._max = long.Parse(r[10]);
                si._defval = r[11];
                si._sentenceID = int.Parse(r[12]);
                si._textmessage = int.Parse(r[13]);
                si._name = r[14];
                // Indexing by id means a later row with the same id replaces an earlier one.
                settingTable[si._id] = si;
            }
            sentenceTable.Clear();
            foreach (string[] r in ReadCsv(Path.Combine(dir, "Sentence.csv")))
            {
                sentenceTable[int.Parse(r[0])] = r[1];
            }
            windowObjectTable.Clear();
            foreach (string[] r in ReadCsv(Path.Combine(dir, "WindowObject.csv")))
            {
                WindowObjectInfo wo = new WindowObjectInfo();
                wo.id = int.Parse(r[0]);
                wo.status = int.Parse(r[1]);
                // Only the exact text "1" enables a control; any other value disables it.
                wo.enable = r[2] == "1";
                wo.sentence = int.Parse(r[3]);
                // The invariant culture makes "10.5" parse the same on every system locale.
                wo.fontsize = float.Parse(r[4], System.Globalization.CultureInfo.InvariantCulture);
                windowObjectTable[wo.id] = wo;
            }
            // List.csv has one row per list entry; rows are first grouped by list id (column 0),
            // keeping their file order, and then turned into arrays sized to each group.
            Dictionary<int, List<string[]>> lists = new Dictionary<int, List<string[]>>();
            foreach (string[] r in ReadCsv(Path.Combine(dir, "List.csv")))
            {
                int lid = int.Parse(r[0]);
                if (!lists.ContainsKey(lid))
                {
                    lists[lid] = new List<string[]>();
                }
                lists[lid].Add(r);
            }
            listTable.Clear();
            foreach (KeyValuePair<int, List<string[]>> kv in lists)
            {
                ListTableInfo li = new ListTableInfo();
                li._list_num = new ulong[kv.Value.Count];
                li._list_setence = new int[kv.Value.Count];
                for (int i = 0; i < kv.Value.Count; i++)
                {
                    // Column 1 is the list value and column 2 the sentence id shown for it.
                    li._list_num[i] = ulong.Parse(kv.Value[i][1]);
                    li._list_setence[i] = int.Parse(kv.Value[i][2]);
                }
                listTable[kv.Key] = li;
            }
            commandTable.Clear();
            foreach (string[] r in ReadCsv(Path.Combine(dir, "Command.csv")))
            {
                CommandInfo ci = new CommandInfo();
                // Every loaded command is enabled, which separates it from the default value
                // returned on a lookup miss.
                ci.enable = true;
                ci.id = int.Parse(r[0]);
                ci.command0 = r[1];
                ci.timeout = int.Parse(r[2]);
                ci.retry = int.Parse(r[3]);
                commandTable[ci.id] = ci;
            }
            menuSymbolTable.Clear();
            foreach (string[] r in ReadCsv(Path.Combine(dir, "MenuSymbol.csv")))
            {
                MenuSymbolInfo mi = new MenuSymbolInfo();
                mi.enable = true;
                mi._id = int.Parse(r[0]);
                mi._address = Convert.ToInt32(r[1], 16);
                mi._datasize = int.Parse(r[2]);
                menuSymbolTable[mi._id] = mi;
            }
        }

        /// <summary>
        /// An unknown id gives the empty string rather than null, so the result can be assigned
        /// straight to a control's Text.
        /// </summary>
        public static string FindSentenceString(int id)
        {
            string s;
            if (sentenceTable.TryGetValue(id, out s))
            {
                return s;
            }
            return "";
        }

        public static string FindSentenceString(UiID id)
        {
            return FindSentenceString((int)id);
        }

        /// <summary>
        /// An unknown id gives status 0, which hides the control.
        /// </summary>
        public static WindowObjectInfo FindWindowObjectInfo(int id)
        {
            WindowObjectInfo wo;
            // On a miss TryGetValue leaves the default value, so the caller gets status 0 and the
            // default font size.
            windowObjectTable.TryGetValue(id, out wo);
            return wo;
        }

        public static WindowObjectInfo FindWindowObjectInfo(UiID id)
        {
            return FindWindowObjectInfo((int)id);
        }

        public static CommandInfo FindCommandInfo(int id)
        {
            CommandInfo ci;
            // A missing id returns the default CommandInfo, with enable false and command0 null.
            commandTable.TryGetValue(id, out ci);
            return ci;
        }

        public static IList<CommandInfo> GetCommandList()
        {
            // Values of a SortedList come in ascending id order.
            return commandTable.Values;
        }

        public static ListTableInfo FindListInfo(int listid)
        {
            ListTableInfo li;
            // A missing list yields two empty arrays instead of null arrays, so callers can loop
            // over it without a check.
            if (!listTable.TryGetValue(listid, out li))
            {
                li._list_num = new ulong[0];
                li._list_setence = new int[0];
            }
            return li;
        }

        public static SettingInfo FindSettingInfo(int id)
        {
            SettingInfo si;
            // A missing id gives the default SettingInfo, whose _id is 0.
            settingTable.TryGetValue(id, out si);
            return si;
        }

        public static SettingInfo FindToolSettingInfo(int id)
        {
            return FindSettingInfo(id);
        }

        /// <summary>
        /// The entry with the smallest id above prev; none gives an entry with _id 0.
        /// </summary>
        public static SettingInfo GetNextSettingInfo(int prev)
        {
            // Binary search for the first key greater than prev. With keys 5, 10, 20 and prev 10,
            // the search ends at lo 2 and returns id 20; with prev 20 it ends at lo 3, which is
            // past the end, so the default entry is returned.
            IList<int> keys = settingTable.Keys;
            int lo = 0;
            int hi = keys.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (keys[mid] <= prev)
                {
                    lo = mid + 1;
                }
                else
                {
                    hi = mid;
                }
            }
            if (lo < keys.Count)
            {
                return settingTable.Values[lo];
            }
            return new SettingInfo();
        }

        public static SettingInfo GetNextToolSettingInfo(int prev)
        {
            return GetNextSettingInfo(prev);
        }

        public static MenuSymbolInfo GetNextMenuSymbolInfo(int prev)
        {
            // A linear walk over the sorted values; the first id above prev is the smallest one,
            // which gives the same result as the binary search on settings.
            foreach (MenuSymbolInfo mi in menuSymbolTable.Values)
            {
                if (mi._id > prev)
                {
                    return mi;
                }
            }
            return new MenuSymbolInfo();
        }

        /// <summary>
        /// A new array on every call (callers overwrite it): true on each byte of each device
        /// setting with status != 0.
        /// </summary>
        public static bool[] GetSettingInfoMask()
        {
            // One flag per address from 0 to 0xFFFF; an address plus data size that reaches past
            // 0xFFFF throws IndexOutOfRangeException.
            bool[] mask = new bool[0x10000];
            foreach (SettingInfo si in settingTable.Values)
            {
                // Only ids from 20000 up with a non-zero status count; ids below 20000 and
                // settings with status 0 are never marked.
                if (si._id >= 20000 && si._status != 0)
                {
                    for (int i = 0; i < si._datasize; i++)
                    {
                        // A setting covers _datasize consecutive addresses, so a 4-byte setting at
                        // 0x100 marks 0x100 to 0x103.
                        mask[si._address + i] = true;
                    }
                }
            }
            return mask;
        }

        #endregion

        #region UI

        public static void initControls(UiInfo[] tbl)
        {
            foreach (UiInfo ui in tbl)
            {
                // Each control takes its caption, font, visibility and enabled state from its
                // window-object row; an id missing from the table leaves the control hidden and
                // disabled with empty text.
                WindowObjectInfo wo = FindWindowObjectInfo(ui.id);
                ui.control.Text = FindSentenceString(wo.sentence);
                ui.control.Font = GetAppFont(wo);
                ui.control.Visible = wo.status != 0;
                ui.control.Enabled = wo.enable;
            }
        }

        /// <summary>
        /// Name = the id as text: UcImage.menu_Click matches items by it.
        /// </summary>
        public static void initMenu(MenuInfo[] tbl)
        {
            foreach (MenuInfo mi in tbl)
            {
                mi.item.Text = FindSentenceString(mi.id);
                // Unlike initControls, a menu item takes its sentence straight from its own id.
                mi.item.Name = mi.id.ToString();
            }
        }

        public static Font GetAppFont(WindowObjectInfo wo)
        {
            // A size of 0 or less, including that of a missing row, falls back to 9 points.
            float size = wo.fontsize > 0 ? wo.fontsize : 9;
            Font f;
            if (!fontCache.TryGetValue(size, out f))
            {
                // The font is created only on the first request for this size; later requests for
                // the same size return the same instance.
                f = new Font(SystemFonts.DefaultFont.FontFamily, size);
                fontCache[size] = f;
            }
            return f;
        }

        public static void UpdateButtons()
        {
            if (mainForm != null)
            {
                mainForm.UpdateButtons();
            }
        }

        private static void ShowMessage(int sentence)
        {
            ShowMessage(FindSentenceString(sentence));
        }

        private static void ShowMessage(string text)
        {
            // The Scanner calls this from non-UI threads, so the box is shown through Post.
            mainForm.Post(delegate { CenterMessageBox.Show(mainForm, text); });
        }

        #endregion

        #region Parsing

        public static int checkhex(byte b)
        {
            // Returns the value of an ASCII hex digit in either case, for example 'c' gives 12,
            // and -1 for any other byte.
            if (b >= '0' && b <= '9') return b - '0';
            if (b >= 'A' && b <= 'F') return b - 'A' + 10;
            if (b >= 'a' && b <= 'f') return b - 'a' + 10;
            return -1;
        }

        /// <summary>
        /// Index after the configured prefix (10006, up to its first 0) at pos, or -1.
        /// </summary>
        public static int checkPrefix(byte[] buf, int pos)
        {
            // The prefix occupies at most four bytes and ends at the first zero byte. An empty
            // prefix matches at once and returns pos unchanged, while a buffer that ends before
            // the prefix is complete counts as a mismatch.
            byte[] pre = toolSettingData.GetByteData(10006);
            int i = 0;
            for (; i < 4 && pre[i] != 0; i++)
            {
                if (pos + i >= buf.Length || buf[pos + i] != pre[i])
                {
                    return -1;
                }
            }
            return pos + i;
        }

        private static int hexvalue(string s)
        {
            // Accepts 1 to 8 hex digits, for example "1A" gives 26. Null, empty or longer text
            // gives -1.
            if (s == null || s.Length == 0 || s.Length > 8)
            {
                return -1;
            }
            int v = 0;
            foreach (char c in s)
            {
                int h = checkhex((byte)c);
                // The cast to byte keeps only the low 8 bits of a char, so a non-ASCII char could
                // look like a hex digit; checking c above 0x7F rejects it.
                if (c > 0x7F || h < 0)
                {
                    return -1;
                }
                // The digits are accumulated from most to least significant: "1A" goes 0 to 1 to
                // 1*16+10 = 26.
                v = v * 16 + h;
            }
            return v;
        }

        public static int hexaddr(string s)
        {
            return hexvalue(s);
        }

        public static int hexbyte(string s)
        {
            return hexvalue(s);
        }

        public static byte[] VerParse(byte[] buf)
        {
            if (buf == null || buf.Length == 0)
            {
                return null;
            }
            // A reply holding "NG-" anywhere counts as a refusal, so the version is discarded.
            if (Encoding.ASCII.GetString(buf).Contains("NG-"))
            {
                return null;
            }
            return buf;
        }

        /// <summary>
        /// Appends data to pending and takes out every frame it completes (ended by the configured
        /// suffix), without the configured prefix. With no suffix each chunk is one frame; flush
        /// also takes an unended tail.
        /// </summary>
        public static List<string> TakeFrames(ref string pending, byte[] data, bool flush = false)
        {
            byte[] pre = toolSettingData.GetByteData(10006);
            byte[] suf = toolSettingData.GetByteData(10007);
            string p = "";
            string s = "";
            // Prefix and suffix are read as up to four bytes each, stopping at the first zero, and
            // each byte becomes one char so that they can be compared with the Latin-1 text below.
            for (int i = 0; i < 4 && pre[i] != 0; i++)
            {
                p += (char)pre[i];
            }
            for (int i = 0; i < 4 && suf[i] != 0; i++)
            {
                s += (char)suf[i];
            }
            // ISO-8859-1 maps each byte to exactly one char, so frames keep their byte values and
            // byte offsets. Pending carries an unended tail over to the next call.
            pending += Encoding.GetEncoding("ISO-8859-1").GetString(data);
            List<string> ret = new List<string>();
            while (pending.Length > 0)
            {
                // With no suffix the whole pending text is one frame, so each chunk becomes a
                // single frame. With a suffix, for example "\r", pending "AB\rC" yields "AB" and
                // keeps "C"; a later chunk "D\r" then yields "CD".
                int k = s.Length > 0 ? pending.IndexOf(s) : pending.Length;
                if (k < 0)
                {
                    // Without flush, an incomplete tail stays in pending for the next chunk; with
                    // flush it is taken as the last frame.
                    if (!flush)
                    {
                        break;
                    }
                    k = pending.Length;
                }
                string body = pending.Substring(0, k);
                // Math.Min covers a flushed tail, where k plus the suffix length runs past the
                // end, so pending becomes empty.
                pending = pending.Substring(Math.Min(pending.Length, k + s.Length));
                // The prefix is removed only when the body actually starts with it, so a frame
                // without it passes through unchanged. A suffix at the very start gives an empty
                // frame.
                ret.Add(p.Length > 0 && body.StartsWith(p) ? body.Substring(p.Length) : body);
            }
            return ret;
        }

        /// <summary>
        /// The bodies of the frames in one buffer; a tail without suffix is the last body.
        /// </summary>
        public static List<string> FrameBodies(byte[] buf)
        {
            // Pending starts empty on every call, so nothing carries over between buffers and a
            // tail without a suffix is returned as the last body.
            string pending = "";
            return TakeFrames(ref pending, buf, true);
        }

        /// <summary>
        /// Splits a read result "text@x0,y0,x1,y1,x2,y2,x3,y3": the corners go to sym, which is
        /// null when the body has none.
        /// </summary>
        public static string ParseResult(string body, out FormMain.SYM_INFO? sym)
        {
            sym = null;
            // The last '@' is used, so the text itself may contain '@'. For example,
            // "AB@C@1,2,3,4,5,6,7,8" gives "AB@C" with X = 1,3,5,7 and Y = 2,4,6,8.
            int at = body.LastIndexOf('@');
            if (at < 0)
            {
                return body;
            }
            // Any count other than eight fields means the '@' belongs to the text, so the whole
            // body is returned and sym stays null.
            string[] v = body.Substring(at + 1).Split(',');
            if (v.Length != 8)
            {
                return body;
            }
            FormMain.SYM_INFO inf = new FormMain.SYM_INFO();
            inf.X = new int[4];
            inf.Y = new int[4];
            for (int i = 0; i < 4; i++)
            {
                // A non-numeric field also returns the full body, with sym still null even if some
                // corners were already parsed.
                if (!int.TryParse(v[i * 2], out inf.X[i]) || !int.TryParse(v[i * 2 + 1], out inf.Y[i]))
                {
                    return body;
                }
            }
            sym = inf;
            // sym is set only after all eight numbers have parsed.
            return body.Substring(0, at);
        }

        #endregion

        #region Link

        public static bool IsOpen()
        {
            return scanner.IsOpen();
        }

        public static bool IsScannarBusy()
        {
            return scanner.IsBusy();
        }

        public static bool IsSupMode()
        {
            // A negative mode from the Scanner means SUP mode is off.
            return scanner.GetSupMode() >= 0;
        }

        public static int GetPortType()
        {
            return toolSettingData.GetIntData(10001);
        }

        public static int PortType()
        {
            return GetPortType();
        }

        /// <summary>
        /// True when every masked address has been received.
        /// </summary>
        public static bool IsReceived()
        {
            // The mask is rebuilt and all 65536 addresses are checked on every call; a table with
            // no device settings therefore counts as received at once.
            bool[] mask = GetSettingInfoMask();
            for (int i = 0; i < mask.Length; i++)
            {
                if (mask[i] && !settingData.isReceive(i))
                {
                    return false;
                }
            }
            return true;
        }

        public static bool SendCommand(int id, bool queue)
        {
            return SendCommand(id, null, queue);
        }

        /// <summary>
        /// False when the link is closed, or when queue is false and the scanner is busy.
        /// IGDIVA (38) takes FormMain.DivaSpn as its argument.
        /// </summary>
        public static bool SendCommand(int id, byte[] data, bool queue)
        {
            if (!IsOpen())
            {
                return false;
            }
            // With queue set, a command is handed to the Scanner even while it is busy; without
            // it, a busy Scanner refuses the command and nothing is sent.
            if (!queue && scanner.IsBusy())
            {
                return false;
            }
            // The span is sent as ASCII text after a space, for example " 768"; SendDivaStart sets
            // DivaSpn before sending this command.
            if (id == (int)Const.CMD.IGDIVA && data == null)
            {
                data = Encoding.ASCII.GetBytes(" " + mainForm.DivaSpn);
            }
            // Returning true means only that the command was handed to the Scanner, not that it
            // was answered.
            scanner.SendCommand(id, data);
            return true;
        }

        public static void StartScommand(bool all)
        {
            scanner.ScommandFirstSend(all);
        }

        public static void ReceiveData(byte[] data)
        {
            scanner.ReceiveData(data);
        }

        public static void SendErrorReceived()
        {
            // Only the title is refreshed; the error is reported there rather than in a message
            // box.
            mainForm.Post(mainForm.UpdateTitle);
        }

        public static void WritePortErrorAsync()
        {
            ShowMessage(700000016);
        }

        public static void SetMonitorData(byte[] data, DateTime time, bool tx)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(time.ToString("HH:mm:ss.fff"));
            sb.Append(tx ? " TX " : " RX ");
            // At most 200 bytes are shown, and the full length is added at the end when the data
            // was cut.
            int n = Math.Min(data.Length, 200);
            for (int i = 0; i < n; i++)
            {
                byte b = data[i];
                // Printable ASCII is written as it is and every other byte in hex, so a 0x0D byte
                // appears as "<0D>".
                if (b >= 0x20 && b <= 0x7E)
                {
                    sb.Append((char)b);
                }
                else
                {
                    sb.AppendFormat("<{0:X2}>", b);
                }
            }
            if (n < data.Length)
            {
                sb.AppendFormat(" ... ({0} bytes)", data.Length);
            }
            // The text is built on the calling thread and only the finished line is posted.
            string line = sb.ToString();
            mainForm.Post(delegate { mainForm.AddMonitorLine(line); });
        }

        public static void UpdatePrefixSuffixDataHandler()
        {
            mainForm.Post(mainForm.UpdateToolSetting);
        }

        private static void scanner_ReceiveCompEvent(EventArgs e)
        {
            mainForm.Post(delegate
            {
                // Progress ends before the settings view reloads from settingData, and the buttons
                // are refreshed last so that they see the new state.
                mainForm.EndProgress();
                mainForm.ucSetting.UpdateSetting();
                mainForm.SettingsReceived();
                UpdateButtons();
            });
        }

        private static void scanner_SendCompEvent(EventArgs e)
        {
            mainForm.Post(delegate
            {
                // A brightness send completes in the image view only; it returns early and skips
                // the progress, settings and button updates below.
                if (mainForm.BrightnessSent)
                {
                    mainForm.ucImage.SendComplete();
                    return;
                }
                mainForm.EndProgress();
                mainForm.ucSetting.SendComplete();
                // The flag is cleared before the read starts, so the re-read runs once per write.
                if (bReread)
                {
                    bReread = false;
                    mainForm.ReadAllSettings();
                }
                UpdateButtons();
            });
        }

        public static void SaveOK()
        {
            mainForm.Post(mainForm.ucSetting.SaveOK);
        }

        public static void LoadOK()
        {
            mainForm.Post(mainForm.ReadAllSettings);
        }

        public static void MaxSppedOK()
        {
            ShowMessage(700000010);
        }

        /// <summary>
        /// An NG reply with no retry left: a setting write or read is cancelled, then the message.
        /// </summary>
        public static void RecvNGHandler(string id, int code)
        {
            mainForm.Post(delegate
            {
                // The NG id arrives as text and is compared with the numeric command ids; only a
                // settings write or read cancels its view and progress, while every NG shows the
                // message.
                if (id == ((int)Const.CMD.SCMD).ToString())
                {
                    mainForm.ucSetting.SendCancel();
                    mainForm.EndProgress();
                }
                else if (id == ((int)Const.CMD.GCMD).ToString())
                {
                    mainForm.ucSetting.RecvCancel();
                    mainForm.EndProgress();
                }
                // The message shows the command text and the reply code through sentence 700000008
                // as a format string.
                CommandInfo ci = FindCommandInfo(int.Parse(id));
                CenterMessageBox.Show(mainForm, string.Format(FindSentenceString(700000008), ci.command0, code));
                UpdateButtons();
            });
        }

        public static void ResetStart()
        {
            mainForm.Post(delegate { mainForm.SetStatus(FindSentenceString(700000023)); });
        }

        public static void ResetEnd(bool ok)
        {
            mainForm.Post(delegate
            {
                // A null status clears the status text shown by ResetStart.
                mainForm.SetStatus(null);
                UpdateButtons();
                CenterMessageBox.Show(mainForm, FindSentenceString(ok ? 700000004 : 700000005));
            });
        }

        public static void InitStart()
        {
            mainForm.Post(delegate { mainForm.SetStatus(FindSentenceString(700000024)); });
        }

        public static void InitEnd(bool ok)
        {
            mainForm.Post(delegate
            {
                mainForm.SetStatus(null);
                if (ok)
                {
                    // A successful init is followed by a full settings read before the result
                    // message.
                    mainForm.ReadAllSettings();
                }
                CenterMessageBox.Show(mainForm, FindSentenceString(ok ? 700000006 : 700000007));
            });
        }

        public static void CollectFWVer(string ver)
        {
            // Stored on the caller's thread; only the status clear goes to the UI thread.
            strFWVER = ver;
            mainForm.Post(delegate { mainForm.SetStatus(null); });
        }

        #endregion

        #region Results

        private static string tunePending = "";
        private static string supPending = "";

        public static void ResultClear()
        {
            mainForm.Post(delegate { mainForm.ClearResult((int)Const.RESULTTAB.READ); });
        }

        /// <summary>
        /// Reply text to the Read tab with the table in ReadParamNum; corners after '@' become the
        /// symbol outline on the image.
        /// </summary>
        public static void ResultDataHandler(byte[] data, int cmdid)
        {
            // ReadParamNum is read once here, so every line from this buffer carries the same
            // table number even if it changes meanwhile.
            int table = ReadParamNum;
            foreach (string body in FrameBodies(data))
            {
                FormMain.SYM_INFO? sym;
                string text = ParseResult(body, out sym);
                // Two digits, so table 3 gives "[03] text".
                string line = table >= 0 ? string.Format("[{0:00}] {1}", table, text) : text;
                mainForm.Post(delegate
                {
                    mainForm.AddResult((int)Const.RESULTTAB.READ, line);
                    // The list is cleared for every body, so after a buffer with several frames
                    // only the outline of the last one stays drawn; a body without corners leaves
                    // no outline.
                    mainForm.symlist.Clear();
                    mainForm.syminfovalid = sym.HasValue;
                    if (sym.HasValue)
                    {
                        mainForm.symlist.Add(sym.Value);
                    }
                    mainForm.ucImage.ReDrawImage();
                });
            }
        }

        public static void ResultDataTimeout()
        {
            string line = FindSentenceString(700000017);
            mainForm.Post(delegate { mainForm.AddResult((int)Const.RESULTTAB.READ, line); });
        }

        public static void TuneLogClear()
        {
            tunePending = "";
            mainForm.Post(delegate { mainForm.ClearResult((int)Const.RESULTTAB.TUNE); });
        }

        public static void TuneLogDataHadler(byte[] data)
        {
            // Unlike FrameBodies, tunePending persists between calls, so a log line split over two
            // buffers is joined before it is shown; TuneLogClear resets it.
            foreach (string line in TakeFrames(ref tunePending, data))
            {
                mainForm.Post(delegate { mainForm.AddResult((int)Const.RESULTTAB.TUNE, line); });
            }
        }

        /// <summary>
        /// A SUP stream line to its tab (SUP1-3); its corners mark the symbol on the image.
        /// </summary>
        public static void SupDataHadler(int mode, byte[] data)
        {
            // supPending persists between calls, so a line split over buffers is joined. The tab
            // index adds mode to SUP1, which relies on the SUP tab values following each other.
            foreach (string body in TakeFrames(ref supPending, data))
            {
                FormMain.SYM_INFO? sym;
                string text = ParseResult(body, out sym);
                mainForm.Post(delegate
                {
                    // A line without corners is still added to its tab, but the last marked symbol
                    // stays on the image.
                    mainForm.AddResult((int)Const.RESULTTAB.SUP1 + mode, text);
                    if (sym.HasValue)
                    {
                        mainForm.supsympt = sym.Value;
                        mainForm.supsymptvalid = true;
                        mainForm.ucImage.ReDrawImage();
                    }
                });
            }
        }

        #endregion

        #region Images and stored files

        /// <summary>
        /// A transfer that gets no data for 10 seconds is failed; each chunk re-arms the full
        /// interval.
        /// </summary>
        private const int ImageWatchdogMs = 10000;
        /// <summary>
        /// Guards imageBuf, imageBmp, imageSkip, imageActive, fileName and fileCmd, which are
        /// touched from the Scanner's threads and the watchdog's thread-pool callback.
        /// </summary>
        private static object imageLock = new object();
        /// <summary>
        /// GetBuffer is read with the stream's Length, because the underlying array may be longer
        /// than the data written.
        /// </summary>
        private static MemoryStream imageBuf = new MemoryStream();
        private static bool imageBmp;
        private static int imageSkip;
        private static bool imageActive;
        /// <summary>
        /// Created on first use with no start time; ArmWatchdog arms it as a single shot with no
        /// period.
        /// </summary>
        private static System.Threading.Timer imageWatchdog;
        /// <summary>
        /// Name and chunk command of a stored file being fetched; null for an image.
        /// </summary>
        private static string fileName;
        private static int fileCmd;

        private static void ArmWatchdog()
        {
            if (imageWatchdog == null)
            {
                imageWatchdog = new System.Threading.Timer(ImageWatchdog_Elapsed);
            }
            // A one-shot of ImageWatchdogMs, replacing any pending due time, so only the latest
            // arming counts.
            imageWatchdog.Change(ImageWatchdogMs, System.Threading.Timeout.Infinite);
        }

        /// <summary>
        /// Starts a new image: its format, the bytes to drop at its start and the watchdog.
        /// </summary>
        public static void StartImageTimer(bool bmp, int skip)
        {
            lock (imageLock)
            {
                // A fresh stream drops whatever an earlier transfer left behind.
                imageBuf = new MemoryStream();
                imageBmp = bmp;
                imageSkip = skip;
                imageActive = true;
                // Null marks an image transfer; StartFileTransfer sets a name instead.
                fileName = null;
                ArmWatchdog();
            }
        }

        /// <summary>
        /// The image in buf[0..len) after skip bytes once it is complete: a BMP when it reaches the
        /// size in its header, a JPEG when it ends with FF D9. Null while incomplete.
        /// </summary>
        public static byte[] CompleteImage(byte[] buf, int len, bool bmp, int skip)
        {
            // n is the number of image bytes collected after the skipped prefix.
            int n = len - skip;
            if (bmp)
            {
                if (n < 6)
                {
                    return null;
                }
                // The BMP header holds the file size as little-endian bytes 2 to 5, so at least 6
                // bytes must be present before it can be read.
                int size = BitConverter.ToInt32(buf, skip + 2);
                // With a header size of 1000 the image is complete once 1000 or more bytes are
                // collected; any bytes past 1000 are dropped.
                if (size <= 0 || n < size)
                {
                    return null;
                }
                n = size;
            }
            else if (n < 2 || buf[skip + n - 2] != 0xFF || buf[skip + n - 1] != 0xD9)
            {
                // Only the last two collected bytes are tested, so a JPEG counts as complete only
                // when a chunk ends exactly on FF D9.
                return null;
            }
            // A copy of the image is returned, so it no longer depends on the stream's buffer.
            byte[] img = new byte[n];
            Buffer.BlockCopy(buf, skip, img, 0, n);
            return img;
        }

        public static void ImageDataHadler(bool bmp, byte[] data)
        {
            byte[] image;
            lock (imageLock)
            {
                if (!imageActive)
                {
                    return;
                }
                // Chunks that arrive after the transfer has ended or failed are ignored by the
                // check above.
                imageBuf.Write(data, 0, data.Length);
                ArmWatchdog();
                // Completeness is checked again after each chunk, over everything gathered so far.
                image = CompleteImage(imageBuf.GetBuffer(), (int)imageBuf.Length, imageBmp, imageSkip);
                if (image == null)
                {
                    return;
                }
                // Clearing imageActive under the lock makes this chunk the only finisher: the
                // watchdog and any later chunk will see it false.
                imageActive = false;
            }
            // Saving and display run outside the lock, so file I/O does not hold up the Scanner's
            // threads.
            ImageDone(image);
        }

        /// <summary>
        /// Writes the image to monitordir, ends the image mode and shows it.
        /// </summary>
        private static void ImageDone(byte[] image)
        {
            // Stops the watchdog so it cannot fail a transfer that has already finished.
            imageWatchdog.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            // The time stamp goes down to milliseconds, so images saved in the same second still
            // get distinct names; the extension follows the format given to StartImageTimer.
            string path = Path.Combine(monitordir, "IMG_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + (imageBmp ? ".bmp" : ".jpg"));
            File.WriteAllBytes(path, image);
            // The Scanner leaves image mode before the view is told.
            scanner.ImageModeEnd();
            mainForm.Post(delegate
            {
                mainForm.ucImage.SetImage(path);
                mainForm.ucImage.ImageModeEnd();
            });
        }

        private static void TransferFailed()
        {
            scanner.ImageModeEnd();
            // A stored-file failure is reported in the file management view, and an image failure
            // in the image view with its failure flag set.
            if (fileName != null)
            {
                mainForm.Post(delegate { mainForm.SetManageInfo(FindSentenceString(700000019)); });
            }
            else
            {
                mainForm.Post(delegate { mainForm.ucImage.ImageModeEnd(true); });
            }
        }

        private static void ImageWatchdog_Elapsed(object state)
        {
            lock (imageLock)
            {
                // A transfer that has already completed or failed is left alone; clearing the flag
                // first means this callback and a late chunk can never both finish the same
                // transfer.
                if (!imageActive)
                {
                    return;
                }
                imageActive = false;
            }
            TransferFailed();
        }

        public static void SshotOK()
        {
            mainForm.Post(mainForm.ucImage.SshotOK);
        }

        public static void SShotTimeouthandler()
        {
            mainForm.Post(mainForm.ucImage.SshotTimeout);
        }

        /// <summary>
        /// Appends one chunk "total,offset,hexdata" (total and offset in hex) to ms: 1 when the
        /// transfer is complete, 0 when more follow, -1 for a bad chunk or a wrong offset.
        /// </summary>
        public static int AppendChunk(MemoryStream ms, string body)
        {
            string[] v = body.Split(',');
            // The data field must hold whole bytes, two hex digits each, so an odd length is
            // rejected before any decoding.
            if (v.Length != 3 || v[2].Length % 2 != 0)
            {
                return -1;
            }
            // For example "400,0,0102" gives a total of 1024, offset 0 and bytes 01 02, and
            // returns 0 because more follow.
            int total = hexvalue(v[0]);
            int offset = hexvalue(v[1]);
            byte[] bytes = new byte[v[2].Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                int hi = checkhex((byte)v[2][i * 2]);
                int lo = checkhex((byte)v[2][i * 2 + 1]);
                if (hi < 0 || lo < 0)
                {
                    return -1;
                }
                bytes[i] = (byte)(hi * 16 + lo);
            }
            // The offset must equal the bytes already held, so chunks must arrive in order with no
            // gaps or repeats, and a chunk may not run past the total; an unparsable total or
            // offset gives -1 and fails here.
            if (total < 0 || offset != ms.Length || offset + bytes.Length > total)
            {
                return -1;
            }
            ms.Write(bytes, 0, bytes.Length);
            // 1 only when the stream holds exactly the total.
            return ms.Length == total ? 1 : 0;
        }

        /// <summary>
        /// One chunk of the transfer in progress: asks for the next one with nextCmd, or finishes
        /// the image or the stored file.
        /// </summary>
        private static void ReceiveChunk(byte[] data, int nextCmd)
        {
            // Only the first frame of the buffer is used as the chunk.
            List<string> bodies = FrameBodies(data);
            int r = -1;
            byte[] image = null;
            lock (imageLock)
            {
                if (!imageActive)
                {
                    return;
                }
                // A buffer with no frame leaves r at -1 and fails the transfer.
                if (bodies.Count > 0)
                {
                    r = AppendChunk(imageBuf, bodies[0]);
                }
                // While more is expected, the watchdog is re-armed and the next request is sent
                // after the lock is released.
                if (r == 0)
                {
                    ArmWatchdog();
                }
                else
                {
                    // Both completion and failure end the transfer here under the lock; the
                    // follow-up work runs below without it.
                    imageActive = false;
                    if (r > 0 && fileName == null)
                    {
                        image = CompleteImage(imageBuf.GetBuffer(), (int)imageBuf.Length, imageBmp, imageSkip);
                    }
                }
            }
            // The next chunk is queued even if the Scanner is busy.
            if (r == 0)
            {
                SendCommand(nextCmd, true);
            }
            else if (r > 0 && fileName != null)
            {
                imageWatchdog.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                // Path.GetFileName keeps only the file name part of the reported name, so the file
                // is written into monitordir.
                string path = Path.Combine(monitordir, Path.GetFileName(fileName));
                File.WriteAllBytes(path, imageBuf.ToArray());
                scanner.ImageModeEnd();
                mainForm.Post(delegate { mainForm.SetManageInfo(path); });
            }
            else if (image != null)
            {
                ImageDone(image);
            }
            else
            {
                // Also reached when all chunks arrived but the image check failed, for example a
                // JPEG that does not end with FF D9.
                TransferFailed();
            }
        }

        public static void ReceiveIgDivaHandler(byte[] data, int cmdid)
        {
            // Each chunk handler asks for the next chunk with the command of its own transfer.
            ReceiveChunk(data, (int)Const.CMD.IGDIVA2);
        }

        public static void ReceiveGtaDivaHandler(byte[] data, int cmdid)
        {
            ReceiveChunk(data, (int)Const.CMD.GTADIVA);
        }

        public static void ReceiveGtbDivaHandler(byte[] data, int cmdid)
        {
            ReceiveChunk(data, (int)Const.CMD.GTBDIVA);
        }

        /// <summary>
        /// The name of an info reply "name,size", or null.
        /// </summary>
        private static string InfoName(byte[] data)
        {
            List<string> bodies = FrameBodies(data);
            // A body without a comma, or with nothing before it, gives null, and the caller then
            // starts no transfer.
            if (bodies.Count == 0 || bodies[0].IndexOf(',') <= 0)
            {
                return null;
            }
            return bodies[0].Substring(0, bodies[0].IndexOf(','));
        }

        /// <summary>
        /// A stored image: fetched as a divided transfer (IGDIVA with the span, then IGDIVA2).
        /// </summary>
        public static void IgInfoHandler(byte[] data, int cmdid)
        {
            string name = InfoName(data);
            if (name == null)
            {
                return;
            }
            // The format comes from the name's extension, compared in upper case; divided
            // transfers skip no bytes.
            StartImageTimer(name.ToUpper().EndsWith(".BMP"), 0);
            SendDivaStart();
            // IGDIVA with the span is queued before the first IGDIVA2 request, so the order of the
            // two sends matters.
            SendCommand((int)Const.CMD.IGDIVA2, true);
        }

        /// <summary>
        /// IGDIVA with the span of tool setting 11001, in whole 256-byte steps and at least 256.
        /// </summary>
        private static void SendDivaStart()
        {
            // Rounds down to a multiple of 256: 1000 gives 768, and 100 gives 0, which the next
            // line raises to 256.
            int spn = (toolSettingData.GetIntData(11001) / 256) * 256;
            // DivaSpn must be set before the send, because SendCommand reads it to build the
            // IGDIVA argument.
            mainForm.DivaSpn = (uint)Math.Max(256, spn);
            SendCommand((int)Const.CMD.IGDIVA, true);
        }

        private static void StartFileTransfer(byte[] data, int cmd)
        {
            string name = InfoName(data);
            if (name == null)
            {
                return;
            }
            lock (imageLock)
            {
                // Same set-up as StartImageTimer, but a non-null fileName makes ReceiveChunk save
                // the bytes as a file instead of checking for an image.
                imageBuf = new MemoryStream();
                imageActive = true;
                fileName = name;
                fileCmd = cmd;
                ArmWatchdog();
            }
            SendDivaStart();
            // The first chunk request follows the span command, both queued.
            SendCommand(cmd, true);
        }

        public static void GtaInfoHandler(byte[] data, int cmdid)
        {
            StartFileTransfer(data, (int)Const.CMD.GTADIVA);
        }

        public static void GtbInfoHandler(byte[] data, int cmdid)
        {
            StartFileTransfer(data, (int)Const.CMD.GTBDIVA);
        }

        /// <summary>
        /// Listing entries "name,size", separated by '/'; one buffer may hold several frames.
        /// </summary>
        public static List<string> ParseDirEntries(byte[] data)
        {
            List<string> entries = new List<string>();
            foreach (string body in FrameBodies(data))
            {
                // For example "a.bmp,100/b.jpg,200/" gives two entries; the empty piece after the
                // last '/' is dropped.
                foreach (string e in body.Split('/'))
                {
                    if (e.Length > 0)
                    {
                        entries.Add(e);
                    }
                }
            }
            return entries;
        }

        public static void ReceiveDirDataHandler(byte[] data, bool istemp)
        {
            List<string> entries = ParseDirEntries(data);
            mainForm.Post(delegate { mainForm.AddManageEntries(entries, istemp); });
        }

        public static void NoFileResponseHnadler()
        {
            mainForm.Post(mainForm.EndManageList);
        }

        public static void ReceiveSpcDataHandler(byte[] data, bool istemp)
        {
            List<string> bodies = FrameBodies(data);
            // Only the first frame counts, and a buffer with none shows empty text; the space and
            // block handlers differ only in the flag passed to SetManageSpace.
            string text = bodies.Count > 0 ? bodies[0] : "";
            mainForm.Post(delegate { mainForm.SetManageSpace(istemp, false, text); });
        }

        public static void ReceiveBlkDataHandler(byte[] data, bool istemp)
        {
            List<string> bodies = FrameBodies(data);
            string text = bodies.Count > 0 ? bodies[0] : "";
            mainForm.Post(delegate { mainForm.SetManageSpace(istemp, true, text); });
        }

        public static void FmtOK(bool isRam)
        {
            ShowMessage(isRam ? 700000013 : 700000014);
        }

        public static void SaveImgOK()
        {
            ShowMessage(700000012);
        }

        public static void StoreOK()
        {
            ShowMessage(700000011);
        }

        #endregion
    }
}
