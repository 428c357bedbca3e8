// Stand-in for the Windows Runtime's Windows.Networking.Sockets.StreamSocket: a TCP connection to HostName:ServiceName
// (the Bluetooth serial-port services of this machine are TCP endpoints, see Windows.Devices.cs).
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading.Tasks;
using Windows.Storage.Streams;

namespace Windows.Networking.Sockets
{
    public enum SocketProtectionLevel
    {
        PlainSocket,
        BluetoothEncryptionAllowNullAuthentication = 3
    }

    public class StreamSocket : IDisposable
    {
        private static readonly HashSet<string> m_Connected = new HashSet<string>();
        private TcpClient m_Client;
        private string m_Endpoint;
        private SocketChannel m_Channel;

        internal static bool IsConnected(string _endpoint)
        {
            lock (m_Connected)
                return m_Connected.Contains(_endpoint);
        }

        /// <summary>
        /// The protection level is ignored, and the service name must be a decimal port because it
        /// goes to int.Parse, whereas the Windows Runtime's StreamSocket applies the protection
        /// level and also accepts service names.
        /// </summary>
        public async Task ConnectAsync(HostName _remoteHostName, string _remoteServiceName, SocketProtectionLevel _protectionLevel)
        {
            m_Client = new TcpClient();
            await m_Client.ConnectAsync(_remoteHostName.CanonicalName, int.Parse(_remoteServiceName));
            m_Channel = new SocketChannel(m_Client.Client);
            m_Endpoint = _remoteHostName.CanonicalName + ":" + _remoteServiceName;
            lock (m_Connected)
                m_Connected.Add(m_Endpoint);
        }

        public IInputStream InputStream
        {
            get { return m_Channel; }
        }

        public IOutputStream OutputStream
        {
            get { return m_Channel; }
        }

        public void Dispose()
        {
            lock (m_Connected)
                if (m_Endpoint != null)
                    m_Connected.Remove(m_Endpoint);
            m_Client?.Dispose();
        }
    }

    /// <summary>A connected socket; a read waits at most 5 ms.</summary>
    internal class SocketChannel : ByteChannel
    {
        private readonly Socket m_Socket;

        internal SocketChannel(Socket _socket)
        {
            m_Socket = _socket;
        }

        internal override int Read(byte[] _buffer)
        {
            if (!m_Socket.Poll(5000, SelectMode.SelectRead))
                return 0;
            int count = m_Socket.Receive(_buffer);
            if (count == 0)
                throw new ObjectDisposedException(nameof(StreamSocket), "connection closed");
            return count;
        }

        internal override void Write(byte[] _data)
        {
            m_Socket.Send(_data);
        }

        public override void Dispose()
        {
            m_Socket.Dispose();
        }
    }
}
