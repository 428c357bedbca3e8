// Stand-in for the Windows Runtime's device APIs: Windows.Devices.SerialCommunication.SerialDevice opens the device
// node its id names (a tty or a pseudo-terminal) through libc as a raw byte stream (termios) with the baud rate, data
// bits, parity and stop bits set on it.
// Windows.Devices.Enumeration lists the serial device nodes (UWP_SERIAL_DEVICES, ';'-separated paths, else
// /dev/ttyS*, ttyUSB*, ttyACM*, ttyAMA*) and the paired Bluetooth devices. Windows.Devices.Bluetooth(.Rfcomm): the
// paired devices' serial-port services come from UWP_BLUETOOTH_DEVICES ("Name=127.0.0.1:port;..."), each a TCP
// endpoint that a StreamSocket connects to; a device is Connected while a socket is connected to its endpoint.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Storage.Streams;

namespace Windows.Devices.Enumeration
{
    public class DeviceInformation
    {
        internal DeviceInformation(string _id, string _name)
        {
            Id = _id;
            Name = _name;
        }

        public string Id { get; }

        public string Name { get; }

        public static Task<DeviceInformationCollection> FindAllAsync(string _selector)
        {
            IEnumerable<DeviceInformation> found;
            if (_selector == SerialCommunication.SerialDevice.GetDeviceSelector())
                found = SerialCommunication.SerialDevice.DevicePaths().Select(p => new DeviceInformation(p, Path.GetFileName(p)));
            else if (_selector == Bluetooth.BluetoothDevice.GetDeviceSelector())
                found = Bluetooth.BluetoothDevice.Paired().Select(d => new DeviceInformation(_selector + "#" + d.Key, d.Key));
            else if (_selector == Bluetooth.Rfcomm.RfcommDeviceService.GetDeviceSelector(Bluetooth.Rfcomm.RfcommServiceId.SerialPort))
                found = Bluetooth.BluetoothDevice.Paired().Select(d => new DeviceInformation(_selector + "#" + d.Key, d.Key));
            else
                found = new DeviceInformation[0];
            return Task.FromResult(new DeviceInformationCollection(found.ToList()));
        }
    }

    public class DeviceInformationCollection : IReadOnlyList<DeviceInformation>
    {
        private readonly List<DeviceInformation> m_Devices;

        internal DeviceInformationCollection(List<DeviceInformation> _devices)
        {
            m_Devices = _devices;
        }

        public int Count
        {
            get { return m_Devices.Count; }
        }

        public DeviceInformation this[int _index]
        {
            get { return m_Devices[_index]; }
        }

        public IEnumerator<DeviceInformation> GetEnumerator()
        {
            return m_Devices.GetEnumerator();
        }

        global::System.Collections.IEnumerator global::System.Collections.IEnumerable.GetEnumerator()
        {
            return m_Devices.GetEnumerator();
        }
    }
}

namespace Windows.Devices.SerialCommunication
{
    public enum SerialParity
    {
        None,
        Odd,
        Even,
        Mark,
        Space
    }

    public enum SerialStopBitCount
    {
        One,
        OnePointFive,
        Two
    }

    public enum SerialHandshake
    {
        None,
        RequestToSend,
        XOnXOff,
        RequestToSendXOnXOff
    }

    public class SerialDevice : IDisposable
    {
        private readonly FdChannel m_Channel;

        private SerialDevice(string _id, FdChannel _channel)
        {
            PortName = _id;
            m_Channel = _channel;
            m_Channel.Device = this;
            m_Channel.SetLine();
        }

        public static string GetDeviceSelector()
        {
            return "System.Devices.InterfaceClassGuid:=serial";
        }

        internal static IEnumerable<string> DevicePaths()
        {
            string setting = Environment.GetEnvironmentVariable("UWP_SERIAL_DEVICES");
            if (!string.IsNullOrEmpty(setting))
                return setting.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            return new[] { "ttyS", "ttyUSB", "ttyACM", "ttyAMA" }.SelectMany(p => Directory.GetFiles("/dev", p + "*")).OrderBy(p => p);
        }

        /// <summary>The device node _deviceId opened read/write, or null when it cannot be opened.</summary>
        public static Task<SerialDevice> FromIdAsync(string _deviceId)
        {
            int fd = FdChannel.open(_deviceId, FdChannel.O_RDWR | FdChannel.O_NOCTTY);
            return Task.FromResult(fd < 0 ? null : new SerialDevice(_deviceId, new FdChannel(fd)));
        }

