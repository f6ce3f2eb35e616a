// Stand-in for the code reader: command parsing and replies.
// Every reply is computed from the frame and the device state.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;

namespace ScannerStub
{
    public sealed partial class Device
    {
        private const string Version = "STUB 1.00";
        private const string BootVersion = "STUB-BOOT 1.00";
        private const int TempCapacity = 1 << 20;
        private const int PermCapacity = 4 << 20;
        private const int BlockSize = 4096;

        private static readonly string[] Known =
        {
            "g", "s", "ver", "bver", "comgetm", "reset", "init", "tsnv", "tsav", "tmaxs",
            "exfin", "exfin2", "stop", "read", "read2", "read3", "trgon", "trgoff",
            "lot", "lota", "lots", "supa", "supb", "supc", "simage", "simage2", "simage3",
            "gimage", "sgimage", "iimage", "ssimage", "ssimage1", "ssimage2", "ssimage3",
            "igdiva", "igdiva2", "iginf", "gtainf", "gtbinf", "gtadiva", "gtbdiva",
            "dirt", "dirp", "dirt2", "dirp2", "spct", "spcp", "blkt", "blkp", "sshot",
            "saveimg", "saveimg2", "memcwr", "memewr", "store", "info",
        };

        private static readonly string[] BmpCommands = { "gimage", "sgimage", "iimage" };
        private static readonly string[] HeaderCommands =
        {
            "ssimage", "ssimage1", "ssimage2", "ssimage3", "simage3", "sgimage",
        };

        private sealed class Entry
        {
            public string Name;
            public byte[] Data;
        }

        private readonly List<Entry> tempStore = new List<Entry>();
        private readonly List<Entry> permStore = new List<Entry>();
        private int readCounter;
        private int saveCounter;

        // Divided transfer state.
        private bool divArmed;
        private int divSpan = 1024;
        private byte[] divSource;
        private int divOffset;

        // Streaming state (lot*/sup*); null mode means no stream.
        private string streamMode;
        private int streamTable;
        private int lineCounter;
        private Link streamLink;

        // Framing captured when the current command arrived (the "old" framing).
        private byte[] replyPrefix;
        private byte[] replySuffix;
        private bool closeLink;

        /// <summary>Handles one frame; returns false when the TCP link must close.</summary>
        private bool HandleFrame(byte[] frame, Link link)
        {
            lock (sync)
            {
                Log("[" + link.Name + "] <- " + Show(frame));
                replyPrefix = Prefix;
                replySuffix = Suffix;

                // Strip the prefix if present, then a valid checksum if on.
                bool hasPrefix = replyPrefix.Length > 0
                    && frame.Take(replyPrefix.Length).SequenceEqual(replyPrefix);
                int start = hasPrefix ? replyPrefix.Length : 0;
                int end = frame.Length;
                bool sumOk = false;
                if (ChecksumOn && end - start >= 2 && IsHex(frame[end - 2]) && IsHex(frame[end - 1]))
                {
                    string given = Encoding.ASCII.GetString(frame, end - 2, 2);
                    if (Convert.ToByte(given, 16) == Checksum(frame, end - 2))
                    {
                        end -= 2;
                        sumOk = true;
                    }
                }
                string text = Encoding.ASCII.GetString(frame, start, end - start);
                if (text.Length == 0)
                {
                    return true;
                }

                // Longest known command text the body starts with.
                string cmd = Known.Where(k => text.StartsWith(k, StringComparison.Ordinal))
                    .OrderByDescending(k => k.Length).FirstOrDefault();
                closeLink = false;
                string body = cmd == null ? "NG-01"
                    : ChecksumOn && (cmd == "g" || cmd == "s") && !sumOk ? "NG-03"
                    : Execute(cmd, text.Substring(cmd.Length).Trim(), link);
                if (body != null)
                {
                    Reply(link, body);
                }
                return !closeLink;
            }
        }

