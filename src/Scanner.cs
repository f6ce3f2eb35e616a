/*
 * Drives a scanner over a serial, TCP or UDP link. Callers build framed ASCII commands and queue
 * them, and a worker thread started by PortOpen sends one command at a time and normally waits for
 * its reply. Incoming bytes handed to ReceiveData collect in a shared buffer under a lock and wake
 * the worker through a semaphore. The worker treats a reply as complete when it matches the
 * configured prefix and suffix, is a lone ACK or NAK, or hits a character timeout, and
 * PutReceiveData routes it by OK/NG marker or command id. Setting reads and writes run as chains
 * in which each answered command sends the next, and a separate thread probes serial ports
 * directly to detect line settings.
 */
using System;
using System.Text;
using System.Threading;
using System.IO.Ports;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace WB2FSupportTool
{
    /// <summary>
    /// Public methods run on the caller's thread. PutReceiveData, RecvOK, RecvNG and the chain
    /// steps they trigger run on the worker thread. sendq and recvbuf are the objects locked with
    /// Monitor, and volatile flags plus the semaphore carry the rest of the coordination.
    /// </summary>
    class Scanner
    {
        public class ReciveEventArgs : EventArgs
        {
            private readonly byte[] _data = null;
            private readonly int    _status = 0;
            public ReciveEventArgs(byte[] data, int status)
            {
                this._data = data;
                this._status = status;
            }
            public byte[] data
            {
                get { return this._data; }
            }
            public int status
            {
                get { return this._status; }
            }
        }
        /// <summary>
        /// One pending setting write: the start address and the bytes for consecutive addresses
        /// from it. A one-byte array goes out in the single-value command form, and a longer one in
        /// the block form.
        /// </summary>
        private class sCommandParam
        {
            public int addr;
            public byte[] data;
        }
        /// <summary>
        /// One pending setting read: start address and byte count, 1 to 256. The count field of the
        /// reply must equal len before its bytes are stored.
        /// </summary>
        private class gCommandParam
        {
            public int addr;
            public int len;
        }
        public class MonitorEventArgs : EventArgs
        {
            private readonly byte[] _data;
            private readonly bool _tx;
            public MonitorEventArgs(byte[] data, bool Tx)
            {
                this._data = data;
                this._tx   = Tx;
            }
            public byte[] data
            {
                get { return this._data; }
            }
            public bool tx
            {
                get { return this._tx; }
            }
        }

        /// <summary>
        /// ASCII control codes. STX and ETX frame one auto-detect probe, CR and LF form the default
        /// suffix, and a reply that is exactly one ACK or NAK byte counts as complete in
        /// checkPrefixSuffixAckNak.
        /// </summary>
        public const Byte CODE_STX = 0x02;
        public const Byte CODE_ETX = 0x03;
        public const Byte CODE_ENQ = 0x05;
        public const Byte CODE_ACK = 0x06;
        public const Byte CODE_LF  = 0x0A;
        public const Byte CODE_CR  = 0x0D;
        public const Byte CODE_NAK = 0x15;

        public delegate void MsgEventHandler(ReciveEventArgs e);
        public delegate void SendCompEventHandler(EventArgs e);
        public delegate void MonitorEventHandler(MonitorEventArgs e);
        public delegate void ReceiveCompEventHandler(EventArgs e);
        public delegate void ReceiveErrorEventHandler(EventArgs e);

        /// <summary>
        /// Keeps the worker loop running. It is volatile because PortClose clears it from another
        /// thread, and ThreadCOMwait and the reopen loops in RecvOK also poll it so they stop
        /// early.
        /// </summary>
        volatile private bool             bThreadCOM = false;
        private Thread                    threadCOM  = null;

        /// <summary>
        /// Wakes the worker. It starts with one free count, so the worker's first wait returns at
        /// once. ReceiveData, SendCommand and completed replies release it, and with the cap of 512
        /// a surplus release throws, which semPost swallows.
        /// </summary>
        private Semaphore                 semThreadCOM = new Semaphore(1, 512);

        /// <summary>
        /// The command the worker is sending or waiting on. Being a struct, it is a copy of the
        /// queued value: retries decrement its own retrycount, and done set to true lets the worker
        /// dequeue the next command.
        /// </summary>
        SendCmdT                          currentCmd;

        /// <summary>
        /// Commands waiting to be sent, guarded by locking the queue object itself.
        /// </summary>
        private Queue<SendCmdT>           sendq = new Queue<SendCmdT>();

        /// <summary>
        /// Total frame length of the commands in sendq. It is added on enqueue, subtracted on
        /// dequeue, and set to zero whenever the queue is cleared.
        /// </summary>
        private int                       _sendq_bytecnt = 0;
        /// <summary>
        /// Number of valid bytes at the start of recvbuf. ReceiveData appends, and whichever method
        /// hands the bytes on resets it to zero.
        /// </summary>
        private int                       _recv_bytecnt = 0;
        /// <summary>
        /// Buffer count seen at the last check of a partial reply. Comparing it with the current
        /// count restarts the character timeout whenever more bytes have arrived.
        /// </summary>
        private int                       _lase_recv_bytecnt = 0;
        /// <summary>
        /// True until a partial reply has been seen once. That first sighting only records time and
        /// count, and each completed, forced or resent reply sets the flag back.
        /// </summary>
        private bool                      _recv_first = true;
        /// <summary>
        /// stopwatch reading taken when SendScanner last transmitted. The command timeout counts
        /// from here, so a retry restarts it.
        /// </summary>
        private long                      _msec_cmdsend = 0;
        /// <summary>
        /// stopwatch reading taken when the partial reply last grew.
        /// </summary>
        private long                      _msec_lastrecv = 0;
        /// <summary>
        /// Receive buffer of 1,048,576 bytes. It is also the lock object that guards both itself
        /// and _recv_bytecnt.
        /// </summary>
        private byte[]                    recvbuf = new byte[1048576];

        /// <summary>
        /// Used only by ThreadCOMwait, which restarts it on every call.
        /// </summary>
        private Stopwatch                 stopwatchWait = new Stopwatch();
        private int                       m_chartimeout = 50;

        /// <summary>
        /// Last parsed COMGET reply as 17 bytes, or null. On their OK, RESET and EXFIN apply it to
        /// the tool settings and then clear it.
        /// </summary>
        private byte[]                    comgetres = null;
        /// <summary>
        /// While set, the worker streams every received byte to the tune-log handler instead of
        /// parsing replies. The LOT commands set it, and StopCommand and PortClose clear it.
        /// </summary>
        private bool                      m_tunelogmode = false;
        private string[]                  strUSER = new string[8];
        /// <summary>
        /// Active SUP variant, or -1 for none. While it is 0 or more, the worker streams received
        /// bytes to the SUP handler together with this value.
        /// </summary>
        private int                       m_supmode = -1;
        /// <summary>
        /// While set, ReceiveData passes each incoming chunk straight to the image handler, so
        /// nothing reaches recvbuf or the worker.
        /// </summary>
        private bool                      m_imagemode = false;
        /// <summary>
        /// Passed to the image handler to tell the bitmap-type image commands from the others, as
        /// chosen in SendScanner.
        /// </summary>
        private bool                      m_isbmp = false;
        /// <summary>
        /// Set by IGDIVA. While it is set, image commands leave m_imagemode off, so their data goes
        /// through recvbuf and the normal parser.
        /// </summary>
        private bool                      m_imagediva = false;
        /// <summary>
        /// Set after a GTAINF or GTBINF reply. It only affects which received data is logged to the
        /// monitor.
        /// </summary>
        private bool                      m_fsdiva = false;
        /// <summary>
        /// These three flags are read from settings on each PortOpen. Each one gates monitor
        /// logging of received bytes for one mode, as tested in ReceiveData.
        /// </summary>
        private bool                      m_LogImageEnable = true;
        private bool                      m_LogTuneEnable = true;
        private bool                      m_LogFileEnable = true;

        /// <summary>
        /// The link in use. All Open*, *Send and Close calls go through it.
        /// </summary>
        private Transport                 m_trans;

        /// <summary>
        /// Set by ProgressCancel. It is checked before the next step of a read or write chain,
        /// which then stops and calls the cancel handler.
        /// </summary>
        private bool                      m_progresscancel = false;

        /// <summary>
        /// Milliseconds that RecvOK keeps retrying to reopen after a RESET, counted from after its
        /// fixed 5 s pause.
        /// </summary>
        private int                       m_ResetTimeout = 5000;
        /// <summary>
        /// Runs from PortOpen to PortClose and supplies the millisecond clock for all send and
        /// receive timing in ThreadCOM.
        /// </summary>
        private Stopwatch                 stopwatch = new Stopwatch();

        /// <summary>
        /// Link kind chosen in PortOpen and compared with the Const.PORTTYPE values; it is -1
        /// before any open.
        /// </summary>
        public int                        m_porttype = -1;
        /// <summary>
        /// Leading non-zero byte counts, 0 to 4, of the prefix in setting 10006 and the suffix in
        /// setting 10007. checkPrefixSuffixAckNak relies on them, and each writer of those settings
        /// in this class recomputes them. PrefixChange and SuffixChange recompute them after
        /// changes made elsewhere.
        /// </summary>
        public int                        iPrefixSize = 0;
        public int                        iSuffixSize = 0;

        /// <summary>
        /// Raised from GcommandSend and ScommandSend when their queue is found empty. That is
        /// usually on the worker thread after the last reply, or on the caller's thread if the
        /// chain starts empty.
        /// </summary>
        public event ReceiveCompEventHandler  ReceiveCompEvent;
        public event SendCompEventHandler     SendCompEvent;

        private void OnReciveData(byte[] data, int status)
        {
        }
        /// <summary>
        /// Forwards bytes to the monitor view with the current time; tx is true for sent data and
        /// false for received data.
        /// </summary>
        private void OnMonitorData(byte[] data, bool tx)
        {
            Program.SetMonitorData(data, DateTime.Now, tx);
        }

        /// <summary>
        /// The write in flight. When its OK arrives, RecvOK uses its address and data to update the
        /// settings.
        /// </summary>
        sCommandParam                     sCommandInfo = new sCommandParam();
        /// <summary>
        /// Writes still to send in the current chain; ScommandSend takes one per OK.
        /// </summary>
        private Queue<sCommandParam>      queueScommandParam = new Queue<sCommandParam>();
        /// <summary>
        /// Working list built by MakeScommandQueue and reordered by FixSequencelistCollect before
        /// it is copied into the queue.
        /// </summary>
        private List<sCommandParam>       listScommandParam = new List<sCommandParam>();
        /// <summary>
        /// Set when an INIT is queued, so that InitCommandEnd reports that initialisation's outcome
        /// exactly once.
        /// </summary>
        private bool                      m_bInitializing = false;

        /// <summary>
        /// The read in flight. A reply is accepted only if its address, and for block reads its
        /// count, match this entry.
        /// </summary>
        gCommandParam                     gCommandInfo = new gCommandParam();
        private Queue<gCommandParam>      queueGcommandParam = new Queue<gCommandParam>();

        public bool                       bUsbType = false;
        /// <summary>
        /// While set, the worker marks each command done right after sending it, so queued data
        /// goes out back to back without waiting for replies. Received bytes then go to the
        /// boot-loader handler.
        /// </summary>
        private bool                      bFileSendMode = false;
        /// <summary>
        /// While set, replies skip all parsing and go raw to the boot-loader handler. Logging of
        /// sent data then also depends on setting 10602.
        /// </summary>
        private bool                      bBootLoaderMode = false;

        /// <summary>
        /// Cleared by AutoDetectStop. Every probing and polling loop checks it, so a stop takes
        /// effect within a few 10 ms polls.
        /// </summary>
        private volatile bool             bAutoDetect = false;
        /// <summary>
        /// Result of the latest probe; true ends all the nested search loops in
        /// AutoDetectThreadSub.
        /// </summary>
        private volatile bool             bAutoDetectSuccess = false;
        private Thread                    threadAutoDetect = null;

        /// <summary>
        /// Only the transport is created here; nothing opens until PortOpen.
        /// </summary>
        public Scanner()
        {
            m_trans = new Transport();
        }

        /// <summary>
        /// Entry point for incoming bytes, on whatever thread delivers them; null is ignored. Data
        /// is first logged when the active mode allows it. It is then either passed to the image
        /// handler or appended to recvbuf, after which the worker is woken.
        /// </summary>
        public void ReceiveData(byte[] data)
        {
            if (null != data)
            {
                // && binds tighter than ||, so each mode's data is logged only when its own
                // logging flag is on. Plain command replies, arriving outside all four modes, are
                // always logged.
                if ((m_imagemode || m_imagediva) && m_LogImageEnable
                    || (m_fsdiva && m_LogFileEnable)
                    || (m_tunelogmode && m_LogTuneEnable)
                    || ((!m_imagemode && !m_imagediva && !m_fsdiva && !m_tunelogmode))
                    )
                {
                    OnMonitorData(data, false);
                }
                // Image mode returns before touching recvbuf or posting. The worker therefore sees
                // no bytes, and its command stays open until ImageModeEnd or its command timeout.
                if (m_imagemode)
                {
                    if (null != data && data.Length != 0)
                    {
                        PutImageData(data, data.Length);
                    }
                    return;
                }
                Monitor.Enter(recvbuf);
                // The strict > keeps at least one byte free, and a chunk that would not fit is
                // dropped whole, not in part. With 1,048,570 bytes stored, a 6-byte chunk is
                // dropped, because 1,048,576 > 1,048,576 is false.
                if (recvbuf.Length > _recv_bytecnt + data.Length)
                {
                    Buffer.BlockCopy(data, 0, recvbuf, _recv_bytecnt, data.Length);
                    _recv_bytecnt += data.Length;
                }
                Monitor.Exit(recvbuf);
                // The post happens even for a dropped chunk, so the worker still wakes and checks
                // its timeouts.
                semPost();
                Trace.WriteLine(string.Format("{0} {1} SR   {2}", stopwatch.ElapsedMilliseconds, _recv_bytecnt, data.Length));
            }
        }

        /// <summary>
        /// Keeps the characters before the first ':', so a port name saved with a description, such
        /// as "COM3:description", becomes "COM3". A name without ':' is returned whole, and an
        /// empty name gives an empty string.
        /// </summary>
        public static string comNameChop(string name)
        {
            var portName = "";

            foreach (var c in name)
            {
                if (c == ':') break;
                portName += c;
            }
            return portName;
        }

        /// <summary>
        /// Opens the link from settings and starts the worker. PortClose runs first, which stops
        /// any running worker and marks currentCmd done before the new worker starts. A negative
        /// result from PortOpenBySetting is returned unchanged with the port closed and no thread
        /// started.
        /// </summary>
        public int PortOpen(int porttype)
        {
            PortClose();
            // These flags are refreshed only here, so changes to their settings take effect at the
            // next open.
            m_LogImageEnable = (Program.toolSettingData.GetIntData(10603) == 1);
            m_LogFileEnable = (Program.toolSettingData.GetIntData(10604) == 1);
            m_LogTuneEnable = (Program.toolSettingData.GetIntData(10605) == 1);

            m_porttype = porttype;
            int idata = PortOpenBySetting();
            if (idata < 0)
            {
                PortClose();
                return idata;
            }
            stopwatch.Reset();
            stopwatch.Start();
            bThreadCOM = true;
            threadCOM = new Thread(ThreadCOM);
            threadCOM.Priority = ThreadPriority.Highest;
            threadCOM.Start();
            return idata;
        }
        /// <summary>
        /// Opens m_trans for m_porttype and recomputes the framing sizes. RecvOK also calls it
        /// directly to reopen after RESET or EXFIN while the worker keeps running. It returns the
        /// transport's result and closes the transport on a negative one; if m_porttype matches no
        /// branch, nothing opens and 0 is returned.
        /// </summary>
        private int PortOpenBySetting()
        {
            // Any partial reply from before the reopen is discarded.
            _recv_bytecnt = 0;

            // check prefix
            this.iPrefixSize = 0;
            // Counting stops at the first zero byte: {0x02, 0x00, 0x41, 0x00} gives 1. The same
            // leading non-zero rule is used for the suffix and wherever framing is built or
            // checked.
            byte[] pre = Program.toolSettingData.GetByteData(10006);
            if (pre[0] != 0)
            {
                iPrefixSize++;
                if (pre[1] != 0)
                {
                    iPrefixSize++;
                    if (pre[2] != 0)
                    {
                        iPrefixSize++;
                        if (pre[3] != 0)
                        {
                            iPrefixSize++;
                        }
                    }
                }
            }
            // check suffix
            this.iSuffixSize = 0;
            byte[] suf = Program.toolSettingData.GetByteData(10007);
            if (suf[0] != 0)
            {
                iSuffixSize++;
                if (suf[1] != 0)
                {
                    iSuffixSize++;
                    if (suf[2] != 0)
                    {
                        iSuffixSize++;
                        if (suf[3] != 0)
                        {
                            iSuffixSize++;
                        }
                    }
                }
            }

            int idata = 0;
            if (m_porttype == (int)Const.PORTTYPE.SERIAL)
            {
                int iPortBaud = Program.toolSettingData.GetIntData(10002);
                int downspeed = 9600;
                // Setting 10002 is an index from 0 to 8 into the rates below, and any other value
                // keeps 9600. ComgetResToSetting and AutoDetectTest use the same index.
                switch (iPortBaud)
                {
                    case 0: downspeed = 600; break;
                    case 1: downspeed = 1200; break;
                    case 2: downspeed = 2400; break;
                    case 3: downspeed = 4800; break;
                    case 4: downspeed = 9600; break;
                    case 5: downspeed = 19200; break;
                    case 6: downspeed = 38400; break;
                    case 7: downspeed = 57600; break;
                    case 8: downspeed = 115200; break;
                }
                Parity downparity = Parity.None;
                StopBits downstopbits = StopBits.One;
                int iPortChar = Program.toolSettingData.GetIntData(10003);
                int downdatabits = 8;
                // Setting 10003 equal to 0 selects 7 data bits; any other value selects 8.
                if (iPortChar == 0)
                {
                    downdatabits = 7;
                }
                int iParityMode = Program.toolSettingData.GetIntData(10004);
                // Setting 10004 gives even parity for 1, odd for 2 and none for anything else.
                // Setting 10005 equal to 1 gives two stop bits.
                if (iParityMode == 1)
                {
                    downparity = Parity.Even;
                }
                else if (iParityMode == 2)
                {
                    downparity = Parity.Odd;
                }
                if (Program.toolSettingData.GetIntData(10005) == 1)
                {
                    downstopbits = StopBits.Two;
                }
                // The stored port name may carry a description after ':', which comNameChop strips
                // before the open.
                idata = m_trans.OpenSerial(comNameChop(Program.toolSettingData.GetStringData(10019)),
                                           downspeed, downparity, downdatabits, downstopbits);
            }
            else if (m_porttype == (int)Const.PORTTYPE.TCPIP)
            {
                byte[] btcpipadr;
                btcpipadr = Program.toolSettingData.GetByteData(10051);
                // The four bytes of setting 10051 are printed in reverse order, as b3.b2.b1.b0, to
                // form the dotted address.
                string tcpaddr = string.Format("{0}.{1}.{2}.{3}", btcpipadr[3], btcpipadr[2], btcpipadr[1], btcpipadr[0]);
                idata = m_trans.OpenTcp(tcpaddr,
                                        Program.toolSettingData.GetIntData(10052),
                                        10000);
            }
            else if (m_porttype == (int)Const.PORTTYPE.UDPIP)
            {
                idata = m_trans.OpenUdp(Properties.Settings.Default.UDPRemoteHost,
                                        Properties.Settings.Default.UDPRemotePort,
                                        Properties.Settings.Default.UDPLocalPort);
            }

            if (idata < 0)
            {
                m_trans.Close();
                return idata;
            }
            // bUsbType is set only when the configured port name contains "USB" and
            // Program.PortType() is serial. It decides whether EXFIN closes and reopens the link.
            if (Program.toolSettingData.GetStringData(10019).IndexOf("USB") >= 0)
            {
                if (Program.PortType() == (int)Const.PORTTYPE.SERIAL)
                {
                    this.bUsbType = true;
                }
                else
                {
                    this.bUsbType = false;
                }
            }
            else
            {
                this.bUsbType = false;
            }

            return idata;
        }
        /// <summary>
        /// Stops the worker first. The flag is cleared and the semaphore posted so the thread wakes
        /// and leaves its loop, and the join waits up to one second. After that the transport is
        /// closed, queued, unsent commands are discarded, and a tune-log or SUP stream and the
        /// command in progress end with the link.
        /// </summary>
        public void PortClose()
        {
            if (bThreadCOM)
            {
                bThreadCOM = false;
                semPost();
                threadCOM.Join(1000);
            }
            m_trans.Close();
            if (null != sendq)
            {
                sendq.Clear();
                _sendq_bytecnt = 0;
            }
            _recv_bytecnt = 0;
            m_tunelogmode = false;
            m_supmode = -1;
            // Leaving done true lets the worker started by a later PortOpen take the first queued
            // command at once, instead of first timing out a stale one.
            currentCmd.done = true;
            stopwatch.Stop();
        }
        public bool IsOpen()
        {
            return m_trans.IsTransportOpen();
        }
        public void SendCommand(byte[] buf)
        {

        }
        public void SendCommand(byte[] buf, int rcvtimeout)
        {
        }

        /// <summary>
        /// Wakes the worker. Any exception from Release, such as SemaphoreFullException once 512
        /// posts are pending, is swallowed, so extra posts are lost but never reach the caller.
        /// </summary>
        private void semPost()
        {
            if (null != semThreadCOM)
            {
                try
                {
                    semThreadCOM.Release();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Busy-waits until stopwatchWait, restarted here, shows msec elapsed, sleeping in 10 ms
        /// steps and yielding for the last few milliseconds. It returns at once unless msec is
        /// positive, and it stops early when the worker is told to exit.
        /// </summary>
        private void ThreadCOMwait(int msec)
        {
            stopwatchWait.Restart();
            if (!(stopwatchWait.IsRunning && (msec > 0)))
            {
                return;
            }
            while (bThreadCOM && (stopwatchWait.ElapsedMilliseconds < msec))
            {
                long msecleft = msec - stopwatchWait.ElapsedMilliseconds;
                if (msecleft <= 0)
                    break;
                if (msecleft > 10)
                {
                    Thread.Sleep(10);
                }
                else
                {
                    Thread.Sleep(0);
                }
            }
        }
        private void ThreadCOMctsWait()
        {
            if (m_porttype != (int)Const.PORTTYPE.SERIAL)
            {
                return;
            }
            int iCtsHold = Program.toolSettingData.GetIntData(10009);
            while (bThreadCOM && !bBootLoaderMode && 1 == iCtsHold && !m_trans.CtsHolding())
            {
                semThreadCOM.WaitOne(20);
            }
        }

        /// <summary>
        /// Mirrors an acknowledged write to the scanner's framing registers into the tool's own
        /// settings, so commands built afterwards use the new framing. addr is the start address,
        /// and each byte of b is matched by its own address. 0x2101 sets setting 10008, 0x2104 to
        /// 0x2107 set the four prefix bytes and 0x2108 to 0x210B the four suffix bytes; other
        /// addresses change nothing.
        /// </summary>
        private void sIDECcomUpdate(int addr, byte[] b)
        {
            bool bPre = false;
            bool bSuf = false;
            bool bCheck = false;
            byte[] bPreB = new byte[4];
            byte[] bSufB = new byte[4];
            for (int i=0; i<b.Length; i++)
            {
                switch (addr + i)
                {
                    case 0x2101:        // AIMORDER
                        // Only the values 0 and 1 are stored; any other value leaves 10008
                        // unchanged, but bCheck still makes the update handler run.
                        if (b[i] == 0)
                        {
                            Program.toolSettingData.SetIntData(10008, 0);
                        }
                        if (b[i] == 1)
                        {
                            Program.toolSettingData.SetIntData(10008, 1);
                        }
                        bCheck = true;
                        break;
                    case 0x2104:        // IDPREPRE1
                        // Each case reloads the stored array and changes one byte. A byte equal to
                        // the stored one sets no flag, so rewriting an unchanged value causes no
                        // update.
                        bPreB = Program.toolSettingData.GetByteData(10006);
                        if (bPreB[0] != b[i])
                        {
                            bPreB[0] = b[i];
                            bPre = true;
                        }
                        break;
                    case 0x2105:        // IDPREPRE2
                        bPreB = Program.toolSettingData.GetByteData(10006);
                        if (bPreB[1] != b[i])
                        {
                            bPreB[1] = b[i];
                            bPre = true;
                        }
                        break;
                    case 0x2106:        // IDPREPRE3
                        bPreB = Program.toolSettingData.GetByteData(10006);
                        if (bPreB[2] != b[i])
                        {
                            bPreB[2] = b[i];
                            bPre = true;
                        }
                        break;
                    case 0x2107:        // IDPREPRE4
                        bPreB = Program.toolSettingData.GetByteData(10006);
                        if (bPreB[3] != b[i])
                        {
                            bPreB[3] = b[i];
                            bPre = true;
                        }
                        break;
                    case 0x2108:        // IDPREPOST1
                        bSufB = Program.toolSettingData.GetByteData(10007);
                        if (bSufB[0] != b[i])
                        {
                            bSufB[0] = b[i];
                            bSuf = true;
                        }
                        break;
                    case 0x2109:        // IDPREPOST2
                        bSufB = Program.toolSettingData.GetByteData(10007);
                        if (bSufB[1] != b[i])
                        {
                            bSufB[1] = b[i];
                            bSuf = true;
                        }
                        break;
                    case 0x210A:        // IDPREPOST3
                        bSufB = Program.toolSettingData.GetByteData(10007);
                        if (bSufB[2] != b[i])
                        {
                            bSufB[2] = b[i];
                            bSuf = true;
                        }
                        break;
                    case 0x210B:        // IDPREPOST4
                        bSufB = Program.toolSettingData.GetByteData(10007);
                        if (bSufB[3] != b[i])
                        {
                            bSufB[3] = b[i];
                            bSuf = true;
                        }
                        break;
                    case 0x2100:        // AIMMODE1
                        break;
                }
                // This block sits inside the loop, so once a byte has changed, the size is
                // recomputed and the array saved on every later iteration too. Example: writing
                // 0x00 to 0x2105 over a stored {0x41, 0x42, 0, 0} saves {0x41, 0, 0, 0} and sets
                // iPrefixSize to 1.
                if (bPre)
                {
                    int newlen = 0;
                    if (bPreB[0] != 0)
                    {
                        newlen++;
                        if (bPreB[1] != 0)
                        {
                            newlen++;
                            if (bPreB[2] != 0)
                            {
                                newlen++;
                                if (bPreB[3] != 0)
                                {
                                    newlen++;
                                }
                            }
                        }
                    }
                    if (this.iPrefixSize != newlen)
                    {
                        this.iPrefixSize = newlen;
                    }
                    Program.toolSettingData.SetByteData(10006, bPreB);
                }
                if (bSuf)
                {
                    int newlen = 0;
                    if (bSufB[0] != 0)
                    {
                        newlen++;
                        if (bSufB[1] != 0)
                        {
                            newlen++;
                            if (bSufB[2] != 0)
                            {
                                newlen++;
                                if (bSufB[3] != 0)
                                {
                                    newlen++;
                                }
                            }
                        }
                    }
                    if (this.iSuffixSize != newlen)
                    {
                        this.iSuffixSize = newlen;
                    }
                    Program.toolSettingData.SetByteData(10007, bSufB);
                }
                // The update handler runs once for each byte processed after any change, so a
                // multi-byte write may call it several times.
                if (bPre || bSuf || bCheck)
                {
                    Program.UpdatePrefixSuffixDataHandler();
                }
            }
        }

        /// <summary>
        /// Returns the ASCII upper-case hex digit for the nibble at the given shift. For example,
        /// value 0x2A4F with shift 8 gives 0xA, which becomes 'A' (0x0A + 0x37 = 0x41).
        /// </summary>
        private byte hexchar(int value, int shift)
        {
            byte b;
            b = (byte)((value >> shift) & 0x000F);
            if (b < 10)
            {
                b += (byte)0x30;
            }
            else
            {
                b += (byte)0x37;
            }
            return b;
        }

        /// <summary>
        /// Enters boot-loader mode before queuing a fixed byte sequence ending in CR LF, so the
        /// reply already bypasses parsing. The command has id -1, timeout 0 and no retries, so the
        /// worker ends it on the first pass that finds no buffered bytes.
        /// </summary>
        public void SerialPBootModeStart()
        {
            bBootLoaderMode = true;
            SerialSendByteBuffer(new byte[] { 0x5E, 0x69, 0x6E, 0x66, 0x6F, CODE_CR, CODE_LF});
        }
        /// <summary>
        /// Reopening is done over serial.
        /// </summary>
        public void SerialPBootModeEnd()
        {
            // The flag is cleared between the close and the reopen, so the new worker starts in
            // normal reply mode.
            PortClose();
            bBootLoaderMode = false;
            PortOpen((int)Const.PORTTYPE.SERIAL);
        }

        /// <summary>
        /// Queues raw bytes as an id -1 command with no prefix, suffix or checksum and no reply
        /// expected: timeout 0 and no retries. The return value is read right after enqueuing, so
        /// the worker may already have taken part of the queue. Nothing is queued and 0 is returned
        /// while the link is closed.
        /// </summary>
        public int SerialSendByteBuffer(byte[] buf)
        {
            int queuedBytes = 0;

            if (IsOpen() == true)
            {
                SendCmdT send = new SendCmdT();
                send.id = -1;
                send.data = buf;
                send.timeout = 0;
                send.retrycount = 0;
                send.done = false;
                SendCommand(send);
                queuedBytes = _sendq_bytecnt;      // total length of all unsent commands in the queue
            }
            return queuedBytes;
        }

        /// <summary>
        /// Builds a frame from the prefix, the opcode text from Program.FindCommandInfo, the data,
        /// an optional two-character checksum and the suffix. The id, timeout and retry count are
        /// copied from the same record. Prefix and suffix contribute their leading non-zero bytes,
        /// up to four, and a null array contributes none. If the command is not enabled, the
        /// default SendCmdT comes back: id 0, data null, timeout 0, no retries, done false.
        /// </summary>
        public SendCmdT MakeSendCommand(int id, byte[] prefix, byte[] suffix, byte[] data, bool checksum = false)
        {
            Program.CommandInfo info = Program.FindCommandInfo(id);
            SendCmdT cmd = new SendCmdT();
            if (info.enable)
            {
                string op = info.command0;
                int len = op.Length;
                int prelen = 0;
                int suflen = 0;
                if (prefix != null && prefix.Count() > 0 && prefix[0] != 0)
                {
                    prelen++;
                    if (prefix.Count() > 1 && prefix[1] != 0)
                    {
                        prelen++;
                        if (prefix.Count() > 2 && prefix[2] != 0)
                        {
                            prelen++;
                            if (prefix.Count() > 3 && prefix[3] != 0)
                            {
                                prelen++;
                            }
                        }
                    }
                }
                if (suffix != null && suffix.Count() > 0 && suffix[0] != 0)
                {
                    suflen++;
                    if (suffix.Count() > 1 && suffix[1] != 0)
                    {
                        suflen++;
                        if (suffix.Count() > 2 && suffix[2] != 0)
                        {
                            suflen++;
                            if (suffix.Count() > 3 && suffix[3] != 0)
                            {
                                suflen++;
                            }
                        }
                    }
                }
                if (data != null)
                {
                    len += data.Length;
                }
                if (prefix != null)
                {
                    len += prelen;
                }
                if (suffix != null)
                {
                    len += suflen;
                }
                if (checksum)
                {
                    len += 2;
                }
                byte[] buf = null;
                buf = new byte[len];
                int buflen = 0;

                if (prefix != null && prefix.Count() > 0 && prefix[0] != 0)
                {
                    buf[buflen++] = prefix[0];
                    if (prefix.Count() > 1 && prefix[1] != 0)
                    {
                        buf[buflen++] = prefix[1];
                        if (prefix.Count() > 2 && prefix[2] != 0)
                        {
                            buf[buflen++] = prefix[2];
                            if (prefix.Count() > 3 && prefix[3] != 0)
                            {
                                buf[buflen++] = prefix[3];
                            }
                        }
                    }
                }
                foreach (char ch in op)
                {
                    // Each opcode character is cast to a byte, which keeps its low 8 bits.
                    buf[buflen++] = (byte)ch;
                }
                if (data != null)
                {
                    foreach (byte b in data)
                    {
                        buf[buflen++] = b;
                    }
                }
                // The checksum covers everything written so far, prefix included. The 16-bit sum
                // is negated in two's complement, and its low byte is written as two upper-case
                // hex digits. Example: a sum of 0x01A3 gives ~0x01A3 + 1 = 0xFE5D, so the
                // characters '5' and 'D' are appended.
                if (checksum)
                {
                    ushort usum = 0;
                    for (int i = 0; i < buflen; i++)
                    {
                        // ushort addition wraps at 0x10000, which does not matter because only the
                        // low byte is used.
                        usum += buf[i];
                    }
                    usum = (ushort)~usum;
                    usum += 1;
                    buf[buflen++] = hexchar(usum, 4);
                    buf[buflen++] = hexchar(usum, 0);
                }
                if (suffix != null && suffix.Count() > 0 && suffix[0] != 0)
                {
                    buf[buflen++] = suffix[0];
                    if (suffix.Count() > 1 && suffix[1] != 0)
                    {
                        buf[buflen++] = suffix[1];
                        if (suffix.Count() > 2 && suffix[2] != 0)
                        {
                            buf[buflen++] = suffix[2];
                            if (suffix.Count() > 3 && suffix[3] != 0)
                            {
                                buf[buflen++] = suffix[3];
                            }
                        }
                    }
                }
                cmd.id = info.id;
                cmd.data = buf;
                cmd.timeout = info.timeout;
                cmd.retrycount = info.retry;
                cmd.done = false;
            }
            return cmd;
        }
        /// <summary>
        /// Passes the stored prefix (setting 10006) and suffix (setting 10007) when the flags are
        /// set, or null otherwise, to the array overload.
        /// </summary>
        public SendCmdT MakeSendCommand(int id, bool prefix, bool suffix, byte[] data, bool checksum = false)
        {
            byte[] pre = null, suf = null;
            if (prefix)
            {
                pre = Program.toolSettingData.GetByteData(10006);
            }
            if (suffix)
            {
                suf = Program.toolSettingData.GetByteData(10007);
            }
            return MakeSendCommand(id, pre, suf, data, checksum);
        }
        /// <summary>
        /// Returns setting 0x220 if a value for it has been received, otherwise -1.
        /// </summary>
        private int getreadtable()
        {
            if (Program.settingData.isReceive(0x220))
            {
                return Program.settingData.GetSettingData(0x220);
            }
            return -1;
        }
        /// <summary>
        /// Main entry for sending a command by id. It waits for any auto-save, builds the frame,
        /// prepares the result view and mode flags for the id, and queues the frame for the worker.
        /// STOP is the exception: StopCommand sends it at once.
        /// </summary>
        public void SendCommand(int id, byte[] data = null, bool MonitorSend = false, byte[] pre = null, byte[] suf = null, bool checksum = false)
        {
            Program.GetMainForm().WaitAutoSave();

            SendCmdT cmd;
            // With MonitorSend, the caller's prefix, suffix and checksum flag are used as given.
            // Otherwise the stored framing is used without a checksum, because !MonitorSend is
            // always true in this branch.
            if (MonitorSend)
            {
                cmd = MakeSendCommand(id, pre, suf, data, checksum);
            }
            else
            {
                cmd = MakeSendCommand(id, !MonitorSend, !MonitorSend, data);
            }

            switch (id)
            {
                case (int)Const.CMD.READ:
                case (int)Const.CMD.READ2:
                case (int)Const.CMD.TRGSTART:
                case (int)Const.CMD.TRGSTOP:
                case (int)Const.CMD.READ3:
                case (int)Const.CMD.VER:
                case (int)Const.CMD.BVER:
                    // READ2 leaves ReadParamNum unchanged. For the other ids, no data takes the
                    // value from getreadtable, and data is parsed as an ASCII integer; text that
                    // does not parse, such as "1a", leaves the previous value in place.
                    if ((int)Const.CMD.READ2 != id)
                    {
                        if (null == data)
                        {
                            Program.ReadParamNum = getreadtable();
                        }
                        else
                        {
                            string s = Encoding.ASCII.GetString(data);
                            try
                            {
                                Program.ReadParamNum = int.Parse(s);
                            }
                            catch
                            {
                            }
                        }
                    }
                    Program.GetMainForm().SetResultTab((int)Const.RESULTTAB.READ);
                    Program.ResultClear();
                    break;
                case (int)Const.CMD.LOT:
                case (int)Const.CMD.LOTA:
                case (int)Const.CMD.LOTS:
                    Program.GetMainForm().SetResultTab((int)Const.RESULTTAB.TUNE);
                    Program.TuneLogClear();
                    // From here the worker streams every received byte to the tune-log handler and
                    // never completes this command from a reply; StopCommand or PortClose clears
                    // the mode.
                    m_tunelogmode = true;
                    break;

                case (int)Const.CMD.SUPA:
                    // The three SUP cases differ only in mode value and result tab. No data sets
                    // ReadParamNum to -1 instead of reading the table.
                    m_supmode = (int)Const.SUPMODE.SUPA;
                    if (null == data)
                    {
                        Program.ReadParamNum = -1;
                    }
                    else
                    {
                        string s = Encoding.ASCII.GetString(data);
                        try
                        {
                            Program.ReadParamNum = int.Parse(s);
                        }
                        catch
                        {
                        }
                    }
                    Program.GetMainForm().SetResultTab((int)Const.RESULTTAB.SUP1);
                    break;
                case (int)Const.CMD.SUPB:
                    m_supmode = (int)Const.SUPMODE.SUPB;
                    if (null == data)
                    {
                        Program.ReadParamNum = -1;
                    }
                    else
                    {
                        string s = Encoding.ASCII.GetString(data);
                        try
                        {
                            Program.ReadParamNum = int.Parse(s);
                        }
                        catch
                        {
                        }
                    }
                    Program.GetMainForm().SetResultTab((int)Const.RESULTTAB.SUP2);
                    break;
                case (int)Const.CMD.SUPC:
                    m_supmode = (int)Const.SUPMODE.SUPC;
                    if (null == data)
                    {
                        Program.ReadParamNum = -1;
                    }
                    else
                    {
                        string s = Encoding.ASCII.GetString(data);
                        try
                        {
                            Program.ReadParamNum = int.Parse(s);
                        }
                        catch
                        {
                        }
                    }
                    Program.GetMainForm().SetResultTab((int)Const.RESULTTAB.SUP3);
                    break;

                case (int)Const.CMD.STOP:
                    // STOP returns before queuing, so the frame built above is not used;
                    // StopCommand clears the queue and sends its own STOP directly.
                    StopCommand();
                    return;

                case (int)Const.CMD.RESET:
                    Program.ResetStart();
                    break;
                case(int)Const.CMD.INIT:
                    // Marks an initialisation as pending, so its OK, its NG or any other reply is
                    // reported to Program.InitEnd through InitCommandEnd.
                    m_bInitializing = true;
                    Program.InitStart();
                    break;
            }
            SendCommand(cmd);
        }
        /// <summary>
        /// Sends a command immediately on the caller's thread with the stored framing and no
        /// checksum. It bypasses sendq and the worker, so no reply is awaited and no timeout or
        /// retry applies.
        /// </summary>
        public void SendCommandDirect(int id)
        {
            SendCmdT cmd = MakeSendCommand(id, true, true, null, false);
            SendScannerDirect(cmd.data);
        }


        /// <summary>
        /// Queues a command under the sendq lock, adds its length to the byte count and wakes the
        /// worker. cmd.data must not be null, because its length is read.
        /// </summary>
        private void SendCommand(SendCmdT cmd)
        {
            Monitor.Enter(sendq);
            sendq.Enqueue(cmd);
            _sendq_bytecnt += cmd.data.Length;
            Monitor.Exit(sendq);
            semPost();
        }
        /// <summary>
        /// Queues a single-byte read: the address as four upper-case hex digits followed by the
        /// byte 0x78, with the stored framing and a checksum when setting 10008 is 1. Example:
        /// address 0x0B80 gives "0B80" then 0x78. Nothing is queued while the link is closed.
        /// </summary>
        public void SerialGcommandSend(UInt16 addr)
        {
            if (IsOpen() == true)
            {
                bool bchecksum = false;
                if (Program.toolSettingData.GetIntData(10008) == 1)
                {
                    bchecksum = true;
                }
                byte[] buf = new byte[5];
                int buflen = 0;
                buf[buflen++] = hexchar(addr, 12);
                buf[buflen++] = hexchar(addr, 8);
                buf[buflen++] = hexchar(addr, 4);
                buf[buflen++] = hexchar(addr, 0);
                buf[buflen++] = 0x78;

                SendCommand(MakeSendCommand((int)Const.CMD.GCMD, true, true, buf, bchecksum));
            }
        }
        /// <summary>
        /// Block read of len bytes from addr; outside 1 to 256, or while the link is closed,
        /// nothing is queued. The count goes out as two hex digits of its low byte, so 256 is sent
        /// as "00": (256 &gt;&gt; 4) &amp; 0xF and 256 &amp; 0xF are both 0. The reply parser maps
        /// a count of 0 back to 256.
        /// </summary>
        public void SerialGcommandSend(UInt16 addr, int len)
        {
            if (IsOpen() == true && 0 < len && len <= 256)
            {
                bool bchecksum = false;
                if (Program.toolSettingData.GetIntData(10008) == 1)
                {
                    bchecksum = true;
                }
                byte[] buf = new byte[7];
                int buflen = 0;
                buf[buflen++] = hexchar(addr, 12);
                buf[buflen++] = hexchar(addr, 8);
                buf[buflen++] = hexchar(addr, 4);
                buf[buflen++] = hexchar(addr, 0);
                buf[buflen++] = (byte)('b');
                
                buf[buflen++] = hexchar(len, 4);
                buf[buflen++] = hexchar(len, 0);

                SendCommand(MakeSendCommand((int)Const.CMD.GCMD, true, true, buf, bchecksum));
            }
        }
        /// <summary>
        /// Single-byte write: four address digits, the byte 0x78 and the value as two hex digits.
        /// Example: address 0x0302 with value 0x5A gives "0302", 0x78, "5A".
        /// </summary>
        public void SerialScommandSend(UInt16 addr, byte data)
        {
            if (IsOpen() == true)
            {
                int len = 7;
                bool bchecksum = false;
                if (Program.toolSettingData.GetIntData(10008) == 1)
                {
                    bchecksum = true;
                }
                byte[] buf = new byte[len];
                int buflen = 0;
                buf[buflen++] = hexchar(addr, 12);
                buf[buflen++] = hexchar(addr, 8);
                buf[buflen++] = hexchar(addr, 4);
                buf[buflen++] = hexchar(addr, 0);
                buf[buflen++] = 0x78;
                buf[buflen++] = hexchar(data, 4);
                buf[buflen++] = hexchar(data, 0);

                SendCommand(MakeSendCommand((int)Const.CMD.SCMD, true, true, buf, bchecksum));
            }
        }
        /// <summary>
        /// Block write of len bytes, 1 to 255 here, one less than a block read allows. The body is
        /// 7 + 2 * len bytes: four address digits, 'b', two count digits and two digits per data
        /// byte, so len 3 gives 13 bytes. data must hold at least len bytes.
        /// </summary>
        public void SerialScommandSend(UInt16 addr, int len, byte[] data)
        {
            if (IsOpen() == true && 0 < len && len < 256)
            {
                bool bchecksum = false;
                if (Program.toolSettingData.GetIntData(10008) == 1)
                {
                    bchecksum = true;
                }
                byte[] buf = new byte[len * 2 + 7];
                int buflen = 0;
                buf[buflen++] = hexchar(addr, 12);
                buf[buflen++] = hexchar(addr, 8);
                buf[buflen++] = hexchar(addr, 4);
                buf[buflen++] = hexchar(addr, 0);
                buf[buflen++] = (byte)('b');

                buf[buflen++] = hexchar((ushort)len, 4);
                buf[buflen++] = hexchar((ushort)len, 0);
                for (int i = 0; i < len; i++)
                {
                    buf[buflen++] = hexchar(data[i], 4);
                    buf[buflen++] = hexchar(data[i], 0);
                }
                SendCommand(MakeSendCommand((int)Const.CMD.SCMD, true, true, buf, bchecksum));
            }
        }
        /// <summary>
        /// Transmits currentCmd, from the worker or from a retry. Image commands first switch
        /// ReceiveData to direct hand-off unless m_imagediva is set, choose the bitmap flag and
        /// start the image timer. The send time is then recorded for the command timeout, and on
        /// serial links the frame can be paced byte by byte.
        /// </summary>
        private void SendScanner(bool retry = false)
        {
            switch (currentCmd.id)
            {
                case (int)Const.CMD.SIMAGE:
                    m_isbmp = false;
                    m_imagemode = !m_imagediva;
                    Program.StartImageTimer(false, 0);
                    break;
                case (int)Const.CMD.SSIMAGE:
                case (int)Const.CMD.SSIMAGE1:
                case (int)Const.CMD.SSIMAGE2:
                case (int)Const.CMD.SSIMAGE3:
                case (int)Const.CMD.SIMAGE3:
                    m_isbmp = false;
                    m_imagemode = !m_imagediva;
                    Program.StartImageTimer(false, 16);
                    break;
                case (int)Const.CMD.GIMAGE:
                    m_isbmp = true;
                    m_imagemode = !m_imagediva;
                    Program.StartImageTimer(true, 0);
                    break;
                case (int)Const.CMD.SGIMAGE:
                    m_isbmp = true;
                    m_imagemode = !m_imagediva;
                    Program.StartImageTimer(true, 16);
                    break;
                case (int)Const.CMD.IIMAGE:
                    m_isbmp = true;
                    m_imagemode = !m_imagediva;
                    Program.StartImageTimer(true, 0);
                    break;
                case (int)Const.CMD.SIMAGE2:
                    m_isbmp = false;
                    m_imagemode = !m_imagediva;
                    Program.StartImageTimer(false, 0);
                    break;
                // IGDIVA only sets m_imagediva. The image commands that follow keep m_imagemode
                // off, so their data goes through recvbuf and the normal parser until
                // ImageModeEnd.
                case (int)Const.CMD.IGDIVA:
                    m_imagediva = true;
                    break;
            }

            // to monitor
            if (!bBootLoaderMode || Program.toolSettingData.GetIntData(10602) == 1)
            {
                OnMonitorData(currentCmd.data, true);
            }
            // Every send, retries included, restarts the command timeout measured in ThreadCOM.
            _msec_cmdsend = stopwatch.ElapsedMilliseconds;

            if (m_porttype == (int)Const.PORTTYPE.SERIAL)
            {
                // When setting 10016 is positive, each byte goes out alone and is followed by a
                // wait of that many milliseconds. A 20-byte frame at 5 ms therefore takes at least
                // 100 ms, and ThreadCOMwait returns early if the worker is stopping.
                int dwait = Program.toolSettingData.GetIntData(10016);
                if (dwait > 0)
                {
                    byte[] btmp = new byte[1];
                    foreach (byte b in currentCmd.data)
                    {
                        btmp[0] = b;
                        m_trans.serialSend(btmp);
                        ThreadCOMwait(dwait);
                    }
                }
                else
                {
                    m_trans.serialSend(currentCmd.data);
                }
            }
            else if (m_porttype == (int)Const.PORTTYPE.TCPIP)
            {
                m_trans.tcpSend(currentCmd.data);
            }
            else if (m_porttype == (int)WB2FSupportTool.Const.PORTTYPE.UDPIP)
            {
                m_trans.udpSend(currentCmd.data);
            }

            Trace.WriteLine(string.Format("{0} ST   {1}", Environment.TickCount.ToString(), Encoding.ASCII.GetString(currentCmd.data)));
        }

        /// <summary>
        /// Same transmission as SendScanner, but always logged, without byte pacing, and without
        /// touching the send time or mode flags.
        /// </summary>
        private void SendScannerDirect(byte[] data)
        {

            // to monitor
            OnMonitorData(data, true);

            if (m_porttype == (int)Const.PORTTYPE.SERIAL)
            {
                m_trans.serialSend(data);
            }
            else if (m_porttype == (int)Const.PORTTYPE.TCPIP)
            {
                m_trans.tcpSend(data);
            }
            else if (m_porttype == (int)WB2FSupportTool.Const.PORTTYPE.UDPIP)
            {
                m_trans.udpSend(data);
            }
        }

        /// <summary>
        /// Resets the stored framing to the defaults and sets the cached sizes to their leading
        /// non-zero counts, 1 and 2. Everything happens under the sendq lock, so the worker cannot
        /// dequeue and SendCommand cannot enqueue while these change. The update handler runs after
        /// the lock is released.
        /// </summary>
        public void SerialPrefixSuffixChecksumInit()
        {
            byte[] pre = new byte[] { 0x5E, 0x00, 0x00, 0x00 };
            byte[] suf = new byte[] { CODE_CR, CODE_LF, 0x00, 0x00 };
            Monitor.Enter(sendq);
            Program.toolSettingData.SetByteData(10006, pre);
            iPrefixSize = 1;
            Program.toolSettingData.SetByteData(10007, suf);
            iSuffixSize = 2;
            Program.toolSettingData.SetIntData(10008, 0);
            Monitor.Exit(sendq);
            Program.UpdatePrefixSuffixDataHandler();
        }

        /// <summary>
        /// Hands all buffered bytes to the tune-log handler and empties the buffer. The handler
        /// runs outside the lock, so ReceiveData can keep appending meanwhile.
        /// </summary>
        private void PutTuneLogData(byte[] buf, int cnt)
        {
            Monitor.Enter(recvbuf);
            // The count is read again under the lock, so bytes that ReceiveData appended since the
            // caller read it are handed on too, not cleared unread.
            cnt = _recv_bytecnt;
            byte[] dat = new byte[cnt];
            Buffer.BlockCopy(buf, 0, dat, 0, cnt);
            _recv_bytecnt = 0;
            Monitor.Exit(recvbuf);
            Program.TuneLogDataHadler(dat);
        }

        /// <summary>
        /// Same hand-off as PutTuneLogData, for the SUP stream, passing the active SUP variant. The
        /// cnt argument is likewise replaced by the count read under the lock.
        /// </summary>
        private void PutSupData(byte[] buf, int cnt)
        {
            Monitor.Enter(recvbuf);
            cnt = _recv_bytecnt;
            byte[] dat = new byte[cnt];
            Buffer.BlockCopy(buf, 0, dat, 0, cnt);
            _recv_bytecnt = 0;
            Monitor.Exit(recvbuf);
            Program.SupDataHadler(m_supmode, dat);
        }

        /// <summary>
        /// Discards anything buffered in recvbuf and passes the incoming chunk itself to the image
        /// handler, on the thread that called ReceiveData.
        /// </summary>
        private void PutImageData(byte[] buf, int cnt)
        {
            Monitor.Enter(recvbuf);
            _recv_bytecnt = 0;
            Monitor.Exit(recvbuf);
            Program.ImageDataHadler(m_isbmp, buf);
        }

        /// <summary>
        /// Stores reply bytes into the setting data at consecutive addresses from the read's start
        /// address, then sends the next queued read. Only a matched reply gets here, so a
        /// mismatched or malformed reply stops the read chain without sending another read.
        /// </summary>
        private void RecvByteG(byte[] data)
        {
            for (Int32 i = 0; i < data.Length; i++)
            {
                Program.settingData.SetSettingData(gCommandInfo.addr + i, data[i]);
            }
            GcommandSend();
        }

        /// <summary>
        /// Parses the buffered reply for currentCmd and returns whether the command is finished;
        /// the worker stores the result in currentCmd.done. An OK or NG marker is handled first,
        /// and other frames are dispatched by command id. An empty buffer means the command timed
        /// out. DIRT and DIRP return false, so the worker keeps waiting for more frames.
        /// </summary>
        private bool PutReceiveData()
        {
            bool result = true;
            if (0 < _recv_bytecnt)
            {
                Monitor.Enter(recvbuf);
                byte[] buf = new byte[_recv_bytecnt];
                Buffer.BlockCopy(recvbuf, 0, buf, 0, _recv_bytecnt);
                _recv_bytecnt = 0;
                Monitor.Exit(recvbuf);

                // In boot-loader mode the bytes go raw to the form and the command counts as done,
                // skipping all parsing and InitCommandEnd.
                if (bBootLoaderMode)
                {
                    Program.GetMainForm().SetBootLoaderRecvData(buf);
                    return result;
                }

                Trace.WriteLine(string.Format("{0} XR   {1}", Environment.TickCount.ToString(), Encoding.ASCII.GetString(buf)));

                // Scans for an "OK-" or "NG-" marker followed by two hex digits anywhere in the
                // frame, not only at its start, so a prefix of any length in front of the reply
                // does not hide it. The bound of Length - 4 keeps buf[i + 4] in range. A hit ends
                // parsing at once, so the command-specific switch below never sees that frame.
                for (int i = 0; i < buf.Length - 4; i++)
                {
                    Int32 ibyte1 = Program.checkhex(buf[i + 3]);
                    Int32 ibyte2 = Program.checkhex(buf[i + 4]);
                    if ((buf[i] == 'O') && (buf[i + 1] == 'K') && (buf[i + 2] == '-') && (0 <= ibyte1) && (0 <= ibyte2))
                    {
                        RecvOK(ibyte1 * 16 + ibyte2);
                        return result;
                    }
                    if ((buf[i] == 'N') && (buf[i + 1] == 'G') && (buf[i + 2] == '-') && (0 <= ibyte1) && (0 <= ibyte2))
                    {
                        result = RecvNG(ibyte1 * 16 + ibyte2);
                        return result;
                    }
                }
                // This switch is reached only when no OK/NG marker was found. A frame for an id
                // not listed here gets no handler but still counts as done.
                switch (currentCmd.id)
                {
                    case (int)Const.CMD.COMGET:
                        {
                            // The parsed result replaces any earlier one; it is null if the reply
                            // does not contain the 50-character layout.
                            comgetres = ComgetParse(buf);
                        }
                        break;
                    case (int)Const.CMD.GET:
                        {
                            // The suffix length is taken from setting 10007. Printable ASCII from
                            // the checkPrefix index up to the suffix forms the firmware version
                            // text, so CR, LF and other control bytes inside are dropped.
                            Int32 index = Program.checkPrefix(buf, 0);
                            if (index >= 0)
                            {

                                int slen = 0;
                                byte[] suf = Program.toolSettingData.GetByteData(10007);
                                if (suf[0] != 0)
                                {
                                    slen = 1;
                                }
                                if (slen == 1 && suf[1] != 0)
                                {
                                    slen = 2;
                                }
                                if (slen == 2 && suf[2] != 0)
                                {
                                    slen = 3;
                                }
                                if (slen == 3 && suf[3] != 0)
                                {
                                    slen = 4;
                                }

                                string fwver = "";
                                for (int i = index; i < buf.Length - slen; i++)
                                {
                                    if ((buf[i] >= 0x20 && buf[i] <= 0x7E))
                                    {
                                        fwver += (char)buf[i];
                                    }
                                }
                                Program.CollectFWVer(fwver);
                            }
                        }
                        break;
                    case (int)Const.CMD.GCMD:
                        {
                            Int32 index = Program.checkPrefix(buf, 0);
                            if (index != -1)
                            {
                                // A single-byte read reply, counted from the checkPrefix index:
                                // 'g', four address hex digits, 'x', then two hex digits of the
                                // value. Example: with 0x0B80 in flight, "g0B80x3C" has digits 3
                                // and C, combined as 3 * 16 + 12, so 0x3C is stored at 0x0B80.
                                if (buf.Length > (index + 7) && buf[index] == (byte)('g') && buf[index + 5] == (byte)('x'))     // getm
                                {
                                    Int32 iA3 = Program.checkhex(buf[index + 1]);
                                    Int32 iA2 = Program.checkhex(buf[index + 2]);
                                    Int32 iA1 = Program.checkhex(buf[index + 3]);
                                    Int32 iA0 = Program.checkhex(buf[index + 4]);
                                    Int32 il = Program.checkhex(buf[index + 6]);
                                    Int32 ir = Program.checkhex(buf[index + 7]);
                                    // A non-hex address digit returns at once with true, which
                                    // skips OnReciveData and InitCommandEnd.
                                    if ((iA3 < 0) || (iA2 < 0) || (iA1 < 0) || (iA0 < 0)) return result;
                                    Int32 iaddr = (iA3 << 12) + (iA2 << 8) + (iA1 << 4) + iA0;
                                    if (buf[index] == (byte)('g') && gCommandInfo.addr == iaddr && buf[index + 5] == (byte)('x') && (0 <= il) && (0 <= ir))
                                    {
                                        byte val = (byte)(il * 16 + ir);
                                        RecvByteG(new byte[] { val });
                                    }
                                }
                                // A block read reply: 'g', address, 'b', a two-digit count where
                                // 00 means 256, then two hex digits per byte from index + 8. Each
                                // break below leaves the switch without storing anything: a count
                                // that differs from the request, a frame shorter than index + 8 +
                                // 2 * count, or a non-hex data digit. Example: for 2 bytes at
                                // 0x0100, "g0100b021A2B" stores 0x1A at 0x0100 and 0x2B at 0x0101.
                                if (buf.Length > (index + 7) && buf[index] == (byte)('g') && buf[index + 5] == (byte)('b'))      // gets
                                {
                                    Int32 iA3 = Program.checkhex(buf[index + 1]);
                                    Int32 iA2 = Program.checkhex(buf[index + 2]);
                                    Int32 iA1 = Program.checkhex(buf[index + 3]);
                                    Int32 iA0 = Program.checkhex(buf[index + 4]);
                                    Int32 il = Program.checkhex(buf[index + 6]);
                                    Int32 ir = Program.checkhex(buf[index + 7]);
                                    if ((iA3 < 0) || (iA2 < 0) || (iA1 < 0) || (iA0 < 0)) return result;
                                    Int32 iaddr = (iA3 << 12) + (iA2 << 8) + (iA1 << 4) + iA0;
                                    if (buf[index] == (byte)('g') && gCommandInfo.addr == iaddr && buf[index + 5] == (byte)('b') && (0 <= il) && (0 <= ir))
                                    {
                                        int len = il * 16 + ir;
                                        if (len == 0) len = 256;
                                        if (gCommandInfo.len != len) break;
                                        if (buf.Length < index + 8 + len * 2) break;
                                        index += 8;
                                        byte[] gs = new byte[len];
                                        int i;
                                        for (i = 0; i < len; i++)
                                        {
                                            il = Program.checkhex(buf[index + i * 2]);
                                            ir = Program.checkhex(buf[index + i * 2 + 1]);
                                            if (il < 0) break;
                                            if (ir < 0) break;
                                            gs[i] = (byte)(il * 16 + ir);
                                        }
                                        if (i < len)
                                        {
                                            break;
                                        }

                                        RecvByteG(gs);
                                    }
                                }

                            }
                        }
                        break;
                    case (int)Const.CMD.READ:
                    case (int)Const.CMD.READ2:
                    case (int)Const.CMD.TRGSTART:
                    case (int)Const.CMD.TRGSTOP:
                    case (int)Const.CMD.READ3:
                    case (int)Const.CMD.VER:
                    case (int)Const.CMD.BVER:
                        // The read family passes the whole frame and its id to the result handler,
                        // which receives the id to tell them apart.
                        ReceiveGetCommand(buf, currentCmd.id);
                        break;
                    case (int)Const.CMD.IGDIVA2:
                        ReceiveIgDiva(buf, currentCmd.id);
                        break;
                    case (int)Const.CMD.GTADIVA:
                        ReceiveGtaDiva(buf, currentCmd.id);
                        break;
                    case (int)Const.CMD.GTBDIVA:
                        ReceiveGtbDiva(buf, currentCmd.id);
                        break;
                    case (int)Const.CMD.IGINF:
                        ReceiveIgInfo(buf, currentCmd.id);
                        break;
                    case (int)Const.CMD.GTAINF:
                        ReceiveGtaInfo(buf, currentCmd.id);
                        // Set after the info reply. From then on it affects only monitor logging
                        // in ReceiveData, until ImageModeEnd clears it.
                        m_fsdiva = true;
                        break;
                    case (int)Const.CMD.GTBINF:
                        ReceiveGtbInfo(buf, currentCmd.id);
                        m_fsdiva = true;
                        break;
                    case (int)Const.CMD.DIRT:
                        // Returning false keeps currentCmd open, so later frames of the listing
                        // still reach ReceiveDirData. The listing ends through an NG, through the
                        // command timeout handling, or through a close.
                        result = false; // important !!!
                        ReceiveDirData(buf, true);
                        break;
                    case (int)Const.CMD.DIRP:
                        result = false;
                        ReceiveDirData(buf, false);
                        break;
                    case (int)Const.CMD.DIRT2:
                        // DIRT2 and DIRP2 use the same handler but finish after one frame.
                        result = true; // important !!!
                        ReceiveDirData(buf, true);
                        break;
                    case (int)Const.CMD.DIRP2:
                        result = true;
                        ReceiveDirData(buf, false);
                        break;
                    case (int)Const.CMD.SPCT:
                        ReceiveSpcData(buf, true);
                        // These cases set done directly as well; the worker then overwrites it
                        // with the true returned here.
                        currentCmd.done = true;
                        break;
                    case (int)Const.CMD.SPCP:
                        ReceiveSpcData(buf, false);
                        currentCmd.done = true;
                        break;
                    case (int)Const.CMD.BLKT:
                        ReceiveBlkData(buf, true);
                        currentCmd.done = true;
                        break;
                    case (int)Const.CMD.BLKP:
                        ReceiveBlkData(buf, false);
                        currentCmd.done = true;
                        break;
                }
                OnReciveData(buf, 0);
            }
            else
            {
                // An empty buffer means the command timeout was reached, and the read-family
                // commands report that timeout to the results view.
                switch (currentCmd.id)
                {
                    case (int)Const.CMD.READ:
                    case (int)Const.CMD.READ2:
                    case (int)Const.CMD.TRGSTART:
                    case (int)Const.CMD.TRGSTOP:
                    case (int)Const.CMD.READ3:
                    case (int)Const.CMD.VER:
                    case (int)Const.CMD.BVER:
                        Program.ResultDataTimeout();
                        break;
                }
                OnReciveData(null, -1);
            }
            // Runs on every path that gets this far, with or without bytes, so a pending INIT that
            // received anything other than OK/NG is reported as failed. OK and NG return earlier
            // and report through RecvOK and RecvNG.
            InitCommandEnd(false);
            return result;
        }

        /// <summary>
        /// This and the other Receive* methods below pass the frame unchanged to Program. They are
        /// called only from PutReceiveData, so the handlers run on the worker thread.
        /// </summary>
        private void ReceiveSpcData(byte[] data, bool istemp)
        {
            Program.ReceiveSpcDataHandler(data, istemp);
        }
        private void ReceiveBlkData(byte[] data, bool istemp)
        {
            Program.ReceiveBlkDataHandler(data, istemp);
        }
        private void ReceiveDirData(byte[] data, bool istemp)
        {
            Program.ReceiveDirDataHandler(data, istemp);
        }
        private void ReceiveGetCommand(byte[] data, int cmdid)
        {
            Program.ResultDataHandler(data, cmdid);
        }
        private void ReceiveIgInfo(byte[] data, int cmdid)
        {
            Program.IgInfoHandler(data, cmdid);
        }
        private void ReceiveGtaInfo(byte[] data, int cmdid)
        {
            Program.GtaInfoHandler(data, cmdid);
        }
        private void ReceiveGtbInfo(byte[] data, int cmdid)
        {
            Program.GtbInfoHandler(data, cmdid);
        }
        private void ReceiveIgDiva(byte[] data, int cmdid)
        {
            Program.ReceiveIgDivaHandler(data, cmdid);
        }
        private void ReceiveGtaDiva(byte[] data, int cmdid)
        {
            Program.ReceiveGtaDivaHandler(data, cmdid);
        }
        private void ReceiveGtbDiva(byte[] data, int cmdid)
        {
            Program.ReceiveGtbDivaHandler(data, cmdid);
        }

        private int GetCharTimeout()
        {
            return m_chartimeout;
        }
        /// <summary>
        /// Decides whether recvbuf holds a complete reply. A lone ACK or NAK byte is complete.
        /// Otherwise the buffer needs at least iPrefixSize + iSuffixSize bytes, must start with the
        /// prefix and must end with the suffix. Only the two ends are compared, so the reply counts
        /// as complete as soon as the buffered bytes end in the suffix. With both sizes 0, any
        /// non-empty buffer is complete.
        /// </summary>
        private bool checkPrefixSuffixAckNak()
        {
            byte[] pre = Program.toolSettingData.GetByteData(10006);
            byte[] suf = Program.toolSettingData.GetByteData(10007);
            if (1 == _recv_bytecnt)
            {
                if ((CODE_ACK == recvbuf[0]) || (CODE_NAK == recvbuf[0]))
                {
                    return true;
                }
            }
            // check prefix, suffix
            if (_recv_bytecnt < iPrefixSize + iSuffixSize)
            {
                // Example: with prefix size 1 and suffix CR LF, a 2-byte buffer is too short and
                // waits for more bytes or the character timeout.
                return false;
            }
            if (0 < iPrefixSize)
            {
                if (recvbuf[0] != pre[0])
                {
                    return false;
                }
            }
            if (1 < iPrefixSize)
            {
                if (recvbuf[1] != pre[1])
                {
                    return false;
                }
            }
            if (2 < iPrefixSize)
            {
                if (recvbuf[2] != pre[2])
                {
                    return false;
                }
            }
            if (3 < iPrefixSize)
            {
                if (recvbuf[3] != pre[3])
                {
                    return false;
                }
            }
            // i is where the suffix should start: with 10 bytes buffered and a 2-byte suffix, it
            // is 8.
            int i = _recv_bytecnt - iSuffixSize;
            if (0 < iSuffixSize)
            {
                if (recvbuf[i + 0] != suf[0])
                {
                    return false;
                }
            }
            if (1 < iSuffixSize)
            {
                if (recvbuf[i + 1] != suf[1])
                {
                    return false;
                }
            }
            if (2 < iSuffixSize)
            {
                if (recvbuf[i + 2] != suf[2])
                {
                    return false;
                }
            }
            if (3 < iSuffixSize)
            {
                if (recvbuf[i + 3] != suf[3])
                {
                    return false;
                }
            }
            return true;
        }

        private void OpenComplete()
        {
            stopwatch.Reset();
            stopwatch.Start();
        }
        /// <summary>
        /// Worker loop. Each pass waits up to one second for a post. It then starts the next queued
        /// command if currentCmd is done; otherwise it streams bytes in a streaming mode, parses a
        /// complete reply, waits on a partial one, or checks an empty buffer against the command
        /// timeout. Timeouts are checked only when the loop wakes, so without incoming bytes they
        /// can be noticed up to about one second late.
        /// </summary>
        private void ThreadCOM()
        {
            _msec_cmdsend = 0;
            _recv_bytecnt = 0;
            m_trans.CtsHolding();
            while (bThreadCOM)
            {
                if (bThreadCOM)
                {
                    // After a timed-out wait with commands queued, a post is left pending, so the
                    // following pass runs at once instead of waiting another second.
                    if (!semThreadCOM.WaitOne(1000))
                    {
                        Monitor.Enter(sendq);
                        if (0 < sendq.Count)
                        {
                            semPost();
                        }
                        Monitor.Exit(sendq);
                    }
                    // The queue lock is held only while dequeuing and is released on both branches
                    // before anything is sent.
                    if (currentCmd.done)
                    {
                        Monitor.Enter(sendq);
                        if (0 < sendq.Count())
                        {
                            SendCmdT cmd = sendq.Dequeue();
                            _sendq_bytecnt -= cmd.data.Count();
                            currentCmd = cmd;
                            Monitor.Exit(sendq);
                            // The buffer is emptied before sending, so leftovers from an earlier
                            // reply cannot complete the new command.
                            _recv_bytecnt = 0;
                            // Setting 10017 adds a pause, in milliseconds, before each command.
                            int dwait = Program.toolSettingData.GetIntData(10017);
                            if (dwait > 0)
                            {
                                ThreadCOMwait(dwait);
                            }
                            SendScanner();
                            // File-send mode waits for no reply: the command is done at once, and
                            // the next pass sends the next one.
                            if (bFileSendMode)
                            {
                                currentCmd.done = true;
                            }
                        }
                        else
                        {
                            Monitor.Exit(sendq);
                        }
                        // In file-send mode the worker never enters the reply branch, so received
                        // bytes are handed to the boot-loader form here.
                        if (bFileSendMode && 0 < _recv_bytecnt)
                        {
                            Monitor.Enter(recvbuf);
                            byte[] buf = new byte[_recv_bytecnt];
                            Buffer.BlockCopy(recvbuf, 0, buf, 0, _recv_bytecnt);
                            _recv_bytecnt = 0;
                            Monitor.Exit(recvbuf);
                            Program.GetMainForm().SetRecvDataBootLoader(buf);
                        }
                    }
                    else
                    {
                        // Milliseconds since the partial reply last grew and since the last send.
                        long msecNow = stopwatch.ElapsedMilliseconds;
                        long msecLastRecv = msecNow - _msec_lastrecv;
                        long msecSend = msecNow - _msec_cmdsend;
                        int recvbufcnt = _recv_bytecnt;
                        bool bCmdEnd = false;
                        // The streaming modes are checked first, in this order, and never mark the
                        // command done themselves.
                        if (m_tunelogmode)
                        {
                            if (0 < recvbufcnt)
                            {
                                PutTuneLogData(recvbuf, _recv_bytecnt);
                            }
                        }
                        else if (m_supmode >= 0)
                        {
                            if (0 < recvbufcnt)
                            {
                                PutSupData(recvbuf, _recv_bytecnt);
                            }
                        }
                        else
                        if (bBootLoaderMode && 0 < _recv_bytecnt)
                        {
                            // Boot-loader replies go raw to the form. With nothing buffered,
                            // control falls through to the command timeout check below.
                            Monitor.Enter(recvbuf);
                            byte[] buf = new byte[_recv_bytecnt];
                            Buffer.BlockCopy(recvbuf, 0, buf, 0, _recv_bytecnt);
                            _recv_bytecnt = 0;
                            Monitor.Exit(recvbuf);
                            Program.GetMainForm().SetRecvDataBootLoader(buf);
                            msecLastRecv = 0;
                        }
                        else
                        if (0 < recvbufcnt)
                        {
                            // A complete reply is parsed, and the post makes the next pass run at
                            // once, so the next queued command goes out without waiting.
                            if (checkPrefixSuffixAckNak())
                            {
                                currentCmd.done = PutReceiveData();
                                semPost();
                                _recv_first = true;
                            }
                            else
                            {
                                // The first sighting of a partial reply only records the time and
                                // the count.
                                if (_recv_first)
                                {
                                    _recv_first = false;
                                    _msec_lastrecv = msecNow;
                                    _lase_recv_bytecnt = recvbufcnt;
                                }
                                else if (((500 < msecLastRecv) && (m_porttype == (int)Const.PORTTYPE.SERIAL)) || ((2000 < msecLastRecv) && (m_porttype != (int)Const.PORTTYPE.SERIAL)))
                                {
                                    // No growth for more than 500 ms on serial, or 2000 ms on
                                    // other links, forces the partial bytes through the parser.
                                    // Example on serial: if the count last changed at 1,200 ms,
                                    // the first check after 1,700 ms parses what is there.
                                    Trace.WriteLine("***Char Recv timeout\r\n");
                                    currentCmd.done = PutReceiveData();
                                    _recv_first = true;
                                }
                                else if (recvbufcnt != _lase_recv_bytecnt)
                                {
                                    // More bytes arrived since the last check, so the character
                                    // timeout restarts.
                                    _msec_lastrecv = msecNow;
                                    _lase_recv_bytecnt = recvbufcnt;
                                }
                            }
                        }
                        else if (msecSend >= currentCmd.timeout)
                        {
                            // No bytes, and the command timeout, in stopwatch milliseconds since
                            // the last send, has been reached. The SSIMAGE commands and SIMAGE3
                            // lose their retries, and SHOT reports its own timeout and always
                            // ends.
                            Trace.WriteLine("***CMD timeout\r\n");
                            switch (currentCmd.id)
                            {
                                case (int)Const.CMD.SSIMAGE:
                                case (int)Const.CMD.SSIMAGE1:
                                case (int)Const.CMD.SSIMAGE2:
                                case (int)Const.CMD.SSIMAGE3:
                                case (int)Const.CMD.SIMAGE3:
                                    currentCmd.retrycount = 0;
                                    break;
                                case (int)Const.CMD.SHOT:
                                    SShotTimeout();
                                    bCmdEnd = true;
                                    break;
                            }

                            // Without retries left, PutReceiveData runs with an empty buffer and
                            // does the timeout reporting. Otherwise the frame is resent, which
                            // also restarts the timeout.
                            if (0 == currentCmd.retrycount)
                            {
                                PutReceiveData();
                                bCmdEnd = true;
                            }
                            else
                            {
                                currentCmd.retrycount--;
                                SendScanner(true);
                                _recv_first = true;
                            }
                        }
                        if (bCmdEnd)
                        {
                            currentCmd.done = true;
                            _recv_first = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends the next queued setting write, in single-value or block form depending on its
        /// length, or raises SendCompEvent when none is left. The first call comes from the caller
        /// and later calls come from RecvOK after each OK, so one write is in flight at a time.
        /// </summary>
        private void ScommandSend()
        {
            if (0 != queueScommandParam.Count())
            {
                sCommandInfo = queueScommandParam.Dequeue();
                if (sCommandInfo.data.Length == 1)
                {
                    SerialScommandSend((UInt16)sCommandInfo.addr, sCommandInfo.data[0]);
                }
                else
                {
                    SerialScommandSend((UInt16)sCommandInfo.addr, sCommandInfo.data.Length, sCommandInfo.data);
                }
                return;
            }
            else
            {
                SendCompEvent(new EventArgs());
            }
        }
        /// <summary>
        /// Builds write entries from the temporary setting values across all 65,536 addresses. An
        /// address takes part when Program's info mask marks it and it is modified, or whenever all
        /// is true. Consecutive addresses merge into block entries of up to 128 bytes. A gap or an
        /// address from the switch below closes the open block, and each listed address gets its
        /// own one-byte entry.
        /// </summary>
        private void MakeScommandQueue(bool all)
        {
            bool[] shouldmask = Program.GetSettingInfoMask();
            bool[] mask = shouldmask;
            for (int i = 0; i < 65536; i++)
            {
                if (shouldmask[i])
                {
                    if (Program.settingData.IsModified(i) || all)
                    {
                        mask[i] = true;
                    }
                    else
                    {
                        mask[i] = false;
                    }
                }
                else
                {
                    mask[i] = false;
                }
            }
            bool bAddrArray;
            int scanAddr;
            int RunLength;
            bAddrArray = false;
            scanAddr = 0;
            RunLength = 0;
            for (int i = 0; i < 65536; i++)
            {
                if (mask[i])
                {
                    bool canMerge = true;
                    // These addresses are never merged. 0x0B80 and 0x0B81 stay separate so
                    // FixSequencelistCollect can find and move them. Writes to 0x2101 and 0x2104
                    // to 0x210B, sent alone, are each acknowledged and mirrored into the tool's
                    // framing by sIDECcomUpdate before the next write is built.
                    switch (i)
                    {
                        case 0x0B80:
                        case 0x0B81:
                        case 0x2100:
                        case 0x2101:
                        case 0x2102:
                        case 0x2104:
                        case 0x2105:
                        case 0x2106:
                        case 0x2107:
                        case 0x2108:
                        case 0x2109:
                        case 0x210A:
                        case 0x210B:
                            canMerge = false;
                            break;
                    }
                    if (!canMerge)
                    {
                        // The open block is flushed first, so the entries stay in ascending
                        // address order with this single entry after the block.
                        if (bAddrArray)
                        {
                            sCommandParam st = new sCommandParam();
                            st.addr = scanAddr;
                            st.data = Program.settingData.GetTempData(scanAddr, RunLength);
                            this.listScommandParam.Add(st);
                        }
                        sCommandParam st2 = new sCommandParam();
                        st2.addr = i;
                        st2.data = Program.settingData.GetTempData(i, 1);
                        this.listScommandParam.Add(st2);
                        bAddrArray = false;
                    }
                    else
                    {
                        if (!bAddrArray)
                        {
                            bAddrArray = true;
                            scanAddr = i;
                            RunLength = 0;
                        }
                        RunLength++;
                        // A block is cut at 128 bytes, and the next address opens a new one.
                        // Example: 200 marked addresses from 0x1000, followed by an unmarked one,
                        // give a 128-byte block at 0x1000 and a 72-byte block at 0x1080.
                        if (RunLength >= 128)
                        {
                            sCommandParam st = new sCommandParam();
                            st.addr = scanAddr;
                            st.data = Program.settingData.GetTempData(scanAddr, RunLength);
                            this.listScommandParam.Add(st);
                            bAddrArray = false;
                        }
                    }
                }
                else
                {
                    // An unmarked address closes the open block. Example: 0x0300 to 0x0302 marked
                    // and 0x0303 unmarked give one 3-byte entry at 0x0300.
                    if (bAddrArray)
                    {
                        sCommandParam st = new sCommandParam();
                        st.addr = scanAddr;
                        st.data = Program.settingData.GetTempData(scanAddr, RunLength);
                        this.listScommandParam.Add(st);
                    }
                    bAddrArray = false;
                }
            }
        }
        /// <summary>
        /// Post-processes the write list. If entries for 0x0B81 or 0x0B80 exist, Program.bReread is
        /// set. If an entry starts exactly at 0x0302, the 0x0B81 entry and then the 0x0B80 entry
        /// are inserted in front of it, which gives the order 0x0B80, 0x0B81, 0x0302. A 0x0302 that
        /// lies only inside a larger block is not found.
        /// </summary>
        private void FixSequencelistCollect()
        {
            if (this.listScommandParam == null || this.listScommandParam.Count == 0)
            {
                return;
            }
            int idx = -1;
            int cnt = 0;
            foreach (sCommandParam param in this.listScommandParam)
            {
                if (param.addr == 0x0302)       // prefix
                {
                    idx = cnt;
                    break;
                }
                cnt++;
            }
            int[] AddrFirstArray = {0x0B81, 0x0B80};
            bool bReread = false;
            foreach (int addr in AddrFirstArray)
            {
                int idx2 = -1;
                cnt = 0;
                foreach (sCommandParam param in this.listScommandParam)
                {
                    if (param.addr == addr)             // block encoding, image sensor sequence
                    {
                        idx2 = cnt;
                        break;
                    }
                    cnt++;
                }
                if (idx2 >= 0)
                {
                    bReread = true;
                    break;
                }
            }
            if (bReread)
            {
            	Program.bReread = true;
            }
            if (idx < 0)
            {
                return;
            }

            // The insertion index is found once. In a list built in ascending address order, the
            // moved entries lie after it, so removing them does not shift it.
            foreach (int addr in AddrFirstArray)
            {
                int idx2 = -1;
                cnt = 0;
                foreach (sCommandParam param in this.listScommandParam)
                {
                    if (param.addr == addr)     // block encoding, image sensor sequence
                    {
                        idx2 = cnt;
                        break;
                    }
                    cnt++;
                }
                // If 0x0B81 is missing, the method returns before moving 0x0B80. If only 0x0B80 is
                // missing, the 0x0B81 move already done is kept.
                if (idx2 < 0)
                {
                    return;
                }
                sCommandParam st = this.listScommandParam[idx2];
                this.listScommandParam.RemoveAt(idx2);
                this.listScommandParam.Insert(idx, st);
            }
        }
        /// <summary>
        /// Starts a write chain of all masked settings, or only the modified ones. bReread is
        /// cleared, set by FixSequencelistCollect when 0x0B80 or 0x0B81 is written, and cleared
        /// again for a full write, so it can stay set only after a modified-only write. With
        /// entries to send, progress is shown with the count and the first write goes out. With
        /// none, nothing is sent and SendCompEvent is not raised.
        /// </summary>
        public void ScommandFirstSend(bool all)
        {
            Program.bReread = false;
            this.listScommandParam.Clear();
            this.queueScommandParam.Clear();
            MakeScommandQueue(all);
            FixSequencelistCollect();
            if (all)
            {
                Program.bReread = false;
            }
            foreach (sCommandParam st in this.listScommandParam)
            {
                this.queueScommandParam.Enqueue(st);
            }
            if (queueScommandParam.Count() != 0)
            {
                m_progresscancel = false;
                Program.GetMainForm().ShowProgressHandler(queueScommandParam.Count());
                Program.GetMainForm().SetProgressHandler(queueScommandParam.Count());
                ScommandSend();
            }
        }

        /// <summary>
        /// Writes all values into the temporary setting data first, then lists one-byte entries, in
        /// the given order, for the addresses now reported as modified; bforcemod is passed through
        /// to SetTempData. Because all writes come first, an address listed twice yields two
        /// entries that both carry its last value. data needs at least as many bytes as addr.
        /// </summary>
        private void MakeScommandQueue(UInt16[] addr, byte[] data, bool bforcemod = false)
        {
            int i;
            for (i = 0; i < addr.Length; i++)
            {
                Program.settingData.SetTempData(addr[i], new byte[] { data[i] }, bforcemod);
            }
            for (i = 0; i < addr.Length; i++)
            {
                if (Program.settingData.IsModified(addr[i]))
                {
                    sCommandParam st = new sCommandParam();
                    st.addr = addr[i];
                    st.data = Program.settingData.GetTempData(addr[i], 1);
                    this.listScommandParam.Add(st);
                }
            }
        }

        /// <summary>
        /// Like ScommandFirstSend, but for the given addresses and without showing progress.
        /// Returns true when a write chain started, and false when no address ended up modified.
        /// </summary>
        public bool ScommandSendByAddr(UInt16[] addr, byte[] data, bool bforcemod = false)
        {
            Program.bReread = false;
            this.listScommandParam.Clear();
            this.queueScommandParam.Clear();
            MakeScommandQueue(addr, data, bforcemod);
            FixSequencelistCollect();
            foreach (sCommandParam st in this.listScommandParam)
            {
                this.queueScommandParam.Enqueue(st);
            }
            if (queueScommandParam.Count() != 0)
            {
                ScommandSend();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Handles an OK marker for currentCmd. It runs on the worker thread, so the RESET and
        /// EXFIN reopen waits below hold up all other commands until they finish.
        /// </summary>
        private void RecvOK(int arg)
        {
            switch(currentCmd.id)
            {
                case (int)Const.CMD.SCMD:
                    // Framing registers are mirrored first, so the next write in the chain, built
                    // in ScommandSend, already uses the new framing.
                    if (sIDECcmdCheck())
                    {
                        sIDECcomUpdate(sCommandInfo.addr, sCommandInfo.data);
                    }
                    // The written value is copied into the confirmed setting data only after its
                    // OK.
                    Program.settingData.SetSettingData(sCommandInfo.addr, sCommandInfo.data);
                    // check error or prog bar cancel
                    if (m_progresscancel)
                    {
                        // A cancel stops the chain here. The remaining writes stay queued until
                        // the next ScommandFirstSend or ScommandSendByAddr clears them.
                        m_progresscancel = false;
                        Program.GetMainForm().SCommandCancelHandler();
                        break;
                    }
                    Program.GetMainForm().SetProgressHandler(queueScommandParam.Count());
                    ScommandSend();
                    break;
                case (int)Const.CMD.TSAV:               // setting load
                    LoadOK();
                    break;
                case (int)Const.CMD.TSNV:               // setting save
                    SaveOK();
                    break;
                case (int)Const.CMD.TMAXS:              // setting MAXSPEED
                    MaxSpeedOK();
                    break;
                case (int)Const.CMD.RESET:
                    // The COMGET result, if any, is applied first, so the reopen below uses the
                    // line and framing settings it contains.
                    if (null != comgetres)
                    {
                        ComgetResToSetting(comgetres);
                        comgetres = null;
                    }
                    m_trans.Close();
                    // After a 5 s pause the link is reopened every 200 ms until it is open, the
                    // worker is stopping, or m_ResetTimeout ms have passed since the first
                    // attempt; with 5000 that is about 10 s in all. ResetEnd gets false only when
                    // that time runs out.
                    Thread.Sleep(5000);
                    int iTime = Environment.TickCount;
                    bool brst = true;
                    while (!m_trans.IsTransportOpen() && bThreadCOM)
                    {
                        try
                        {
                            // An exception from a failed attempt is ignored, and the loop tries
                            // again.
                            PortOpenBySetting();
                        }
                        catch (Exception)
                        {
                        }
                        if (m_trans.IsTransportOpen())
                        {
                            break;
                        }
                        if (m_ResetTimeout < Environment.TickCount - iTime)
                        {
                            brst = false;
                            break;
                        }
                        Thread.Sleep(200);
                    }
                    Trace.WriteLine(string.Format("{0} reset open done", Environment.TickCount.ToString()));
                    ResetEnd(brst);
                    break;
                case (int)Const.CMD.EXFIN:
                case (int)Const.CMD.EXFIN2:
                    if (null != comgetres)
                    {
                        ComgetResToSetting(comgetres);
                        comgetres = null;
                    }
                    // Only a USB-type serial port is closed and reopened, after 8 s and then every
                    // 200 ms with no time limit, until it is open or the worker stops. Other links
                    // are left as they are.
                    if (bUsbType)
                    {
                        m_trans.Close();
                        Thread.Sleep(8000);
                        while (!m_trans.IsTransportOpen() && bThreadCOM)
                        {
                            try
                            {
                                PortOpenBySetting();
                            }
                            catch (Exception)
                            {
                            }
                            if (m_trans.IsTransportOpen())
                            {
                                break;
                            }
                            Thread.Sleep(200);
                        }
                    }
                    Trace.WriteLine(string.Format("{0} reset open done", Environment.TickCount.ToString()));
                    break;
                case (int)Const.CMD.INIT:
                    InitOK();
                    break;
                case (int)Const.CMD.STORE:       // to RAM
                    StoreOK();
                    break;
                case (int)Const.CMD.SAVEIMG:
                case (int)Const.CMD.SAVEIMG2:
                    SaveImgOK();
                    break;
                case (int)Const.CMD.SHOT:
                    SshotOK();
                    break;
                case (int)Const.CMD.MEMCWR:
                    FmtOK(true);
                    break;
                case (int)Const.CMD.MEMEWR:
                    FmtOK(false);
                    break;
            }
        }
        private void FmtOK(bool isRam)
        {
            Program.FmtOK(isRam);
        }

        private void SshotOK()
        {
            Program.SshotOK();
        }

        private void LoadOK()
        {
            Program.LoadOK();
        }

        private void SaveOK()
        {
            Program.SaveOK();
        }

        private void MaxSpeedOK()
        {
            Program.MaxSppedOK();
        }

        private void ResetEnd(bool Success)
        {
            Program.ResetEnd(Success);
        }

        /// <summary>
        /// After an INIT, the stored framing returns to the defaults before success is reported.
        /// </summary>
        private void InitOK()
        {
            PrefixSuffixCheckSumDefault();
            InitCommandEnd();
        }

        private void StoreOK()
        {
            Program.StoreOK();
        }

        private void SaveImgOK()
        {
            Program.SaveImgOK();
        }

        private void SShotTimeout()
        {
            Program.SShotTimeouthandler();
        }

        /// <summary>
        /// Handles an NG marker; the return value becomes currentCmd.done. While retries remain,
        /// the frame is resent and false keeps the command open. Without retries, DIRT and DIRP
        /// report that no file was found and end without InitCommandEnd, while other ids go to the
        /// NG handler with the id as text and the code. If the command was already done, nothing is
        /// resent or reported and only InitCommandEnd runs.
        /// </summary>
        private bool RecvNG(int arg)
        {
            if (!currentCmd.done)
            {
                if (currentCmd.retrycount > 0)
                {
                    currentCmd.retrycount--;
                    SendScanner();
                    _recv_first = true;
                    return false;
                }
                else
                {
                    switch(currentCmd.id)
                    {
                        case (int)Const.CMD.DIRT:
                        case (int)Const.CMD.DIRP:
                            Program.NoFileResponseHnadler();
                            return true;
                    }
                    Program.RecvNGHandler(currentCmd.id.ToString(), arg);
                }
            }
            InitCommandEnd(false);
            return true;
        }

        /// <summary>
        /// Resends the current command once if it is still open and has retries left, using up one
        /// retry; otherwise it does nothing.
        /// </summary>
        public void retrycmd()
        {
            if (!currentCmd.done)
            {
                if (currentCmd.retrycount > 0)
                {
                    currentCmd.retrycount--;
                    SendScanner();
                    _recv_first = true;
                }
            }
        }
        /// <summary>
        /// Starts reading every menu symbol's setting. The setting data is cleared, and
        /// GetNextMenuSymbolInfo is followed from -1 by id until it returns an entry that is not
        /// enabled. Each entry gives one read, with a data size of 0 meaning 256. Progress is shown
        /// with the count, the first read goes out, and each matched reply triggers the next
        /// through RecvByteG.
        /// </summary>
        public void GcommandFirstSend()
        {
            Program.settingData.Clear();
            this.queueGcommandParam.Clear();
            int diPrev = -1;
            for (; ; )
            {
                Program.MenuSymbolInfo di = Program.GetNextMenuSymbolInfo(diPrev);
                if (di.enable == false) break;
                gCommandParam gc = new gCommandParam();
                gc.addr = di._address;
                if (di._datasize == 0)      // 0 -> 256
                {
                    gc.len = 256;
                }
                else
                {
                    gc.len = di._datasize;
                }
                this.queueGcommandParam.Enqueue(gc);
                diPrev = di._id;
            }
            m_progresscancel = false;
            Program.GetMainForm().ShowProgressHandler(queueGcommandParam.Count());
            Program.GetMainForm().SetProgressHandler(queueGcommandParam.Count());
            GcommandSend();
        }
        /// <summary>
        /// Queues one single-byte read per address, without clearing the setting data or showing
        /// progress. An empty array raises ReceiveCompEvent at once.
        /// </summary>
        public void GcommandSendByAddr(ushort[] addrs)
        {
            this.queueGcommandParam.Clear();
            foreach(ushort addr in addrs)
            {
                gCommandParam gc = new gCommandParam();
                gc.addr = addr;
                gc.len = 1;
                this.queueGcommandParam.Enqueue(gc);
            }
            m_progresscancel = false;
            GcommandSend();
        }
        /// <summary>
        /// Reads with lengths taken from lentbl at the same index, so lentbl must be at least as
        /// long as addrtbl. A length outside 1 to 256 queues no command, so no reply arrives and
        /// the chain stops at that entry.
        /// </summary>
        public void GcommandSendByAddr(UInt16[] addrtbl, int[] lentbl)
        {
            this.queueGcommandParam.Clear();
            int idx = 0;
            foreach (UInt16 addr in addrtbl)
            {
                gCommandParam gc = new gCommandParam();
                gc.addr = addr;
                gc.len = lentbl[idx];
                this.queueGcommandParam.Enqueue(gc);
                idx++;
            }
            m_progresscancel = false;
            GcommandSend();
        }

        /// <summary>
        /// One step of the read chain. A pending cancel ends it through the cancel handler;
        /// otherwise the next read becomes gCommandInfo and is sent, or ReceiveCompEvent is raised
        /// when the queue is empty. gCommandInfo is replaced before sending, so the parser matches
        /// the reply against this read.
        /// </summary>
        private void GcommandSend()
        {
            if (m_progresscancel)
            {
                m_progresscancel = false;
                Program.GetMainForm().GCommandCancelHandler();
                return;
            }
            if (0 != queueGcommandParam.Count())
            {
                gCommandInfo = queueGcommandParam.Dequeue();
                SerialGcommandSend((UInt16)gCommandInfo.addr, gCommandInfo.len);
                Program.GetMainForm().SetProgressHandler(queueGcommandParam.Count());
            }
            else
            {
                ReceiveCompEvent(new EventArgs());
            }
        }

        /// <summary>
        /// Data bytes still queued, read under the lock; 0 while the link is closed, whatever is
        /// queued.
        /// </summary>
        public int SerialGetSendqByteCount()
        {
            int ret = 0;
            if (IsOpen() == true)
            {
                Monitor.Enter(sendq);
                ret = _sendq_bytecnt;
                Monitor.Exit(sendq);
            }
            return ret;
        }
        /// <summary>
        /// Number of queued commands, read under the lock; 0 while the link is closed.
        /// </summary>
        public int SerialGetSendqCount()
        {
            int ret = 0;

            if (IsOpen() == true)
            {
                Monitor.Enter(sendq);
                ret = sendq.Count;
                Monitor.Exit(sendq);
            }
            return ret;
        }

        /// <summary>
        /// Switches file-send mode under the sendq lock. Leaving the mode drops all unsent
        /// commands, and turning it off also ends boot-loader mode.
        /// </summary>
        public void SerialSetFileSendMode(bool mode)
        {
            Monitor.Enter(sendq);
            if (this.bFileSendMode && !mode)
            {
                if (0 < sendq.Count)
                {
                    sendq.Clear();
                    _sendq_bytecnt = 0;
                }
            }
            this.bFileSendMode = mode;
            if (false == mode)
            {
                if (this.bBootLoaderMode)
                {
                    this.bBootLoaderMode = false;
                }
            }
            Monitor.Exit(sendq);
        }

        /// <summary>
        /// True for the ASCII characters 0-9, A-F and a-f.
        /// </summary>
        static bool ishexone(byte b)
        {
            if (0x30 <= b && b <= 0x39) return true;
            if (0x41 <= b && b <= 0x46) return true;
            if (0x61 <= b && b <= 0x66) return true;
            return false;
        }
        static bool ishex(byte b1, byte b2)
        {
            return ishexone(b1) && ishexone(b2);
        }
        /// <summary>
        /// Turns two hex characters into one byte, high digit first, so '3' and 'f' give 0x3F. A
        /// non-hex character counts as 0, which is why ComgetParse checks with ishex first.
        /// </summary>
        static byte hexval(byte b1, byte b2)
        {
            byte ret = 0;
            if (0x30 <= b1 && b1 <= 0x39)
                ret = (byte)(b1 - 0x30);
            else if (0x41 <= b1 && b1 <= 0x46)
                ret = (byte)(b1 - 0x41 + 10);
            else if (0x61 <= b1 && b1 <= 0x66)
                ret = (byte)(b1 - 0x61 + 10);
            // ret is at most 15 here, so multiplying by 16 cannot overflow the byte.
            ret *= 16;
            if (0x30 <= b2 && b2 <= 0x39)
                ret += (byte)(b2 - 0x30);
            else if (0x41 <= b2 && b2 <= 0x46)
                ret += (byte)(b2 - 0x41 + 10);
            else if (0x61 <= b2 && b2 <= 0x66)
                ret += (byte)(b2 - 0x61 + 10);
            return ret;
        }
        bool ishex(byte b)
        {
            if (0x30 <= b && b <= 0x39) return true;
            if (0x41 <= b && b <= 0x46) return true;
            return false;
        }
        int hexconv(byte b, int shift)
        {
            if (0x30 <= b && b <= 0x39) return (b - 0x30) << shift;
            return (b - 0x41 + 10) << shift;
        }

        /// <summary>
        /// True when the write in flight starts at 0x2100, 0x2101 or 0x2104 to 0x210B, the
        /// addresses sIDECcomUpdate may act on; 0x2102 and 0x2103 are excluded.
        /// </summary>
        bool sIDECcmdCheck()
        {
            int addr = sCommandInfo.addr;
            if (addr == 0x2101 ||
                addr == 0x2100 ||
                0x2104 <= addr && addr <= 0x210B)
                return true;
            return false;
        }
        /// <summary>
        /// Finds the first 50-character configuration reply in buf and returns its 17 two-character
        /// fields as bytes, or null. Fields sit every three characters with ',' or '/' between
        /// them: five fields starting with '0', then twelve fields of two hex digits. Field j is
        /// read from buf[i + 3 * j]. Example: a reply starting "0a,01,00,01,00/" gives dat[0] =
        /// 0x0A, dat[1] = 1 and dat[2] = 0.
        /// </summary>
        public byte[] ComgetParse(byte[] buf)
        {
            byte[] ret = null;
            for (int i = 0; i < buf.Length; i++)
            {
                // The length test comes first, so every index up to i + 49 exists when the rest is
                // read. Field 0's second character is only range-checked from '0' to 'b', and
                // hexval turns 'a' and 'b' into 10 and 11.
                if (buf.Length >= i + 50
                    && buf[i] == (byte)'0' && '0' <= buf[i + 1] && buf[i + 1] <= 'b' && buf[i + 2] == (byte)','
                    && buf[i + 3] == (byte)'0' && '0' <= buf[i + 4] && buf[i + 4] <= '1' && buf[i + 5] == (byte)','
                    && buf[i + 6] == (byte)'0' && '0' <= buf[i + 7] && buf[i + 7] <= '2' && buf[i + 8] == (byte)','
                    && buf[i + 9] == (byte)'0' && '0' <= buf[i + 10] && buf[i + 10] <= '1' && buf[i + 11] == (byte)','
                    && buf[i + 12] == (byte)'0' && '0' <= buf[i + 13] && buf[i + 13] <= '1' && buf[i + 14] == (byte)'/'
                    && ishex(buf[i + 15], buf[i + 16]) && buf[i + 17] == (byte)','
                    && ishex(buf[i + 18], buf[i + 19]) && buf[i + 20] == (byte)','
                    && ishex(buf[i + 21], buf[i + 22]) && buf[i + 23] == (byte)','
                    && ishex(buf[i + 24], buf[i + 25]) && buf[i + 26] == (byte)'/'
                    && ishex(buf[i + 27], buf[i + 28]) && buf[i + 29] == (byte)','
                    && ishex(buf[i + 30], buf[i + 31]) && buf[i + 32] == (byte)','
                    && ishex(buf[i + 33], buf[i + 34]) && buf[i + 35] == (byte)','
                    && ishex(buf[i + 36], buf[i + 37]) && buf[i + 38] == (byte)'/'
                    && ishex(buf[i + 39], buf[i + 40]) && buf[i + 41] == (byte)','
                    && ishex(buf[i + 42], buf[i + 43]) && buf[i + 44] == (byte)','
                    && ishex(buf[i + 45], buf[i + 46]) && buf[i + 47] == (byte)','
                    && ishex(buf[i + 48], buf[i + 49])
                    )
                {
                    ret = new byte[17];
                    ret[0] = hexval(buf[i], buf[i + 1]);
                    for (int j = 0; j < 17; j++)
                    {
                        ret[j] = hexval(buf[j * 3 + i], buf[j * 3 + i + 1]);
                    }
                    break;
                }
            }
            return ret;
        }

        /// <summary>
        /// Recomputes iPrefixSize from setting 10006 with the stop-at-first-zero rule, so {0x02,
        /// 0x00, 0x03, 0x00} gives 1. Callers use it after changing that setting.
        /// </summary>
        public void PrefixChange()
        {
            int len = 0;
            byte[] pre = Program.toolSettingData.GetByteData(10006);
            if (pre[0] != 0)
            {
                len = 1;
            }
            if (len == 1 && pre[1] != 0)
            {
                len = 2;
            }
            if (len == 2 && pre[2] != 0)
            {
                len = 3;
            }
            if (len == 3 && pre[3] != 0)
            {
                len = 4;
            }
            this.iPrefixSize = len;
        }

        /// <summary>
        /// Same computation for iSuffixSize from setting 10007.
        /// </summary>
        public void SuffixChange()
        {
            int len = 0;
            byte[] suf = Program.toolSettingData.GetByteData(10007);
            if (suf[0] != 0)
            {
                len = 1;
            }
            if (len == 1 && suf[1] != 0)
            {
                len = 2;
            }
            if (len == 2 && suf[2] != 0)
            {
                len = 3;
            }
            if (len == 3 && suf[3] != 0)
            {
                len = 4;
            }
            this.iSuffixSize = len;
        }

        /// <summary>
        /// Applies a COMGET result. Field 6 sets the checksum flag to 0 or 1, and any other value
        /// leaves it unchanged. Fields 9 to 12 become the prefix and fields 13 to 16 the suffix,
        /// and then the cached sizes are recomputed. dat needs at least 17 bytes, which is what
        /// ComgetParse returns.
        /// </summary>
        public void PrefixSuffixCheckSumUpdate(byte[] dat)
        {
            switch (dat[6])
            {
                case 0: // check disable
                    Program.toolSettingData.SetIntData(10008, 0);
                    break;
                case 1: // check enable
                    Program.toolSettingData.SetIntData(10008, 1);
                    break;
            }
            byte[] pre = new byte[] { dat[9], dat[10], dat[11], dat[12] };
            byte[] suf = new byte[] { dat[13], dat[14], dat[15], dat[16] };
            Program.toolSettingData.SetByteData(10006, pre);
            Program.toolSettingData.SetByteData(10007, suf);
            PrefixChange();
            SuffixChange();
            Program.UpdatePrefixSuffixDataHandler();
        }
        /// <summary>
        /// Default framing with checksum off. The values match SerialPrefixSuffixChecksumInit, but
        /// there is no sendq lock here and the sizes are recomputed from the stored settings.
        /// </summary>
        public void PrefixSuffixCheckSumDefault()
        {
            Program.toolSettingData.SetIntData(10008, 0);
            byte[] pre = new byte[] { 0x5E, 0x00, 0x00, 0x00 };
            byte[] suf = new byte[] { CODE_CR, CODE_LF, 0x00, 0x00 };
            Program.toolSettingData.SetByteData(10006, pre);
            Program.toolSettingData.SetByteData(10007, suf);
            PrefixChange();
            SuffixChange();
            Program.UpdatePrefixSuffixDataHandler();
        }
        /// <summary>
        /// Stores the line settings from a COMGET result, then the framing through
        /// PrefixSuffixCheckSumUpdate. Field 0 maps to the PortOpenBySetting baud index: 0x0A to
        /// index 0 (600), and 0 to 7 to indices 1 to 8 (1200 to 115200). Fields 1 to 4 are copied
        /// into settings 10003, 10004, 10005 and 10009 when within their listed range. An unlisted
        /// value, such as 0x0B in field 0, leaves that setting unchanged.
        /// </summary>
        private void ComgetResToSetting(byte[] dat)
        {
            switch (dat[0])
            {
                case 0x0A:
                    Program.toolSettingData.SetIntData(10002, 0);
                    break;
                case 0:
                    Program.toolSettingData.SetIntData(10002, 1);
                    break;
                case 1:
                    Program.toolSettingData.SetIntData(10002, 2);
                    break;
                case 2:
                    Program.toolSettingData.SetIntData(10002, 3);
                    break;
                case 3:
                    Program.toolSettingData.SetIntData(10002, 4);
                    break;
                case 4:
                    Program.toolSettingData.SetIntData(10002, 5);
                    break;
                case 5:
                    Program.toolSettingData.SetIntData(10002, 6);
                    break;
                case 6:
                    Program.toolSettingData.SetIntData(10002, 7);
                    break;
                case 7:
                    Program.toolSettingData.SetIntData(10002, 8);
                    break;
            }
            switch (dat[1])
            {
                case 0:
                    Program.toolSettingData.SetIntData(10003, 0);
                    break;
                case 1:
                    Program.toolSettingData.SetIntData(10003, 1);
                    break;
            }
            switch (dat[2])
            {
                case 0:
                    Program.toolSettingData.SetIntData(10004, 0);
                    break;
                case 1:
                    Program.toolSettingData.SetIntData(10004, 1);
                    break;
                case 2:
                    Program.toolSettingData.SetIntData(10004, 2);
                    break;
            }
            switch (dat[3])
            {
                case 0:
                    Program.toolSettingData.SetIntData(10005, 0);
                    break;
                case 1:
                    Program.toolSettingData.SetIntData(10005, 1);
                    break;
            }
            switch (dat[4])
            {
                case 0:
                    Program.toolSettingData.SetIntData(10009, 0);
                    break;
                case 1:
                    Program.toolSettingData.SetIntData(10009, 1);
                    break;
            }
            PrefixSuffixCheckSumUpdate(dat);
        }

        /// <summary>
        /// Probes a raw serial port for the configuration reply: it writes a comgetm request twice
        /// in one write, in one framing, and parses the answer. type 0, 1 or 2 tries one framing,
        /// and any other value tries all three in order. opre and osuf receive the framing bytes
        /// used, and otype the framing index, which on success is the matching one. The result is
        /// the parsed 17 bytes, or null on no match or any exception.
        /// </summary>
        private byte[] ComgetmSend(ref SerialPort port, int type, out int otype, out byte[] opre, out byte[] osuf)
        {
            byte[] buf = null;
            byte[] dat = null;
            opre = new byte[4];
            osuf = new byte[4];

            try
            {
                string[] pref = null;

                switch (type)
                {
                    case 0:
                        pref = new string[] { "^comgetm\r\n" };
                        break;
                    case 1:
                        pref = new string[] { "\x2" + "comgetm" + "\x3" };
                        break;
                    case 2:
                        pref = new string[] { "comgetm\n" };
                        break;
                    default:
                        // When all framings are tried, type restarts at 0 and is raised after each
                        // failure, so it always names the framing of the string being tried.
                        pref = new string[] { "^comgetm\r\n", "\x2" + "comgetm" + "\x3", "comgetm\n" };
                        type = 0;
                        break;
                }

                foreach (string ps in pref)
                {
                    bool bPrefix = false;
                    string packet;
                    packet = ps + ps; // double 
                    if (type == 0)
                    {
                        opre[0] = (byte)'^';
                        opre[1] = 0;
                        opre[2] = 0;
                        opre[3] = 0;
                        osuf[0] = (byte)'\r';
                        osuf[1] = (byte)'\n';
                        osuf[2] = 0;
                        osuf[3] = 0;
                    }
                    else if (type == 1)
                    {
                        opre[0] = CODE_STX;
                        opre[1] = 0;
                        opre[2] = 0;
                        opre[3] = 0;
                        osuf[0] = CODE_ETX;
                        osuf[1] = 0;
                        osuf[2] = 0;
                        osuf[3] = 0;
                    }
                    else if (type == 2)
                    {
                        opre[0] = 0;
                        opre[1] = 0;
                        opre[2] = 0;
                        opre[3] = 0;
                        osuf[0] = (byte)'\n';
                        osuf[1] = 0;
                        osuf[2] = 0;
                        osuf[3] = 0;
                    }
                    // At most two rounds are made. A second round happens only with a learned
                    // framing, and it always leaves the loop after its parse.
                    do
                    {
                        while (port.BytesToRead > 0) port.ReadByte();
                        // Waiting input was drained just above, so only the answer to this write
                        // is read.
                        port.Write(packet);
                        int len = 0, cnt = 0, time = 20;
                        // Waits up to 20 polls of 10 ms, about 200 ms, for the first byte. No
                        // answer ends this framing.
                        while (bAutoDetect && len == 0 && time > 0)
                        {
                            len = port.BytesToRead;
                            Thread.Sleep(10);
                            time--;
                        }
                        if (len == 0) break;
                        buf = new byte[len];
                        // Keeps reading until the port stays quiet for 10 polls of 10 ms, or 20 at
                        // 600 baud, growing buf to fit each chunk.
                        while (bAutoDetect && len > 0)
                        {
                            if (len + cnt > buf.Length)
                            {
                                Array.Resize(ref buf, len + cnt);
                            }
                            int rlen = port.Read(buf, cnt, len);
                            cnt += rlen;
                            if (bAutoDetect)
                            {
                                len = port.BytesToRead;
                                time = 10;
                                if (port.BaudRate == 600)
                                {
                                    time = 20;
                                }
                                while (bAutoDetect && len == 0 && time > 0)
                                {
                                    len = port.BytesToRead;
                                    if (len <= 0)
                                    {
                                        Thread.Sleep(10);
                                        time--;
                                    }
                                }
                            }
                        }
                        dat = ComgetParse(buf);
                        if (dat != null || bPrefix)
                        {
                            break;
                        }
                        // Without a parse, an NG reply is used to learn the framing. If "NG-"
                        // starts at offset 0 to 4, the bytes before it become the prefix. The
                        // bytes after the marker and its two code characters, up to the next NG
                        // reply, become the suffix. Example: "#NG-01\r\n#NG-01\r\n" matches at
                        // offset 1 and gives prefix "#" and suffix CR LF.
                        if (buf.Length > 5)
                        {
                            char[] com = new char[] { 'c', 'o', 'm', 'g', 'e', 't', 'm' };
                            string p0 = "";
                            string s0 = "";
                            if (buf[0 + 0] == (byte)'N' &&
                                buf[0 + 1] == (byte)'G' &&
                                buf[0 + 2] == (byte)'-')
                            {
                                for (int i = 0 + 5; i < buf.Length; i++)
                                {
                                    if (buf.Length - i > 3
                                        && buf[i + 0] == (byte)'N'
                                        && buf[i + 1] == (byte)'G'
                                        && buf[i + 2] == (byte)'-')
                                    {
                                        break;
                                    }
                                    s0 += (char)buf[i];
                                }
                            }
                            else if (buf.Length > 5 &&
                                buf[1 + 0] == (byte)'N' &&
                                buf[1 + 1] == (byte)'G' &&
                                buf[1 + 2] == (byte)'-')
                            {
                                p0 += (char)buf[0];
                                for (int i = 1 + 5; i < buf.Length; i++)
                                {
                                    if (buf.Length - i > 4
                                        && buf[i + 1] == (byte)'N'
                                        && buf[i + 2] == (byte)'G'
                                        && buf[i + 3] == (byte)'-')
                                    {
                                        break;
                                    }
                                    s0 += (char)buf[i];
                                }
                            }
                            else if (buf.Length > 6 &&
                                buf[2 + 0] == (byte)'N' &&
                                buf[2 + 1] == (byte)'G' &&
                                buf[2 + 2] == (byte)'-')
                            {
                                p0 += (char)buf[0];
                                p0 += (char)buf[1];
                                for (int i = 2 + 5; i < buf.Length; i++)
                                {
                                    if (buf.Length - i > 5
                                        && buf[i + 2] == (byte)'N'
                                        && buf[i + 3] == (byte)'G'
                                        && buf[i + 4] == (byte)'-')
                                    {
                                        break;
                                    }
                                    s0 += (char)buf[i];
                                }
                            }
                            else if (buf.Length > 7 &&
                                buf[3 + 0] == (byte)'N' &&
                                buf[3 + 1] == (byte)'G' &&
                                buf[3 + 2] == (byte)'-')
                            {
                                p0 += (char)buf[0];
                                p0 += (char)buf[1];
                                p0 += (char)buf[2];
                                for (int i = 3 + 5; i < buf.Length; i++)
                                {
                                    if (buf.Length - i > 6
                                        && buf[i + 3] == (byte)'N'
                                        && buf[i + 4] == (byte)'G'
                                        && buf[i + 5] == (byte)'-')
                                    {
                                        break;
                                    }
                                    s0 += (char)buf[i];
                                }
                            }
                            else if (buf.Length > 8 &&
                                buf[4 + 0] == (byte)'N' &&
                                buf[4 + 1] == (byte)'G' &&
                                buf[4 + 2] == (byte)'-')
                            {
                                p0 += (char)buf[0];
                                p0 += (char)buf[1];
                                p0 += (char)buf[2];
                                p0 += (char)buf[3];
                                for (int i = 4 + 5; i < buf.Length; i++)
                                {
                                    if (buf.Length - i > 7
                                        && buf[i + 4] == (byte)'N'
                                        && buf[i + 5] == (byte)'G'
                                        && buf[i + 6] == (byte)'-')
                                    {
                                        break;
                                    }
                                    s0 += (char)buf[i];
                                }
                            }
                            // Nothing learned, or a suffix longer than four bytes, ends this
                            // framing.
                            if (p0.Length == 0 && s0.Length == 0) break;
                            if (s0.Length > 4) break;
                            // The request is rebuilt with the learned framing and doubled again,
                            // and opre and osuf hold the learned bytes padded with zeros.
                            packet = p0 + com[0] + com[1] + com[2] + com[3] + com[4] + com[5] + com[6] + s0;
                            packet = packet + packet; // double
                            bPrefix = true;
                            for (int i = 0; i < 4; i++)
                            {
                                if (i < p0.Length)
                                {
                                    opre[i] = (byte)p0[i];
                                }
                                else
                                {
                                    opre[i] = 0;
                                }
                                if (i < s0.Length)
                                {
                                    osuf[i] = (byte)s0[i];
                                }
                                else
                                {
                                    osuf[i] = 0;
                                }
                            }
                        }
                    } while (bPrefix);
                    if (dat != null)
                    {
                        break;
                    }
                    type++;
                }
            }
            catch (Exception)
            {
                dat = null;
            }
            otype = type;
            return dat;
        }
        /// <summary>
        /// Sends comgetc twice with the given framing, each part taken up to its first zero byte,
        /// and parses the answer with ComgetParse. The largest request, 2 × (4 + 7 + 4) = 30 bytes,
        /// fits the 30-byte buffer. Returns null when nothing arrives within about 200 ms.
        /// </summary>
        private byte[] ComgetcTest(ref SerialPort port, byte[] pre, byte[] suf)
        {
            byte[] buf = new byte[30];
            int buflen = 0;

            for (int n = 0; n < 2; n++)
            {
                for (int i = 0; i < 4; i++)
                {
                    if (0 == pre[i])
                    {
                        break;
                    }
                    buf[buflen++] = pre[i];
                }
                buf[buflen++] = (byte)'c';
                buf[buflen++] = (byte)'o';
                buf[buflen++] = (byte)'m';
                buf[buflen++] = (byte)'g';
                buf[buflen++] = (byte)'e';
                buf[buflen++] = (byte)'t';
                buf[buflen++] = (byte)'c';
                for (int i = 0; i < 4; i++)
                {
                    if (0 == suf[i])
                    {
                        break;
                    }
                    buf[buflen++] = suf[i];
                }
            }
            port.Write(buf, 0, buflen);
            int len = 0, cnt = 0, time = 20;
            while (bAutoDetect && len == 0 && time > 0)
            {
                len = port.BytesToRead;
                Thread.Sleep(10);
                time--;
            }
            if (len == 0) return null;
            buf = new byte[len];
            while (bAutoDetect && len > 0)
            {
                if (len + cnt > buf.Length)
                {
                    Array.Resize(ref buf, len + cnt);
                }
                int rlen = port.Read(buf, cnt, len);
                cnt += rlen;
                if (bAutoDetect)
                {
                    len = port.BytesToRead;
                    time = 10;
                    if (port.BaudRate == 600)
                    {
                        time = 20;
                    }
                    while (bAutoDetect && len == 0 && time > 0)
                    {
                        len = port.BytesToRead;
                        if (len <= 0)
                        {
                            Thread.Sleep(10);
                            time--;
                        }
                    }
                }
            }
            return ComgetParse(buf);
        }
        /// <summary>
        /// Same exchange as ComgetcTest for ver, whose largest request is 2 × (4 + 3 + 4) = 22
        /// bytes. The first-byte wait doubles to 40 polls at 600 baud, and Program.VerParse reads
        /// the answer.
        /// </summary>
        private byte[] VerTest(ref SerialPort port, byte[] pre, byte[] suf)
        {
            byte[] buf = new byte[30];
            int buflen = 0;

            for (int n = 0; n < 2; n++)
            {
                for (int i = 0; i < 4; i++)
                {
                    if (0 == pre[i])
                    {
                        break;
                    }
                    buf[buflen++] = pre[i];
                }
                buf[buflen++] = (byte)'v';
                buf[buflen++] = (byte)'e';
                buf[buflen++] = (byte)'r';
                for (int i = 0; i < 4; i++)
                {
                    if (0 == suf[i])
                    {
                        break;
                    }
                    buf[buflen++] = suf[i];
                }
            }
            port.Write(buf, 0, buflen);
            int len = 0, cnt = 0, time = 20;
            if (port.BaudRate == 600)
            {
                time = 40;
            }
            while (bAutoDetect && len == 0 && time > 0)
            {
                len = port.BytesToRead;
                Thread.Sleep(10);
                time--;
            }
            if (len == 0) return null;
            buf = new byte[len];
            while (bAutoDetect && len > 0)
            {
                if (len + cnt > buf.Length)
                {
                    Array.Resize(ref buf, len + cnt);
                }
                int rlen = port.Read(buf, cnt, len);
                cnt += rlen;
                if (bAutoDetect)
                {
                    len = port.BytesToRead;
                    time = 10;
                    if (port.BaudRate == 600)
                    {
                        time = 20;
                    }
                    while (bAutoDetect && len == 0 && time > 0)
                    {
                        len = port.BytesToRead;
                        if (len <= 0)
                        {
                            Thread.Sleep(10);
                            time--;
                        }
                    }
                }
            }
            return Program.VerParse(buf);
        }

        /// <summary>
        /// Tries one port with one line setting. It needs two identical comgetm answers, after
        /// which the answer is written to the tool settings and the port name is saved. The result
        /// is true only when a following version query also answers. Failure to create the port, or
        /// any exception while using it, gives false.
        /// </summary>
        private bool AutoDetectTest(string name, int baud, int datalen, StopBits stopbit, Parity parity)
        {
            bool ret = false;
            int baudrate = 0;
            int datalentmp = 0;
            SerialPort port = null;
            try
            {
                port = new SerialPort(comNameChop(name), baud, parity, datalen, stopbit);
            }
            catch (Exception)
            {
            }
            if (port == null)
            {
                return ret;
            }
            try
            {
                // Mono does not implement ParityReplace; the try goes on without it.
                try { port.ParityReplace = 0; } catch (NotImplementedException) { }
                port.Open();
                port.RtsEnable = true;
                port.DtrEnable = true;
                Thread.Sleep(1);
                {
                    byte[] comget = null;
                    byte[] pre = null;
                    byte[] suf = null;
                    bool bAckCheck = false;
                    // The loop runs a single pass, so the break leaves as soon as the two answers
                    // match.
                    for (int i = 0; i < 1; i++)
                    {
                        if (!bAutoDetect) break;
                        int type = -1;
                        comget = ComgetmSend(ref port, -1, out type, out pre, out suf);
                        if (comget != null && bAutoDetect)
                        {
                            // The second probe reuses the framing found by the first, and the two
                            // results must match byte for byte.
                            byte[] comget2 = ComgetmSend(ref port, type, out type, out pre, out suf);
                            if (comget2 != null && bAutoDetect && comget.Length == comget2.Length)
                            {
                                int j;
                                for (j = 0; j < comget.Length; j++)
                                {
                                    if (comget[j] != comget2[j])
                                        break;
                                }
                                if (j == comget.Length)
                                {
                                    bAckCheck = true;
                                    break;
                                }
                            }
                        }
                    }
                    if (bAckCheck && bAutoDetect)
                    {
                        ComgetResToSetting(comget);
                        // The configuration reply from the learned framing, if one arrives,
                        // overrides the framing taken from the COMGET result.
                        byte[] comgetc = ComgetcTest(ref port, pre, suf);
                        if (comgetc != null) PrefixSuffixCheckSumUpdate(comgetc);
                        Program.toolSettingData.SetStringData(10019, name);

                        switch (Program.toolSettingData.GetIntData(10002))
                        {
                            case 0: baudrate = 600; break;
                            case 1: baudrate = 1200; break;
                            case 2: baudrate = 2400; break;
                            case 3: baudrate = 4800; break;
                            case 4: baudrate = 9600; break;
                            case 5: baudrate = 19200; break;
                            case 6: baudrate = 38400; break;
                            case 7: baudrate = 57600; break;
                            case 8: baudrate = 115200; break;
                        }
                        switch (Program.toolSettingData.GetIntData(10003))
                        {
                            case 0: datalentmp = 7; break;
                            case 1: datalentmp = 8; break;
                        }
                        // If the stored settings now name a different baud, data length or parity
                        // than this probe used, the port is reopened with them and checked with
                        // comgetc; stop bits are not compared. Example: a probe at 9600 whose
                        // answer stores index 8 reopens at 115200.
                        if (baudrate != baud ||
                            datalentmp != datalen ||
                            ((Parity.None == parity) && Program.toolSettingData.GetIntData(10004) != 0) ||
                            ((Parity.Even == parity) && Program.toolSettingData.GetIntData(10004) != 1) ||
                            ((Parity.Odd == parity) && Program.toolSettingData.GetIntData(10004) != 2))
                        {
                            port.Close();
                            port.BaudRate = baudrate;
                            port.DataBits = datalentmp;
                            if (Program.toolSettingData.GetIntData(10005) == 1)
                            {
                                port.StopBits = StopBits.Two;
                            }
                            else
                            {
                                port.StopBits = StopBits.One;
                            }
                            if (Program.toolSettingData.GetIntData(10004) == 0)
                            {
                                port.Parity = Parity.None;
                            }
                            else if (Program.toolSettingData.GetIntData(10004) == 2)
                            {
                                port.Parity = Parity.Odd;
                            }
                            else
                            {
                                port.Parity = Parity.Even;
                            }
                            try { port.ParityReplace = 0; } catch (NotImplementedException) { }
                            port.Open();
                            comgetc = ComgetcTest(ref port, Program.toolSettingData.GetByteData(10006), Program.toolSettingData.GetByteData(10007));
                            // No answer at the stored settings writes the probe's own line
                            // settings back and sets setting 10009 to 0.
                            if (comgetc == null)
                            {
                                switch (baud)
                                {
                                    case 600: Program.toolSettingData.SetIntData(10002, 0); break;
                                    case 1200: Program.toolSettingData.SetIntData(10002, 1); break;
                                    case 2400: Program.toolSettingData.SetIntData(10002, 2); break;
                                    case 4800: Program.toolSettingData.SetIntData(10002, 3); break;
                                    case 9600: Program.toolSettingData.SetIntData(10002, 4); break;
                                    case 19200: Program.toolSettingData.SetIntData(10002, 5); break;
                                    case 38400: Program.toolSettingData.SetIntData(10002, 6); break;
                                    case 57600: Program.toolSettingData.SetIntData(10002, 7); break;
                                    case 115200: Program.toolSettingData.SetIntData(10002, 8); break;
                                }
                                switch (datalen)
                                {
                                    case 7: Program.toolSettingData.SetIntData(10003, 0); break;
                                    case 8: Program.toolSettingData.SetIntData(10003, 1); break;
                                }
                                if (stopbit == StopBits.Two)
                                {
                                    Program.toolSettingData.SetIntData(10005, 1);
                                }
                                else
                                {
                                    Program.toolSettingData.SetIntData(10005, 0);
                                }
                                if (parity == Parity.None)
                                {
                                    Program.toolSettingData.SetIntData(10004, 0);
                                }
                                else if (parity == Parity.Odd)
                                {
                                    Program.toolSettingData.SetIntData(10004, 2);
                                }
                                else
                                {
                                    Program.toolSettingData.SetIntData(10004, 1);
                                }
                                Program.toolSettingData.SetIntData(10009, 0);
                            }
                        }
                        // The version query uses the framing learned by comgetm, not the stored
                        // framing.
                        byte[] ver = VerTest(ref port, pre, suf);
                        if (ver == null)
                        {
                            ret = false;
                        }
                        else
                        {
                            ret = true;
                            string vr = "";
                            // Only printable ASCII, 0x20 to 0x7E, goes into the version text.
                            for (int i = 0; i < ver.Length; i++)
                            {
                                if (ver[i] >= 0x20 && ver[i] <= 0x7E)
                                {
                                    vr += (char)ver[i];
                                }
                            }
                            Program.CollectFWVer(vr);
                            Trace.WriteLine(string.Format("auto success"));
                        }
                    }
                }
                port.Close();
                port.Dispose();
            }
            catch (Exception)
            {
            }
            return ret;
        }
        /// <summary>
        /// Tries every combination on one port: 9 baud rates (9600 first, then from 115200 down), 3
        /// parities, 2 stop-bit settings and 2 data lengths, up to 108 trials. The form is notified
        /// after each trial, and the search stops at the first success or when detection is
        /// stopped.
        /// </summary>
        private void AutoDetectThreadSub(string name)
        {
            int[] abaud = { 9600, 115200, 57600, 38400, 19200, 4800, 2400, 1200, 600 };
            foreach (int baud in abaud)
            {
                if (!bAutoDetect) break;
                Parity[] aprity = { Parity.Even, Parity.Odd, Parity.None };
                foreach (Parity parity in aprity)
                {
                    if (!bAutoDetect) break;
                    StopBits[] astops = { StopBits.One, StopBits.Two };
                    foreach (StopBits stops in astops)
                    {
                        if (!bAutoDetect) break;
                        int[] adata = { 8, 7 };
                        foreach (int data in adata)
                        {
                            if (!bAutoDetect) break;
                            bAutoDetectSuccess = AutoDetectTest(name, baud, data, stops, parity);
                            string sbody = string.Format("{0}/BaudRate={1}/DataLength={2}/StopBit={3}/Parity={4}", name, baud, data, stops, parity);
                            Program.GetMainForm().AutoDetectNotify(bAutoDetectSuccess, sbody);
                            if (bAutoDetectSuccess)
                            {
                                break;
                            }
                        }
                        if (bAutoDetectSuccess)
                        {
                            break;
                        }
                    }
                    if (bAutoDetectSuccess)
                    {
                        break;
                    }
                }
                if (bAutoDetectSuccess)
                {
                    break;
                }
            }
        }
        /// <summary>
        /// Searches the configured port first, then the other ports named COM plus a number, in
        /// numeric order, so COM2 comes before COM10. Each round ends with an end notification
        /// unless detection was stopped. Rounds repeat until one succeeds or AutoDetectStop clears
        /// the flag.
        /// </summary>
        private void AutoDetectThread()
        {
            bAutoDetectSuccess = false;
            while (bAutoDetect)
            {
                string name = Program.toolSettingData.GetStringData(10019);
                AutoDetectThreadSub(name);
                if (bAutoDetect && !bAutoDetectSuccess)
                {
                    string[] names = SerialPort.GetPortNames();
                    SortedList<int, string> cnames = new SortedList<int, string>();
                    foreach (string n in names)
                    {
                        int cnum;
                        if (n.Length > 3 && n[0] == 'C' && n[1] == 'O' && n[2] == 'M' && int.TryParse(n.Remove(0, 3), out cnum))
                        {
                            cnames.Add(cnum, n);
                        }
                    }
                    string[] snames = cnames.Values.ToArray();
                    foreach (string n in snames)
                    {
                        if (n != name)
                        {
                            AutoDetectThreadSub(n);
                        }
                        if (!bAutoDetect || bAutoDetectSuccess)
                        {
                            break;
                        }
                    }
                }
                if (bAutoDetect)
                {
                    Program.GetMainForm().AutoDetectEndNotify(bAutoDetectSuccess);
                }
                if (!bAutoDetect || bAutoDetectSuccess)
                {
                    break;
                }
            }
        }
        /// <summary>
        /// Starts the detection thread unless the flag already marks one as running.
        /// </summary>
        public void AutoDetectStart()
        {
            if (!bAutoDetect)
            {
                bAutoDetect = true;
                threadAutoDetect = new Thread(AutoDetectThread);
                threadAutoDetect.Start();
            }
        }
        /// <summary>
        /// Clears the flag that every probe loop checks and waits up to one second. If the thread
        /// has not ended by then, Join returns anyway and the thread finishes on its own.
        /// </summary>
        public void AutoDetectStop()
        {
            if (bAutoDetect)
            {
                bAutoDetect = false;
                if (threadAutoDetect != null) threadAutoDetect.Join(1000);
            }
        }
        public bool IsAutoDetect()
        {
            return bAutoDetect;
        }

        /// <summary>
        /// Ends the streaming modes, discards unsent commands and sends STOP at once, bypassing the
        /// worker so it goes out even while a reply is awaited. currentCmd is not marked done here;
        /// the worker ends it through its own reply or timeout handling.
        /// </summary>
        public void StopCommand()
        {
            m_supmode = -1;
            m_tunelogmode = false;
            Monitor.Enter(sendq);
            sendq.Clear();
            _sendq_bytecnt = 0;
            Monitor.Exit(sendq);
            SendCommandDirect((int)Const.CMD.STOP);
            Program.GetMainForm().UpdateButtonsAsync();
            Program.GetMainForm().supsymptvalid = false;
        }

        /// <summary>
        /// Returns ReceiveData to buffering into recvbuf, and ends the command in progress so the
        /// worker moves on.
        /// </summary>
        public void ImageModeEnd()
        {
            m_imagemode = false;
            m_imagediva = false;
            m_fsdiva = false;
            if (!currentCmd.done)
            {
                currentCmd.done = true;
            }
        }
        /// <summary>
        /// Takes effect at the next chain step: the next OK in a write chain, or the next
        /// GcommandSend in a read chain.
        /// </summary>
        public void ProgressCancel()
        {
            m_progresscancel = true;
        }
        /// <summary>
        /// Busy means commands are queued or the current one is still open; a closed link is never
        /// busy.
        /// </summary>
        public bool IsBusy()
        {
            bool ret = true;
            if (IsOpen() == false)
            {
                return false;
            }
            Monitor.Enter(sendq);
            if (sendq.Count == 0 && currentCmd.done)
            {
                ret = false;
            }
            Monitor.Exit(sendq);
            return ret;
        }
        /// <summary>
        /// The last COMGET result, or null once RESET or EXFIN has applied it.
        /// </summary>
        public byte[] GetComgetRes()
        {
            return comgetres;
        }
        public int GetSupMode()
        {
            return m_supmode;
        }

        /// <summary>
        /// A queued command. data is the complete frame, timeout is compared with stopwatch
        /// milliseconds since the last send, retrycount is how many resends remain, and done is set
        /// once the command may be replaced.
        /// </summary>
        public struct SendCmdT
        {
            public int id;
            public byte[] data;
            public int timeout;
            public int retrycount;
            public bool done;
        };
        private delegate void RecvByteDelegate(byte[] dat, bool bTrueRecv);

        /// <summary>
        /// Reports the outcome of a pending INIT once and clears the flag, so later calls do
        /// nothing until the next INIT. Success defaults to true, which only InitOK relies on.
        /// </summary>
        private void InitCommandEnd(bool Success = true)
        {
            if (m_bInitializing)
            {
                m_bInitializing = false;
                Program.InitEnd(Success);
            }
        }

        public int GetSuffixLen()
        {
            return iSuffixSize;
        }

    }
}
