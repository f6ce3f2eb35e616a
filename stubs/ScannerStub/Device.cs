// Stand-in for the code reader: device state, settings defaults and transports.
// Listens on 127.0.0.1 over TCP (one client at a time) and UDP.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;

namespace ScannerStub
{
    /// <summary>
    /// A reply channel: where the bytes of a reply go.
    /// </summary>
    internal sealed class Link
    {
        public string Name;
        public Action<byte[]> Send;
    }

    public sealed partial class Device
    {
        private const int MemSize = 0x10000;

        private readonly object sync = new object();
        private readonly byte[] mem = new byte[MemSize];
        private byte[] saved;
        private readonly byte[] defaults;

        private readonly int tcpPortWanted;
        private readonly int udpPortWanted;
        private TcpListener listener;
        private TcpClient client;
        private UdpClient udp;
        private IPEndPoint udpPeer;
        private Thread tcpThread;
        private Thread udpThread;
        private Thread streamThread;
        private readonly ManualResetEvent stopping = new ManualResetEvent(false);

        public Device(string settingInfoCsvPath, int tcpPort, int udpPort)
        {
            LoadDefaults(settingInfoCsvPath);
            defaults = (byte[])mem.Clone();
            saved = (byte[])mem.Clone();
            tcpPortWanted = tcpPort;
            udpPortWanted = udpPort;
        }

        /// <summary>The 64 KiB setting memory (live array).</summary>
        public byte[] Memory => mem;

        /// <summary>Actual ports after Start (useful when 0 was given).</summary>
        public int TcpPort { get; private set; }
        public int UdpPort { get; private set; }

        public void Start()
        {
            stopping.Reset();
            listener = new TcpListener(IPAddress.Loopback, tcpPortWanted);
            listener.Start();
            TcpPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, udpPortWanted));
            UdpPort = ((IPEndPoint)udp.Client.LocalEndPoint).Port;