        /// <summary>
        /// PortName is the id exactly as given, which here is a device path, whereas the Windows
        /// Runtime gives the port's own name, such as COM3.
        /// </summary>
        public string PortName { get; }

        private uint m_BaudRate = 9600;
        private SerialParity m_Parity;
        private ushort m_DataBits = 8;
        private SerialStopBitCount m_StopBits;

        public uint BaudRate
        {
            get { return m_BaudRate; }
            set { m_BaudRate = value; m_Channel.SetLine(); }
        }

        public SerialParity Parity
        {
            get { return m_Parity; }
            set { m_Parity = value; m_Channel.SetLine(); }
        }

        public ushort DataBits
        {
            get { return m_DataBits; }
            set { m_DataBits = value; m_Channel.SetLine(); }
        }

        public SerialStopBitCount StopBits
        {
            get { return m_StopBits; }
            set { m_StopBits = value; m_Channel.SetLine(); }
        }

        /// <summary>
        /// Handshake, WriteTimeout, IsDataTerminalReadyEnabled and IsRequestToSendEnabled are only
        /// stored in this stub and never reach the line, whereas the Windows Runtime's SerialDevice
        /// applies each of them to the port.
        /// </summary>
        public SerialHandshake Handshake { get; set; }

        public TimeSpan ReadTimeout { get; set; }

        public TimeSpan WriteTimeout { get; set; }

        public bool IsDataTerminalReadyEnabled { get; set; }

        public bool IsRequestToSendEnabled { get; set; }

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
            m_Channel.Dispose();
        }
    }

    /// <summary>A device node's file descriptor; a read waits at most the device's ReadTimeout (poll).</summary>
    internal class FdChannel : ByteChannel
    {
        internal const int O_RDWR = 2, O_NOCTTY = 0x100;
        private const short POLLIN = 1;
        private readonly object m_Lock = new object();
        private int m_Fd;

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int fd;
            public short events;
            public short revents;
        }

        [DllImport("libc", SetLastError = true)]
        internal static extern int open(string _path, int _flags);

        [DllImport("libc", SetLastError = true)]
        private static extern int close(int _fd);

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr read(int _fd, byte[] _buffer, UIntPtr _count);

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr write(int _fd, byte[] _buffer, UIntPtr _count);

        [DllImport("libc", SetLastError = true)]
        private static extern int poll([In, Out] PollFd[] _fds, UIntPtr _count, int _timeout);

        // struct termios goes to libc as an opaque buffer; c_cflag is its third 32-bit field on x86 and Arm
        [DllImport("libc", SetLastError = true)]
        private static extern int tcgetattr(int _fd, byte[] _termios);

        [DllImport("libc")]
        private static extern void cfmakeraw(byte[] _termios);

        [DllImport("libc", SetLastError = true)]
        private static extern int cfsetspeed(byte[] _termios, uint _speed);

        [DllImport("libc", SetLastError = true)]
        private static extern int tcsetattr(int _fd, int _optionalActions, byte[] _termios);

        private const int C_CFLAG = 8, CSIZE = 0x30, CSTOPB = 0x40, PARENB = 0x100, PARODD = 0x200, CMSPAR = 0x40000000;

        internal FdChannel(int _fd)
        {
            m_Fd = _fd;
        }

        internal SerialDevice Device;

        /// <summary>Puts the line in raw mode with the device's baud rate, data bits, parity and stop bits.</summary>
        internal void SetLine()
        {
            int fd = m_Fd;
            byte[] termios = new byte[256];
            if (fd < 0 || tcgetattr(fd, termios) != 0)
                return;
            cfmakeraw(termios);
            cfsetspeed(termios, Device.BaudRate);
            int cflag = BitConverter.ToInt32(termios, C_CFLAG) & ~(CSIZE | CSTOPB | PARENB | PARODD | CMSPAR);
            cflag |= ((Device.DataBits - 5) << 4) & CSIZE;
            // OnePointFive also sets CSTOPB here, so it gives two stop bits, unlike the Windows
            // Runtime, which sets one and a half stop bits on the port.
            if (Device.StopBits != SerialStopBitCount.One)
                cflag |= CSTOPB;
            if (Device.Parity != SerialParity.None)
                cflag |= PARENB;
            if (Device.Parity == SerialParity.Odd || Device.Parity == SerialParity.Mark)
                cflag |= PARODD;
            if (Device.Parity == SerialParity.Mark || Device.Parity == SerialParity.Space)
                cflag |= CMSPAR;
            BitConverter.GetBytes(cflag).CopyTo(termios, C_CFLAG);
            tcsetattr(fd, 0, termios);
        }

        internal override int Read(byte[] _buffer)
        {
            lock (m_Lock)
            {
                if (m_Fd < 0)
                    throw new ObjectDisposedException(nameof(SerialDevice));
                var fds = new[] { new PollFd { fd = m_Fd, events = POLLIN } };
                int timeout = Math.Max(1, (int)Device.ReadTimeout.TotalMilliseconds);
                if (poll(fds, (UIntPtr)1, timeout) <= 0 || (fds[0].revents & POLLIN) == 0)
                    return 0;
                long count = (long)read(m_Fd, _buffer, (UIntPtr)_buffer.Length);
                if (count < 0)
                    throw new IOException("read failed: " + Marshal.GetLastWin32Error());
                return (int)count;
            }
        }

        internal override void Write(byte[] _data)
        {
            int fd = m_Fd;
            if (fd < 0)
                throw new ObjectDisposedException(nameof(SerialDevice));
            if ((long)write(fd, _data, (UIntPtr)_data.Length) != _data.Length)
                throw new IOException("write failed: " + Marshal.GetLastWin32Error());
        }

        public override void Dispose()
        {
            lock (m_Lock)
            {
                if (m_Fd >= 0)
                    close(m_Fd);
                m_Fd = -1;
            }
        }
    }
}

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothConnectionStatus
    {
        Disconnected,
        Connected
    }

    public class BluetoothDevice
    {
        private readonly string m_Endpoint;

        internal BluetoothDevice(string _name, string _endpoint)
        {
            Name = _name;
            m_Endpoint = _endpoint;
        }

        public static string GetDeviceSelector()
        {
            return "System.Devices.Aep.ProtocolId:=bluetooth";
        }

        /// <summary>The paired devices by name, each with its serial-port endpoint "host:port".</summary>
        internal static IEnumerable<KeyValuePair<string, string>> Paired()
        {
            string setting = Environment.GetEnvironmentVariable("UWP_BLUETOOTH_DEVICES") ?? string.Empty;
            return setting.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(d => d.Split('='))
                .Select(d => new KeyValuePair<string, string>(d[0], d[1]));
        }

        public string Name { get; }

        internal string Endpoint
        {
            get { return m_Endpoint; }
        }

        public BluetoothConnectionStatus ConnectionStatus
        {
            // Connected here only means that a StreamSocket in this process holds a connection to
            // the device's endpoint, unlike the Windows Runtime, which reports the device's actual
            // Bluetooth link.
            get { return Networking.Sockets.StreamSocket.IsConnected(m_Endpoint) ? BluetoothConnectionStatus.Connected : BluetoothConnectionStatus.Disconnected; }
        }
    }
}

