/*
 * Opens one link to a peer over TCP, UDP or a serial port and moves bytes both ways. Each Open
 * method returns -1 without acting while a link is receiving; otherwise it returns 0 on success
 * and -1 on a socket or port failure. Received data arrives on background threads through the TCP
 * and UDP receive callbacks or the serial DataReceived event, is copied into a fresh array by
 * OnReceive and handed to Program.ReceiveData. Sending goes through the send method that matches
 * the open link, and Close shuts every link object held so that a new Open call can succeed.
 */
using System;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;

namespace WB2FSupportTool
{
    class Transport
    {
        public SerialPort comport= null;
        /// <summary>
        /// Set in OpenTcp and cleared by Close; the TCP receive callback compares against it to
        /// tell the current socket from a closed one.
        /// </summary>
        private Socket tcpport = null;
        private UdpClient udpport = null;
        /// <summary>
        /// Destination for udpSend; datagrams are accepted from any sender on the local port.
        /// </summary>
        private string udpremotehost;
        private int udpremoteport;

        /// <summary>
        /// Every TCP receive lands in this one buffer, so OnReceive copies the bytes out before the
        /// next receive is posted.
        /// </summary>
        public byte[] tcpBuffer = new byte[tcpBufferSize];
        public const int tcpBufferSize = 1024;

        /// <summary>
        /// Set once a link is receiving and cleared by Close or when the TCP peer ends the link;
        /// while it is set, every Open call returns -1.
        /// </summary>
        private bool startedReceiving = false;
        public int OpenTcp(string remote, int port, int tmoms)
        {
            int ret = 0;
            if (startedReceiving == true)
            {
                return -1;
            }
            
            try
            {
                this.tcpport = new Socket(SocketType.Stream, ProtocolType.Tcp);
                // Connect blocks until it succeeds or fails, and only then is the first receive
                // posted.
                this.tcpport.Connect(remote, port);
                this.tcpport.BeginReceive(this.tcpBuffer, 0, this.tcpBuffer.Length,SocketFlags.None, this.tcpReceiveCallback, this.tcpport);
                startedReceiving = true;
            }
            catch(SocketException ex)
            {
                ret = -1;
            }
            catch (System.AggregateException ex)
            {
                if (ex.InnerException is SocketException)
                {
                    ret = -1;
                }
            }

            return ret;
        }
        public int OpenUdp(string remote, int port, int localport)
        {
            int ret = 0;
            if (startedReceiving == true)
            {
                return -1;
            }

            try
            {
                // Binds the given local port; a port already in use throws SocketException and
                // yields -1.
                this.udpport = new UdpClient(localport);
                this.udpremotehost = remote;
                this.udpremoteport = port;
                this.udpport.BeginReceive(this.udpReceiveCallback, this.udpport);
                startedReceiving = true;
            }
            catch (SocketException ex)
            {
                ret = -1;
            }
            catch (System.AggregateException ex)
            {
                if (ex.InnerException is SocketException)
                {
                    ret = -1;
                }
            }
            return ret;
        }
        public int OpenSerial(
            string name, int baud, Parity parity, int datalen, StopBits stopbit )
        {
            int ret = 0;

            if (startedReceiving == true)
            {
                return -1;
            }


            try
            {
                // Invalid arguments make the constructor throw, reported as -1 before any handler
                // is attached.
                comport = new SerialPort(name, baud, parity, datalen, stopbit);
            }
            catch (Exception ex)
            {
                ret = -1;
                return ret;
            }

            // The handlers are attached before Open, so they are in place for the first event
            // after the port opens.
            comport.DataReceived += new SerialDataReceivedEventHandler(comport_DataReceived);
            comport.ErrorReceived += new SerialErrorReceivedEventHandler(comport_ErrorReceived);
            comport.PinChanged += new SerialPinChangedEventHandler(comport_PinChanged);
            comport.Handshake = Handshake.None;
            comport.RtsEnable = true;
            // Mono does not implement ParityReplace; the open goes on without it.
            try { comport.ParityReplace = 0x00; } catch (NotImplementedException) { }
            // Read waits at most 10 ms for bytes.
            comport.ReadTimeout = 10;
            try { comport.ParityReplace = 0x00; } catch (NotImplementedException) { }
            // The buffer size comes from tool setting 11011, which must exist in
            // Program.toolSettingData; this lookup is outside any try, so its failure escapes the
            // method.
            comport.ReadBufferSize = Program.toolSettingData.GetIntData(11011);
            try
            {
                comport.Open();
                startedReceiving = true;
            }
            catch 
            {
                ret = -1;
            }
            return ret;

        }

        /// <summary>
        /// Runs on the serial port's event thread; it sets Program.mTileAddStr to " !" and calls
        /// Program.SendErrorReceived, and the port stays open.
        /// </summary>
        void comport_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            Program.mTileAddStr = " !";

            Program.SendErrorReceived();
            System.Diagnostics.Trace.WriteLine("COM port error !" + e.EventType.ToString());
        }

