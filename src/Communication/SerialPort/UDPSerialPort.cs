/*
 * Presents a UDP socket through the serial port interface. Open binds a new UdpClient to the local
 * port given at construction. Write sends each buffer as one datagram to the fixed remote end
 * point, and Read takes the next datagram from any sender. Because there is no connection, IsOpen
 * only tells whether a client exists. Close disposes the client and clears the field, which lets a
 * later Open bind again.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Windows.Devices.SerialCommunication;

namespace caltatra.UwpDevTools.Communication.SerialPort
{
    public class UDPSerialPort : BaseSerialPort
    {
        private UdpClient m_udpClient;
        private int m_LocalPort;
        private IPEndPoint m_remoteEndPoint;

        public UdpClient UdpClient
        {
            get
            {
                return m_udpClient;
            }
        }

        public override int BytesToRead
        {
            get
            {
                if (m_udpClient != null && m_udpClient.Client!=null)
                {
                    return m_udpClient.Client.Available;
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
                // True from Open until Close, whether or not the remote side is reachable.
                return m_udpClient != null;
            }
        }

        #region "Unused properties and methods"
        public override string PortName { get => "UDP"; set { } }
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

        public UDPSerialPort(int _localPort,IPEndPoint _remoteEndPoint)
        {
            this.m_LocalPort = _localPort;
            this.m_remoteEndPoint = _remoteEndPoint;
        }

        public override void Open()
        {            
            // Binding throws a SocketException if the local port is already in use. A port of 0
            // lets the system choose one.
            m_udpClient = new UdpClient(this.m_LocalPort);
        }

        public override async Task OpenAsync()
        {
            m_udpClient = new UdpClient(this.m_LocalPort);
            // The client is bound synchronously on the line above, and this short delay is the
            // only awaited step.
            await Task.Delay(5);
        }

        public override void Close()
        {
            if (m_udpClient != null)
            {
                m_udpClient.Dispose();
            }
            // Clearing the field makes IsOpen false and lets Open create a fresh client.
            m_udpClient = null;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {           
            // Available can count several queued datagrams, but Receive returns only one. For
            // example, with a 6 byte and a 4 byte datagram waiting, PortControl.ReceiveData
            // allocates 10 bytes and trims the result to the 6 bytes of the first.
            return m_udpClient.Client.Receive(buffer, offset, count, SocketFlags.None);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {   
            m_udpClient.Client.SendTo(buffer, offset, count, SocketFlags.None, this.m_remoteEndPoint);            
        }
    }
}