namespace Windows.Devices.Bluetooth.Rfcomm
{
    public class RfcommServiceId
    {
        private RfcommServiceId()
        {
        }

        public static RfcommServiceId SerialPort { get; } = new RfcommServiceId();
    }

    public class RfcommDeviceService : IDisposable
    {
        private RfcommDeviceService(BluetoothDevice _device)
        {
            Device = _device;
            string[] endpoint = _device.Endpoint.Split(':');
            ConnectionHostName = new Networking.HostName(endpoint[0]);
            ConnectionServiceName = endpoint[1];
        }

        /// <summary>
        /// The service id is ignored, so every id gives the serial-port selector, unlike the
        /// Windows Runtime, whose selector names the service that was passed.
        /// </summary>
        public static string GetDeviceSelector(RfcommServiceId _serviceId)
        {
            return "System.Devices.AepService.ProtocolId:=rfcomm-serialport";
        }

        public static Task<RfcommDeviceService> FromIdAsync(string _deviceId)
        {
            string name = _deviceId.Substring(_deviceId.IndexOf('#') + 1);
            KeyValuePair<string, string> device = BluetoothDevice.Paired().FirstOrDefault(d => d.Key == name);
            return Task.FromResult(device.Key == null ? null : new RfcommDeviceService(new BluetoothDevice(device.Key, device.Value)));
        }

        public BluetoothDevice Device { get; }

        public Networking.HostName ConnectionHostName { get; }

        public string ConnectionServiceName { get; }

        /// <summary>
        /// Dispose does nothing in this stub, unlike the Windows Runtime, which releases the
        /// service.
        /// </summary>
        public void Dispose()
        {
        }
    }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    /// <summary>Imported by the library, nothing of it is used.</summary>
    internal class BluetoothLEAdvertisement
    {
    }
}

namespace Windows.Devices.Usb
{
    /// <summary>Imported by the library, nothing of it is used.</summary>
    internal class UsbDevice
    {
    }
}