        private void tcpReceiveCallback(IAsyncResult asyncResult)
        {
            Socket socket = (Socket)asyncResult.AsyncState;
            int recv = -1;
            try
            {
                recv = socket.EndReceive(asyncResult);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            // A receive count of 0 means the peer closed the connection, and -1 that the receive
            // failed (a reset, or a socket that Close has closed). The socket is closed and no
            // further receive is posted. While it is still the link's socket, OpenTcp may then be
            // used again.
            if (recv > 0)
            {
                this.OnReceive(this.tcpBuffer, recv);
                // The next receive is posted only after OnReceive returns. Data is therefore
                // handed on in arrival order and the shared buffer is never overwritten while it
                // is in use. Close may have closed the socket meanwhile; then the link has ended.
                try
                {
                    socket.BeginReceive(this.tcpBuffer, 0, this.tcpBuffer.Length, SocketFlags.None, this.tcpReceiveCallback, socket);
                }
                catch (ObjectDisposedException)
                {
                }
            }
            else
            {
                if (socket == this.tcpport)
                {
                    startedReceiving = false;
                }
                socket.Close();
            }
        }
        private void udpReceiveCallback(IAsyncResult ar)
        {
            // Closing the client in Close ends the pending receive with an exception, which lands
            // in the general catch below.
            UdpClient he = (UdpClient)ar.AsyncState;
            IPEndPoint e = null;
            byte[] buf;
            try
            {
                buf = he.EndReceive(ar, ref e);
            }
            catch (SocketException sex)
            {
                // A reset, reported after a send to a port with no listener, keeps the link
                // receiving. After any other error the UDP link stops receiving until it is
                // reopened.
                Console.WriteLine("受信エラー({0}/{1})", sex.Message, sex.ErrorCode);
                if (sex.SocketErrorCode == SocketError.ConnectionReset)
                {
                    he.BeginReceive(this.udpReceiveCallback, he);
                }
                return;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Socketは閉じられています。");
                return;
            }
            // The array from EndReceive holds exactly one datagram, which OnReceive copies before
            // passing it on.
            this.OnReceive(buf);

            // Close may have closed the client while OnReceive ran; then the link has ended.
            try
            {
                he.BeginReceive(this.udpReceiveCallback, he);
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void tcpSend(byte[] data) {
            try
            {
                this.tcpport.Send(data);
            }
            catch
            {
                // The peer may have closed the socket; report it as serialSend does.
                Program.WritePortErrorAsync();
            }
        }
        /// <summary>
        /// Unlike the other sends, failures here are not caught and reach the caller, and OpenUdp
        /// must have run first.
        /// </summary>
        public void udpSend(byte[] data) { this.udpport.Send(data, data.Length, this.udpremotehost, this.udpremoteport); }
        public void serialSend(byte[] data) {
            try
            {
                comport.Write(data, 0, data.Length);
            }
            catch
            {
                Program.WritePortErrorAsync();
            }
        }
        public void Send(byte[] data) { }

        private void comport_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            int len = 0;

            try
            {
                // The event may fire with nothing left to read, and a port closed meanwhile
                // throws; both end the handler quietly.
                len = this.comport.BytesToRead;
                if (len <= 0)
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                return;
            }

            try
            {
                byte[] dat = new byte[len];

                // Read may return fewer bytes than BytesToRead announced, so only the returned
                // count is passed on; any exception from Read or from the receiver is swallowed.
                this.OnReceive(dat, comport.Read(dat, 0, len));
            }
            catch (Exception ex)
            {
            }
        }

        void comport_PinChanged(object sender, SerialPinChangedEventArgs e)
        {

        }

        #region

        /// <summary>
        /// Passes a private copy, so the receiver may keep the array; null is passed on as null,
        /// and any exception from Program.ReceiveData is swallowed.
        /// </summary>
        private void OnReceive(byte[] data) {
            try
            {
                byte[] dat = null;
                if (data != null)
                {
                    dat = new byte[data.Length];
                    Buffer.BlockCopy(data, 0, dat, 0, data.Length);
                }
                Program.ReceiveData(dat);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Copies only the first len bytes, since the TCP buffer is larger than the data and is
        /// reused by the next receive.
        /// </summary>
        private void OnReceive(byte[] data, int len)
        {
            try
            {
                byte[] dat = null;
                if (data != null)
                {
                    dat = new byte[len];
                    Buffer.BlockCopy(data, 0, dat, 0, dat.Length);
                }
                Program.ReceiveData(dat);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clearing tcpport here means the TCP callback that this close triggers no longer matches
        /// tcpport, so it cannot clear startedReceiving for a link opened later.
        /// </summary>
        public void Close() {
            if (tcpport != null)
            {
                tcpport.Close();
                tcpport = null;
            }
            if (udpport != null)
            {
                udpport.Close();
                udpport = null;
            }
            if (comport != null)
            {
                if (comport.IsOpen)
                {
                    try
                    {
                        comport.Close();
                    }catch{
                    
                    }
                }
                comport = null;
            }
            startedReceiving = false;
        }

        /// <summary>
        /// Reports whether a link object is held, not whether it is connected; one whose open
        /// failed still counts until Close.
        /// </summary>
        public bool IsTransportOpen()
        {
            if (tcpport != null)
                return true;
            if (udpport != null)
                return true;
            if (comport != null)
                return true;
            return false;
        }

        /// <summary>
        /// With no serial port, as on TCP or UDP, CTS is reported as held.
        /// </summary>
        public bool CtsHolding()
        {
            if (comport == null)
                return true;

            return comport.CtsHolding;

        }

        #endregion
    }
}
