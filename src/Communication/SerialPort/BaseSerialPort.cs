/*
 * Keeps the line settings of a serial port (name, baud rate, framing, handshake, timeouts, DTR and
 * RTS) and leaves connection state and byte transfer to subclasses. Each setting is a virtual
 * property over a private field, so a subclass can use the stored value or override it. The TCP
 * and UDP subclasses here override all ten with fixed values and ignore writes. Callers such as
 * PortControl set the properties first and then call Open or OpenAsync, so a subclass has to read
 * the settings at open time for them to matter.
 */
using System.Threading.Tasks;
using Windows.Devices.SerialCommunication;

namespace caltatra.UwpDevTools.Communication.SerialPort
{
    public abstract class BaseSerialPort
    {
        /// <summary>
        /// Setters store values as given, with no range check, so a baud rate of 0 or a negative
        /// timeout stays until a subclass uses it.
        /// </summary>
        private string m_PortName;
        private int m_BaudRate;
        private SerialParity m_Parity;
        private int m_DataBits;
        private SerialStopBitCount m_StopBits;
        private SerialHandshake m_Handshake;
        private int m_ReadTimeout;
        private int m_WriteTimeout;
        private bool m_DtrEnable;
        private bool m_RtsEnable;

        /// <summary>
        /// The defaults are 57600 baud, 8 data bits, no parity, one stop bit, no handshake, port
        /// COM1, 500 ms read and write timeouts, and DTR and RTS off.
        /// </summary>
        public BaseSerialPort()
        {
            //Initializing members
            this.m_BaudRate = 57600;
            this.m_DataBits = 8;
            this.m_DtrEnable = false;
            this.m_RtsEnable = false;
            this.m_Handshake = SerialHandshake.None;
            this.m_Parity = SerialParity.None;
            this.m_PortName = "COM1";
            this.m_ReadTimeout = 500;
            this.m_StopBits = SerialStopBitCount.One;
            this.m_WriteTimeout = 500;
        }

        public virtual string PortName
        {
            get
            {
                return this.m_PortName;
            }
            set
            {
                this.m_PortName = value;
            }
        }
        public virtual int BaudRate
        {
            get
            {
                return this.m_BaudRate;
            }
            set
            {
                this.m_BaudRate = value;
            }
        }
        public virtual SerialParity Parity
        {
            get
            {
                return this.m_Parity;
            }
            set
            {
                this.m_Parity = value;
            }
        }
        public virtual int DataBits
        {
            get
            {
                return this.m_DataBits;
            }
            set
            {
                this.m_DataBits = value;
            }
        }
        public virtual SerialStopBitCount StopBits
        {
            get
            {
                return this.m_StopBits;
            }
            set
            {
                this.m_StopBits = value;
            }
        }
        public virtual SerialHandshake Handshake
        {
            get
            {
                return this.m_Handshake;
            }
            set
            {
                this.m_Handshake = value;
            }
        }
        public virtual int ReadTimeout
        {
            get
            {
                return this.m_ReadTimeout;
            }
            set
            {
                this.m_ReadTimeout = value;
            }
        }
        public virtual int WriteTimeout
        {
            get
            {
                return this.m_WriteTimeout;
            }
            set
            {
                this.m_WriteTimeout = value;
            }
        }
        public virtual bool DtrEnable
        {
            get
            {
                return this.m_DtrEnable;
            }
            set
            {
                this.m_DtrEnable = value;
            }
        }
        public virtual bool RtsEnable
        {
            get
            {
                return this.m_RtsEnable;
            }
            set
            {
                this.m_RtsEnable = value;
            }
        }

        /// <summary>
        /// BytesToRead is the count waiting right now. PortControl sizes its read buffer from it
        /// and reads nothing when it is 0.
        /// </summary>
        public abstract bool IsOpen { get; }
        public abstract int BytesToRead { get; }

        public abstract void Open();
        public abstract Task OpenAsync();
        public abstract void Close();
        /// <summary>
        /// Read returns how many bytes it placed into buffer starting at offset, which can be fewer
        /// than count. PortControl trims its array to that number.
        /// </summary>
        public abstract void Write(byte[] buffer, int offset, int count);
        public abstract int Read(byte[] buffer, int offset, int count);
    }
}