        // Runs one command; returns the framed reply body, or null when none is due.
        private string Execute(string cmd, string arg, Link link)
        {
            int table;
            bool tableOk = ParseTable(arg, out table);
            // For dir*, spc*, blk* the 4th letter picks the storage: t = temp, p = permanent.
            bool temp = cmd.Length > 3 && cmd[3] == 't';
            List<Entry> store = temp ? tempStore : permStore;
            int capacity = temp ? TempCapacity : PermCapacity;
            switch (cmd)
            {
                case "g":
                    return GetMemory(arg) ?? "NG-02";
                case "s":
                    return SetMemory(arg) ? "OK-00" : "NG-02";
                case "ver":
                    return "V" + Version;
                case "bver":
                    return "B" + BootVersion;
                case "info":
                    return "BOOT READY " + Version;
                case "comgetm":
                    return HexJoin(0x2110, 5) + "/" + HexJoin(0x2100, 4) + "/"
                        + HexJoin(0x2104, 4) + "/" + HexJoin(0x2108, 4);
                case "reset":
                    streamMode = null;
                    closeLink = true;
                    return "OK-00";
                case "init":
                    Array.Copy(defaults, mem, MemSize);
                    return "OK-00";
                case "tsnv":
                    saved = (byte[])mem.Clone();
                    return "OK-00";
                case "tsav":
                    Array.Copy(saved, mem, MemSize);
                    return "OK-00";
                case "tmaxs":
                    mem[0x2110] = 7;
                    return "OK-00";
                case "stop":
                    streamMode = null;
                    return "OK-00";
                case "exfin":
                case "exfin2":
                case "trgoff":
                    return "OK-00";
                case "read":
                case "read2":
                case "read3":
                case "trgon":
                    return tableOk ? ReadResult(table) : "NG-02";
                case "lot":
                case "lota":
                case "lots":
                    return StartStream(cmd.ToUpperInvariant(), 0, link);
                case "supa":
                case "supb":
                case "supc":
                    return tableOk ? StartStream("SUP", table, link) : "NG-02";
                case "sshot":
                    if (tableOk)
                    {
                        RenderCurrent(table, false);
                    }
                    return tableOk ? "OK-00" : "NG-02";
                case "igdiva":
                    int span = 1024;
                    if (arg.Length > 0 && (!int.TryParse(arg, out span) || span < 1 || span > 65536))
                    {
                        return "NG-02";
                    }
                    // A source picked by iginf/gtainf/gtbinf stays; an image command replaces it.
                    divArmed = true;
                    divSpan = span;
                    divOffset = 0;
                    return "OK-00";
                case "igdiva2":
                case "gtadiva":
                case "gtbdiva":
                    return NextChunk() ?? "NG-02";
                case "iginf":
                case "gtainf":
                case "gtbinf":
                    // iginf looks in temp, then permanent; gtainf only temp, gtbinf only permanent.
                    IEnumerable<Entry> where = cmd == "gtainf" ? tempStore
                        : cmd == "gtbinf" ? permStore : tempStore.Concat(permStore);
                    Entry e = where.FirstOrDefault(x => x.Name == arg);
                    if (e == null)
                    {
                        return "NG-02";
                    }
                    divSource = e.Data;
                    divOffset = 0;
                    return e.Name + "," + e.Data.Length;
                case "saveimg":
                case "store":
                    return SaveImage(tempStore, TempCapacity);
                case "saveimg2":
                    return SaveImage(permStore, PermCapacity);
                case "dirt":
                case "dirp":
                    foreach (Entry x in store)
                    {
                        Reply(link, x.Name + "," + x.Data.Length);
                        Thread.Sleep(100);
                    }
                    return "NG-10";
                case "dirt2":
                case "dirp2":
                    return string.Join("/", store.Select(x => x.Name + "," + x.Data.Length));
                case "spct":
                case "spcp":
                    int bytes = store.Sum(x => x.Data.Length);
                    return bytes + "," + (capacity - bytes);
                case "blkt":
                case "blkp":
                    return Blocks(store) + "," + (capacity / BlockSize - Blocks(store));
                case "memcwr":
                    tempStore.Clear();
                    return "OK-00";
                case "memewr":
                    permStore.Clear();
                    return "OK-00";
                default:
                    // The remaining texts are image commands.
                    return SendImage(cmd, link);
            }
        }

        // ---- g / s ----

        // "AAAAx" or "AAAAbLL": returns the reply body, or null on a bad argument.
        private string GetMemory(string arg)
        {
            int addr;
            if (arg.Length < 5 || !TryHex(arg.Substring(0, 4), out addr))
            {
                return null;
            }
            string head = "g" + addr.ToString("X4");
            if (arg.Length == 5 && arg[4] == 'x')
            {
                return head + "x" + mem[addr].ToString("X2");
            }
            int len;
            if (arg.Length == 7 && arg[4] == 'b' && TryHex(arg.Substring(5, 2), out len))
            {
                len = len == 0 ? 256 : len;
                if (addr + len <= MemSize)
                {
                    return head + "b" + arg.Substring(5, 2).ToUpperInvariant() + Hex(mem, addr, len);
                }
            }
            return null;
        }

        // "AAAAxVV" or "AAAAbLL" + LL hex pairs; the caller replies in the old framing.
        private bool SetMemory(string arg)
        {
            int addr, len;
            if (arg.Length < 7 || !TryHex(arg.Substring(0, 4), out addr)
                || !TryHex(arg.Substring(5, 2), out len))
            {
                return false;
            }
            // 'x': the two digits are the value; 'b': they count the pairs that follow (00 = 256).
            byte[] data = arg[4] == 'x' && arg.Length == 7 ? FromHex(arg.Substring(5))
                : arg[4] == 'b' && arg.Length == 7 + 2 * (len == 0 ? 256 : len) ? FromHex(arg.Substring(7))
                : null;
            if (data == null || addr + data.Length > MemSize)
            {
                return false;
            }
            Array.Copy(data, 0, mem, addr, data.Length);
            return true;
        }

        // ---- reads and streams ----

