/*
 * Presents a TCP connection to one fixed remote end point through the serial port interface. The
 * constructor creates the TcpClient, Open or OpenAsync connects it, and Read and Write pass
 * straight to the underlying socket's Receive and Send. IsOpen and BytesToRead come from that
 * socket's Connected and Available values. The serial settings are constants whose setters do
 * nothing.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Windows.Devices.SerialCommunication;

namespace caltatra.UwpDevTools.Communication.SerialPort
{
    class TCPSerialPort : BaseSerialPort
    {
        /// <summary>
        /// Created once in the constructor and never replaced. Close disposes it but keeps the
        /// reference.
        /// </summary>
        private TcpClient m_tcpClient;

        private IPEndPoint m_remoteEndPoint;

        public TcpClient TcpClient
        {
            get
            {
                return m_tcpClient;
            }
        }

        public override int BytesToRead
        {
            get
            {
                if (m_tcpClient != null && m_tcpClient.Client != null)
                {
                    return m_tcpClient.Client.Available;
                }
                else
                {
                    return 0;
                }
            }
        }
        public override bool IsOpen
        {
            get
            {
                // Socket.Connected reports the state as of the last operation, so a peer that has
                // gone away can still show as open until a send or receive fails.
                return m_tcpClient != null && m_tcpClient.Client != null && m_tcpClient.Client.Connected;
            }
        }

        #region "Unused properties and methods"
        /// <summary>
        /// Getters return constants and setters discard their values, so settings that PortControl
        /// writes have no effect here.
        /// </summary>
        public override string PortName { get => "TCP"; set { } }
        public override int BaudRate { get => 0; set { } }
        public override SerialParity Parity { get => SerialParity.None; set { } }
        public override int DataBits { get => 0; set { } }
        public override SerialStopBitCount StopBits { get => SerialStopBitCount.One; set { } }
        public override SerialHandshake Handshake { get => SerialHandshake.None; set { } }
        public override int ReadTimeout { get => 0; set { } }
        public override int WriteTimeout { get => 0; set { } }
        public override bool DtrEnable { get => false; set { } }
        public override bool RtsEnable { get => false; set { } }

        #endregion

        public TCPSerialPort(IPEndPoint _remoteEndPoint)
        {
            this.m_remoteEndPoint = _remoteEndPoint;
            m_tcpClient = new TcpClient();
        }

        public override void Open()
        {
            // Blocks until the connection attempt completes. GetResult rethrows any failure, such
            // as a refused connection, and PortControl's OpenPort catches it and returns false.
            m_tcpClient.ConnectAsync(this.m_remoteEndPoint.Address, this.m_remoteEndPoint.Port).GetAwaiter().GetResult();
        }

        public override async Task OpenAsync()
        {
            await m_tcpClient.ConnectAsync(this.m_remoteEndPoint.Address, this.m_remoteEndPoint.Port);
        }

        public override void Close()
        {
            // A client that never connected or failed to connect is disposed too.
            if (m_tcpClient != null)
            {
                m_tcpClient.Dispose();
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Blocks until data arrives and returns the count received, which is 0 once the peer
            // has closed. PortControl calls it only after BytesToRead shows data waiting.
            return m_tcpClient.Client.Receive(buffer, offset, count, SocketFlags.None);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            m_tcpClient.Client.Send(buffer, offset, count, SocketFlags.None);
        }
    }
}
