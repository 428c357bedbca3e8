using System;
using System.Threading.Tasks;
using System.Net;

namespace caltatra.UwpDevTools.Communication.SerialPort
{
    public class PortControl
    {
        private BaseSerialPort m_serialPort;

		/// <summary>
		/// Kept short because PortControl polls BytesToRead and reads only what is already waiting,
		/// rather than relying on the port timeout.
		/// </summary>
		private const int DefaultReadTimeout = 10; // It is set to 10ms since the timeout mechanism in this class requires some overhead for reading the Body in our test system
		private const int DefaultWriteTimeout = 50;

        /// <summary>
        /// When _isUSB is true no port is created, and any member that touches the port throws a
        /// NullReferenceException.
        /// </summary>
        public PortControl(bool _isUSB)
        {
            if (!_isUSB)
            {
                m_serialPort = new UwpSerialPort();
            }
        }
        /// <summary>
        /// UDP is checked before TCP. If both flags are set, TCP wins because it assigns last, and
        /// in both network cases the serial settings below are skipped. A PortType of wPT_BLUETOOTH
        /// selects Bluetooth. A negative PortNumber leaves PortName as the bare prefix, for example prefix
        /// "COM" with number 3 gives "COM3".
        /// </summary>
        public PortControl(ReaderConnectionSettings _rcSettings, bool _isHostV2 = false)
        {
            if (_rcSettings.IsUdpReader)
            {
                m_serialPort = new UDPSerialPort(_rcSettings.LocalPort, new IPEndPoint(IPAddress.Parse(_rcSettings.RemoteIpAddr), _rcSettings.RemotePort));
            }

            if(_rcSettings.IsTcpReader)
            {
                m_serialPort = new TCPSerialPort(new IPEndPoint(IPAddress.Parse(_rcSettings.RemoteIpAddr), _rcSettings.RemotePort));
            }

            if(m_serialPort==null)
            {
                if (_rcSettings.PortType == USB.Constants.wPT_BLUETOOTH)
                {
                    m_serialPort = new UwpBluetoothPort();
                    m_serialPort.PortName = _rcSettings.PortPrefix;
                    if (_rcSettings.PortNumber >= 0)
                    {
                        m_serialPort.PortName += _rcSettings.PortNumber;
                    }
                }
                else
                {
                    if (_isHostV2)
                    {
                        if (_rcSettings.IsPCanReader)
                        {
                            m_serialPort = new Hostv2PCanPort();
                        }
                        else
                        {
                            m_serialPort = new Hostv2SerialPort();
                        }
                    }
                    else
                    {
                        m_serialPort = new UwpSerialPort();
                    }
                    m_serialPort.PortName = _rcSettings.PortPrefix;
                    if (_rcSettings.PortNumber >= 0)
                    {
                        m_serialPort.PortName += _rcSettings.PortNumber;
                    }
                }
                // The cast truncates any fractional or wider Baudrate value to int.
                m_serialPort.BaudRate = (int)_rcSettings.Baudrate;
                m_serialPort.Parity = Windows.Devices.SerialCommunication.SerialParity.None;
                m_serialPort.DataBits = 8;
                m_serialPort.StopBits = Windows.Devices.SerialCommunication.SerialStopBitCount.One;
                m_serialPort.Handshake = Windows.Devices.SerialCommunication.SerialHandshake.None;
                m_serialPort.ReadTimeout = DefaultReadTimeout;
                m_serialPort.WriteTimeout = DefaultWriteTimeout;
                m_serialPort.DtrEnable = false;
                m_serialPort.RtsEnable = false;
            }

        }

        /// <summary>
        /// The finalizer runs on the finalizer thread, and ClosePort swallows any exception there,
        /// so a close that fails at that point goes unnoticed.
        /// </summary>
        ~PortControl()
        {
            if (m_serialPort != null && IsOpen)
            {
                ClosePort();
            }
        }

        public bool IsOpen
        {
            get
            {
                return m_serialPort.IsOpen;
            }
        }
        public int Baudrate
        {
            set
            {
                m_serialPort.BaudRate = value;
            }
            get
            {
                return m_serialPort.BaudRate;
            }
        }
        public bool DtrEnable
        {
            get
            {
                return m_serialPort.DtrEnable;
            }
            set
            {
                m_serialPort.DtrEnable = value;
            }
        }
        public bool RtsEnable
        {
            get
            {
                return m_serialPort.RtsEnable;
            }
            set
            {
                m_serialPort.RtsEnable = value;
            }
        }