            tcpThread = StartThread(TcpLoop, "stub-tcp");
            udpThread = StartThread(UdpLoop, "stub-udp");
            streamThread = StartThread(StreamLoop, "stub-stream");
        }

        public void Stop()
        {
            stopping.Set();
            Quietly(listener.Stop);
            Quietly(udp.Close);
            lock (sync)
            {
                CloseClient();
                streamMode = null;
            }
            tcpThread.Join(2000);
            udpThread.Join(2000);
            streamThread.Join(2000);
        }

        private static Thread StartThread(ThreadStart body, string name)
        {
            var t = new Thread(body) { IsBackground = true, Name = name };
            t.Start();
            return t;
        }

        // ---- settings defaults ----

        // Device rows: id >= 20000, hierarchy 1, datasize > 0; defaults are little-endian.
        private void LoadDefaults(string path)
        {
            foreach (string line in File.ReadLines(path).Skip(1))
            {
                // Split at commas outside double quotes.
                string[] f = Regex.Split(line, ",(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)")
                    .Select(x => x.Trim().Trim('"')).ToArray();
                int id, size, type, hierarchy;
                if (f.Length < 12 || !int.TryParse(f[0], out id) || !int.TryParse(f[2], out size)
                    || !int.TryParse(f[3], out type) || !int.TryParse(f[4], out hierarchy)
                    || id < 20000 || hierarchy != 1 || size <= 0)
                {
                    continue;
                }
                int addr = int.Parse(f[1], NumberStyles.HexNumber);
                string text = f[11];
                if (type == 2)
                {
                    // Comma separated hex bytes, in order.
                    string[] parts = text.Split(',');
                    for (int i = 0; i < parts.Length && i < size; i++)
                    {
                        mem[addr + i] = byte.Parse(parts[i].Trim(), NumberStyles.HexNumber);
                    }
                    continue;
                }
                // Type 3 is hex text; 0, 1 and 4 are decimal.
                long value = text.Length == 0 ? 0 : type == 3
                    ? long.Parse(text, NumberStyles.HexNumber)
                    : long.Parse(text, CultureInfo.InvariantCulture);
                for (int i = 0; i < size; i++)
                {
                    mem[addr + i] = (byte)(value >> (8 * i));
                }
            }
        }

        // ---- framing ----

        private byte[] Prefix => ZeroTerminated(0x2104);
        private byte[] Suffix => ZeroTerminated(0x2108);
        private bool ChecksumOn => mem[0x2101] == 1;

        private byte[] ZeroTerminated(int addr)
        {
            return new ArraySegment<byte>(mem, addr, 4).TakeWhile(b => b != 0).ToArray();
        }

        /// <summary>Two's complement of the 16-bit byte sum, low byte.</summary>
        private static byte Checksum(byte[] data, int count)
        {
            int sum = data.Take(count).Sum(b => b) & 0xFFFF;
            return (byte)((0x10000 - sum) & 0xFF);
        }

        /// <summary>
        /// Adds received bytes and handles each complete frame before cutting the next,
        /// so a frame that changes the suffix applies to the frames after it.
        /// With an empty suffix the whole buffer is one frame. Returns false to close.
        /// </summary>
        private bool Feed(List<byte> buf, byte[] chunk, int count, Link link)
        {
            buf.AddRange(chunk.Take(count));
            while (buf.Count > 0)
            {
                byte[] suffix;
                lock (sync)
                {
                    suffix = Suffix;
                }
                int end = suffix.Length == 0 ? buf.Count : IndexOf(buf, suffix);
                if (end < 0)
                {
                    break;
                }
                byte[] frame = buf.GetRange(0, end).ToArray();
                buf.RemoveRange(0, end + suffix.Length);
                if (!HandleFrame(frame, link))
                {
                    return false;
                }
            }
            return true;
        }

        private static int IndexOf(List<byte> buf, byte[] pattern)
        {
            for (int i = 0; i + pattern.Length <= buf.Count; i++)
            {
                if (!pattern.Where((b, k) => buf[i + k] != b).Any())
                {
                    return i;
                }
            }
            return -1;
        }

        // ---- transports ----

        private void TcpLoop()
        {
            var chunk = new byte[4096];
            while (!stopping.WaitOne(0))
            {
                TcpClient c;
                try
                {
                    c = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    continue;
                }
                NetworkStream ns = c.GetStream();
                var link = new Link { Name = "tcp", Send = data => ns.Write(data, 0, data.Length) };
                lock (sync)
                {
                    CloseClient();
                    client = c;
                }
                Log("[tcp] client connected " + c.Client.RemoteEndPoint);
                var buf = new List<byte>();
                // Read until the client goes away or a reset closes the link.
                Quietly(() =>
                {
                    int n;
                    do
                    {
                        n = ns.Read(chunk, 0, chunk.Length);
                    }
                    while (n > 0 && Feed(buf, chunk, n, link));
                });
                lock (sync)
                {
                    if (streamLink == link)
                    {
                        streamMode = null;
                    }
                    if (client == c)
                    {
                        CloseClient();
                    }
                }
                Log("[tcp] client disconnected");
            }
        }

        private void CloseClient()
        {
            if (client != null)
            {
                Quietly(client.Close);
                client = null;
            }
        }

        private static void Quietly(Action action)
        {
            try
            {
                action();
            }
            catch (Exception)
            {
                // Closed or gone: nothing to do.
            }
        }

        private void UdpLoop()
        {
            var link = new Link { Name = "udp", Send = SendUdp };
            var buf = new List<byte>();
            while (!stopping.WaitOne(0))
            {
                byte[] data;
                try
                {
                    IPEndPoint from = null;
                    data = udp.Receive(ref from);
                    lock (sync)
                    {
                        udpPeer = from;
                    }
                }
                catch (Exception)
                {
                    continue;
                }
                Feed(buf, data, data.Length, link);
            }
        }

        // Large raw replies are split into datagrams of at most 60000 bytes.
        private void SendUdp(byte[] data)
        {
            IPEndPoint peer = udpPeer;
            if (peer == null)
            {
                return;
            }
            int off = 0;
            do
            {
                int n = Math.Min(60000, data.Length - off);
                var part = new byte[n];
                Array.Copy(data, off, part, 0, n);
                udp.Send(part, n, peer);
                off += n;
            }
            while (off < data.Length);
        }

        // ---- logging ----

        internal static void Log(string line)
        {
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + line);
            Console.Out.Flush();
        }

        // Printable form of a frame: control bytes escaped, cut after 80 bytes.
        internal static string Show(byte[] data)
        {
            string text = string.Concat(data.Take(80).Select(b => b == '\r' ? "\\r" : b == '\n' ? "\\n"
                : b < 0x20 || b > 0x7E ? "\\x" + b.ToString("X2") : ((char)b).ToString()));
            return data.Length > 80 ? text + "... (" + data.Length + " bytes)" : text;
        }
    }
}