        // Optional table number; without it the read table in mem[0x0220].
        private bool ParseTable(string arg, out int table)
        {
            if (arg.Length == 0)
            {
                table = mem[0x0220] % 8;
                return true;
            }
            return int.TryParse(arg, NumberStyles.None, CultureInfo.InvariantCulture, out table)
                && table >= 0 && table <= 7;
        }

        private string ReadResult(int table)
        {
            readCounter++;
            int left, top;
            SquareFor(table, out left, out top);
            int right = left + SquareSize - 1;
            int bottom = top + SquareSize - 1;
            return "T" + table.ToString("D2") + "-" + (readCounter % 10000).ToString("D4") + "@"
                + left + "," + top + "," + right + "," + top + ","
                + right + "," + bottom + "," + left + "," + bottom;
        }

        // Starts a stream; nothing is replied at once.
        private string StartStream(string mode, int table, Link link)
        {
            streamMode = mode;
            streamTable = table;
            streamLink = link;
            lineCounter = 0;
            return null;
        }

        private void StreamLoop()
        {
            while (!stopping.WaitOne(200))
            {
                lock (sync)
                {
                    if (streamMode == null)
                    {
                        continue;
                    }
                    string body;
                    if (streamMode == "SUP")
                    {
                        body = ReadResult(streamTable);
                    }
                    else
                    {
                        lineCounter = lineCounter % 9999 + 1;
                        body = streamMode + " " + lineCounter.ToString("D4") + " B=" + mem[0x0B00]
                            + " T=" + mem[0x0220].ToString("D2");
                    }
                    // Streams use the framing in force when each line is built.
                    replyPrefix = Prefix;
                    replySuffix = Suffix;
                    if (!Reply(streamLink, body))
                    {
                        streamMode = null;
                    }
                }
            }
        }

        // ---- images and storage ----

        private string SendImage(string cmd, Link link)
        {
            byte[] img = CurrentImage(BmpCommands.Contains(cmd));
            byte[] data = img;
            if (HeaderCommands.Contains(cmd))
            {
                // 16 ASCII bytes: "IMG" + 8 hex digits of the image length + 5 spaces.
                byte[] header = Encoding.ASCII.GetBytes("IMG" + img.Length.ToString("X8") + "     ");
                data = header.Concat(img).ToArray();
            }
            if (divArmed)
            {
                divSource = data;
                divOffset = 0;
                return "OK-00";
            }
            Log("[" + link.Name + "] -> raw " + cmd + " " + data.Length + " bytes");
            TrySend(link, data);
            return null;
        }

        // "TOTAL,OFFSET,HEXDATA" for the next span of the divided source.
        private string NextChunk()
        {
            if (divSource == null)
            {
                return null;
            }
            int n = Math.Min(divSpan, divSource.Length - divOffset);
            string body = divSource.Length.ToString("X") + "," + divOffset.ToString("X") + ","
                + Hex(divSource, divOffset, n);
            divOffset += n;
            if (divOffset >= divSource.Length)
            {
                divArmed = false;
                divSource = null;
                divOffset = 0;
            }
            return body;
        }

        private string SaveImage(List<Entry> store, int capacity)
        {
            if (image == null)
            {
                return "NG-02";
            }
            if (Blocks(store) + (image.Length + BlockSize - 1) / BlockSize > capacity / BlockSize)
            {
                return "NG-04";
            }
            saveCounter = saveCounter % 9999 + 1;
            string name = "IMG" + saveCounter.ToString("D4") + (imageIsBmp ? ".BMP" : ".JPG");
            store.Add(new Entry { Name = name, Data = (byte[])image.Clone() });
            return "OK-00";
        }

        private static int Blocks(List<Entry> store)
        {
            return store.Sum(x => (x.Data.Length + BlockSize - 1) / BlockSize);
        }

        // ---- reply helpers ----

        private bool Reply(Link link, string body)
        {
            byte[] b = Encoding.ASCII.GetBytes(body);
            byte[] data = replyPrefix.Concat(b).Concat(replySuffix).ToArray();
            Log("[" + link.Name + "] -> " + Show(data));
            return TrySend(link, data);
        }

        private static bool TrySend(Link link, byte[] data)
        {
            try
            {
                link.Send(data);
                return true;
            }
            catch (Exception ex)
            {
                Log("[" + link.Name + "] send failed: " + ex.Message);
                return false;
            }
        }

        private string HexJoin(int addr, int count)
        {
            return string.Join(",", Enumerable.Range(addr, count).Select(a => mem[a].ToString("X2")));
        }

        private static string Hex(byte[] data, int offset, int count)
        {
            return BitConverter.ToString(data, offset, count).Replace("-", "");
        }

        // Hex pairs to bytes; null when a pair is not hex.
        private static byte[] FromHex(string s)
        {
            var bytes = new byte[s.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                int v;
                if (!TryHex(s.Substring(2 * i, 2), out v))
                {
                    return null;
                }
                bytes[i] = (byte)v;
            }
            return bytes;
        }

        private static bool TryHex(string s, out int value)
        {
            return int.TryParse(s, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value);
        }

        private static bool IsHex(byte b)
        {
            return Uri.IsHexDigit((char)b);
        }
    }
}