        /// <summary>
        /// Returns null unless the link is TCP and currently connected.
        /// </summary>
        public IPEndPoint TcpLocalEndPoint
        {
            get
            {
                if (m_serialPort is TCPSerialPort && m_serialPort.IsOpen)
                {
                    return (m_serialPort as TCPSerialPort).TcpClient.Client.LocalEndPoint as IPEndPoint;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// DTR is dropped before Close so the line is released in a known state. Exceptions are
        /// swallowed, so callers cannot tell whether the close worked.
        /// </summary>
        public void ClosePort()
        {
            try
            {
                if (m_serialPort.IsOpen)
                {
                    m_serialPort.DtrEnable = false;
                    m_serialPort.Close();
                }
            }
            // Closed Mono FunctionThreads
            catch
            {
            }
        }

        /// <summary>
        /// Every line setting is applied before Open so the port opens with them in place. Any
        /// exception from Open gives false.
        /// </summary>
        public bool OpenPort(string _portName, int _baudrate)
        {
            m_serialPort.PortName = _portName;
            m_serialPort.BaudRate = _baudrate;
            m_serialPort.Parity = Windows.Devices.SerialCommunication.SerialParity.None;
            m_serialPort.DataBits = 8;
            m_serialPort.StopBits = Windows.Devices.SerialCommunication.SerialStopBitCount.One;
            m_serialPort.Handshake = Windows.Devices.SerialCommunication.SerialHandshake.None;
            m_serialPort.ReadTimeout = DefaultReadTimeout;
            m_serialPort.WriteTimeout = DefaultWriteTimeout;
            m_serialPort.DtrEnable = false;
            m_serialPort.RtsEnable = false;
            try
            {
                m_serialPort.Open();

                // Just workaround: DtrEnable needs to be set to true for serial port. otherwise read byte eventhough error when reading little amount of data like 2 bytes.
                if (m_serialPort is UwpSerialPort)
                {
                    // DTR is raised only after Open, and only for UwpSerialPort. Setting it
                    // earlier is overwritten by the false written above.
                    m_serialPort.DtrEnable = true;
                }
            }
            // Test for Mono Bugs concerning COM Ports
            catch
            {
                return false;
            }

            return IsOpen;
        }
        /// <summary>
        /// Returns true straight away if already open, without reapplying any settings.
        /// </summary>
        public bool OpenPort()
        {
            if (IsOpen)
            {
                return true;
            }
            try
            {
                m_serialPort.Open();

                // Just workaround: DtrEnable needs to be set to true for serial port. otherwise read byte eventhough error when reading little amount of data like 2 bytes.
                if (m_serialPort is UwpSerialPort)
                {
                    m_serialPort.DtrEnable = true;
                }
            }
            // Test for Mono Bugs concerning COM Ports
            catch
            {
                return false;
            }

            try
            {
                return this.IsOpen;
            }
            // Test for Mono Bugs concerning COM Ports
            catch
            {
            }

            return false;
        }
        public async Task<bool> OpenPortAsync()
        {
            if (IsOpen)
            {
                return true;
            }

            try
            {
                await m_serialPort.OpenAsync();

                // Just workaround: DtrEnable needs to be set to true for serial port. otherwise read byte eventhough error when reading little amount of data like 2 bytes.
                if (m_serialPort is UwpSerialPort)
                {
                    m_serialPort.DtrEnable = true;
                }
            }
            // Test for Mono Bugs concerning COM Ports
            catch
            {
                return false;
            }

            try
            {
                return this.IsOpen;
            }
            // Test for Mono Bugs concerning COM Ports
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Reads everything waiting, cut to the bytes Read returns. It returns null when the port is
        /// closed, when the read throws, when nothing is waiting or when there is no port.
        /// </summary>
        public byte[] ReceiveData(ref int _bytesRead)
        {
            _bytesRead = 0;
            if (m_serialPort != null)
            {
                if (!m_serialPort.IsOpen)
                {
                    return null;
                }
                byte[] TmpBytes = new byte[m_serialPort.BytesToRead];
                if (TmpBytes.Length == 0)
                {
                    return null;
                }
                try
                {
                    Array.Resize(ref TmpBytes, m_serialPort.Read(TmpBytes, 0, TmpBytes.Length));
                }
                // Test for Mono Bugs concerning COM Ports
                catch
                {
                    return null;
                }
                _bytesRead += TmpBytes.Length;
                return TmpBytes;
            }
            else
            {
                return null;
            }
        }

        public byte[] ReceiveData()
        {
            int tmpBytes = 0;
            return ReceiveData(ref tmpBytes);
        }

        /// <summary>
        /// Returns null unless at least _bytesToRead bytes are already waiting, so it never waits
        /// for more. A count of zero or less also gives null. The buffer keeps its full length even
        /// if Read stores fewer bytes, and _bytesRead reports the real count.
        /// </summary>
        public byte[] ReceiveData(int _bytesToRead, out int _bytesRead)
        {
            _bytesRead = 0;
            if (m_serialPort != null)
            {
                if (!m_serialPort.IsOpen)
                {
                    return null;
                }
                if (_bytesToRead < 0)
                {
                    return null;
                }
                if (m_serialPort.BytesToRead < _bytesToRead)
                {
                    return null;
                }
                byte[] TmpBytes = new byte[_bytesToRead];
                if (TmpBytes.Length == 0)
                {
                    return null;
                }
                try
                {
                    _bytesRead = m_serialPort.Read(TmpBytes, 0, TmpBytes.Length);

                }
                // Test for Mono Bugs concerning COM Ports
                catch
                {
                    return null;
                }
                return TmpBytes;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns false without blocking when nothing is waiting. _bRead is 0 whenever the result
        /// is false.
        /// </summary>
        public bool ReceiveByte(out byte _bRead)
        {
            _bRead = 0;
            if (m_serialPort != null)
            {
                if (!m_serialPort.IsOpen)
                {
                    return false;
                }
                if (m_serialPort.BytesToRead > 0)
                {
                    byte[] TMPBuffer = new byte[1];
                    try
                    {
                        m_serialPort.Read(TMPBuffer, 0, 1);
                    }
                    // Test for Mono Bugs concerning COM Ports
                    catch
                    {
                        return false;
                    }
                    _bRead = TMPBuffer[0];
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A null _data throws a NullReferenceException from _data.Length, which the catch turns
        /// into false.
        /// </summary>
        public bool SendData(byte[] _data)
        {
            if (m_serialPort != null)
            {
                if (!m_serialPort.IsOpen)
                {
                    return false;
                }
                try
                {
                    m_serialPort.Write(_data, 0, _data.Length);
                }
                catch
                {
                    return false;
                }
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Discards whatever is waiting by reading it once. Bytes that arrive afterwards are kept.
        /// </summary>
        public void ClearBuffer()
        {
            int TmpInt = 0;
            ReceiveData(ref TmpInt);
        }

        public int BytesToRead
        {
            get
            {
                return m_serialPort.BytesToRead;
            }
        }
    }
}
