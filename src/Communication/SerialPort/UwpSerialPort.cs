/*
 * Puts a Windows Runtime SerialDevice behind the BaseSerialPort interface and gives it synchronous
 * Open, Read and Write. While the port is closed, settings are kept in the base class. Once it is
 * open, the property accessors go straight to the device, after InitializeSerialPort has copied
 * the stored base values into it. Opening starts a background loop that keeps loading input into a
 * DataReader and publishes the unconsumed byte count in m_AvailableToRead; BytesToRead and Read
 * both work from that count, and m_ReadLock orders the loop's sampling against Read's consumption.
 * Close sets m_Dispose to stop the loop, then disposes the reader, the writer and the device.
 */
using Windows.Devices.Enumeration;
using Windows.Devices.SerialCommunication;
using Windows.Storage.Streams;
using Windows.System;

namespace caltatra.UwpDevTools.Communication.SerialPort
{
    using System;
    using System.Runtime.InteropServices;
    using System.Threading.Tasks;
    using Windows.ApplicationModel.Core;
    using Windows.Devices.Usb;
    using Windows.UI.Core;

    public class UwpSerialPort : BaseSerialPort
    {
        /// <summary>
        /// Null means closed: IsOpen tests this field, and every setting property decides between
        /// the device and the base class by it.
        /// </summary>
        private SerialDevice m_SerialPort = null;
        /// <summary>
        /// Volatile because the background receive loop reads this field from another thread, and
        /// Close or a reopen replaces it from the caller's thread.
        /// </summary>
        private volatile DataReader m_DataReader = null;
        private volatile DataWriter m_DataWriter = null;
        /// <summary>
        /// The unconsumed input count, written by the receive loop and by Read; BytesToRead exposes
        /// it cast to int.
        /// </summary>
        private volatile uint m_AvailableToRead = 0;
        /// <summary>
        /// Stop flag for the receive loop. Close sets it, and InitializeSerialPort clears it before
        /// starting a new loop.
        /// </summary>
        private volatile bool m_Dispose = false;
        /// <summary>
        /// Held by Read while it consumes and by the receive loop while it samples, so the loop
        /// cannot write back a count taken before Read consumed.
        /// </summary>
        private readonly object m_ReadLock = new object();

        /// <summary>
        /// Gets the first default device id
        /// </summary>
        /// <returns></returns>
        public static async Task<string> GetDefaultDeviceIdAsync()
        {
            // Enumerate Serial Devices
            var list = await DeviceInformation.FindAllAsync(SerialDevice.GetDeviceSelector());
            // Returns the id of the first serial device found, or null when enumeration gives no
            // list or an empty one.
            if (list != null)
            {
                if (list.Count > 0)
                {
                    // Return first ID
                    return list[0].Id;
                }
            }

            return null;
        }

        /// <summary>
        /// Gets the first default device id
        /// </summary>
        /// <returns></returns>
        public static string GetDefaultDeviceIdSync()
        {
            // Runs the lookup on a pool thread and waits at most one second. A timeout or any
            // failure returns null, the same result as when no device is found; after a timeout
            // the lookup keeps running and its result is dropped.
            var task = Task.Run(async () => await UwpSerialPort.GetDefaultDeviceIdAsync());
            try
            {
                if (task.Wait(TimeSpan.FromMilliseconds(1000))) 
                {
                    return task.Result;
                }
            }
            catch (Exception ) {}

            return null;
        }

        public override int BytesToRead { get => (int)m_AvailableToRead; }
        public override bool IsOpen { get => (m_SerialPort != null); }

        /// <summary>
        /// The stored name is the id that Open passes to FromIdAsync, so it may only change while
        /// the port is closed. Once the port is open, the getter reports the device's own PortName,
        /// which need not equal the id that was set.
        /// </summary>
        public override string PortName { 
            get
            {
                if (m_SerialPort != null)
                {
                    return m_SerialPort.PortName;
                }

                return base.PortName;
            }
            set
            {
                if (IsOpen == true)
                {
                    throw new Exception("Name cannot be changed once Port is open");
                }

                base.PortName = value;
            }
        }

        /// <summary>
        /// Every setting below follows this pattern: when open, read and write the device directly;
        /// when closed, keep the value in the base class for InitializeSerialPort to apply.
        /// Convert.ToUInt32 throws OverflowException for a negative value.
        /// </summary>
        public override int BaudRate { 
            get
            {
                if (m_SerialPort != null)
                {
                    return Convert.ToInt32(m_SerialPort.BaudRate);
                }

                return base.BaudRate;
            }
            set
            {
                if (m_SerialPort != null)
                {
                    m_SerialPort.BaudRate = Convert.ToUInt32(value);
                }
                else
                {
                    base.BaudRate = value;
                }
            }
        }

        public override SerialParity Parity { 
            get
            {
                if (m_SerialPort != null)
                {
                    return m_SerialPort.Parity;
                }

                return base.Parity; 
            }
            set
            {
                if (m_SerialPort != null)
                {
                    m_SerialPort.Parity = value;
                }
                else
                {
                    base.Parity = value;
                }
            }
        }

        /// <summary>
        /// The open-port setter narrows to UInt16, so a negative value, or one above 65535, throws
        /// OverflowException.
        /// </summary>
        public override int DataBits { 
            get
            { 
                if (m_SerialPort != null)
                {
                    return m_SerialPort.DataBits;
                }

                return base.DataBits; 
            }
            set
            {
                if (m_SerialPort != null)
                {
                    m_SerialPort.DataBits = Convert.ToUInt16(value);
                }
                else
                {
                    base.DataBits = value;
                }
            }
        }

        public override SerialStopBitCount StopBits { 
            get
            { 
                if (m_SerialPort != null)
                {
                    return m_SerialPort.StopBits;
                }

                return base.StopBits; 
            }
            set
            {
                if (m_SerialPort != null)
                {
                    m_SerialPort.StopBits = value;
                }
                else
                {
                    base.StopBits = value;
                }
            }
        }

        public override SerialHandshake Handshake { 
            get
            { 
                if (m_SerialPort != null)
                {
                    return m_SerialPort.Handshake;
                }

                return base.Handshake; 
            }
            set
            {
                if (m_SerialPort != null)
                {
                    m_SerialPort.Handshake = value;
                }
                else
                {
                    base.Handshake = value;
                }
            }
        }
        
        /// <summary>
        /// While the port is open this reports the device timeout, which InitializeSerialPort sets
        /// to 1 ms whatever the base value was. For example, a stored 500 reads back as 1 after
        /// Open. Fractional milliseconds are truncated by the int cast.
        /// </summary>
        public override int ReadTimeout { 
            get
            { 
                if (m_SerialPort != null)
                {
                    return (int)m_SerialPort.ReadTimeout.TotalMilliseconds;
                }

                return base.ReadTimeout; 
            }
            set
            {
                if (m_SerialPort != null)
                {
                    m_SerialPort.ReadTimeout = TimeSpan.FromMilliseconds(value);
                }
                else
                {
                    base.ReadTimeout = value;
                }
            }
        }

        /// <summary>
        /// Write waits on its own fixed one-second limit for each store, whatever value this
        /// property holds.
        /// </summary>
        public override int WriteTimeout { 
            get
            { 
                if (m_SerialPort != null)
                {
                    return (int)m_SerialPort.WriteTimeout.TotalMilliseconds;
                }

                return base.WriteTimeout; 
            }
            set
            {
                if (m_SerialPort != null)
                {
                    m_SerialPort.WriteTimeout = TimeSpan.FromMilliseconds(value);
                }
                else
                {
                    base.WriteTimeout = value;
                }
            }
        }

        public override bool DtrEnable { 
            get
            { 
                if (m_SerialPort != null)
                {
                    return m_SerialPort.IsDataTerminalReadyEnabled;
                }

                return base.DtrEnable; 
            }
            set
            {
                if (m_SerialPort != null)
                {
                    m_SerialPort.IsDataTerminalReadyEnabled = value;
                }
                else
                {
                    base.DtrEnable = value;
                }
            }
        }

        public override bool RtsEnable { 
            get
            { 
                if (m_SerialPort != null)
                {
                    return m_SerialPort.IsRequestToSendEnabled;
                }

                return base.RtsEnable; 
            }
            set
            {
                if (m_SerialPort != null)
                {
                    m_SerialPort.IsRequestToSendEnabled = value;
                }
                else
                {
                    base.RtsEnable = value;
                }
            }
        }

        public UwpSerialPort() : base() {}
        
        /// <summary>
        /// Closes an open port when the object is finalized, which also stops the receive loop
        /// through m_Dispose.
        /// </summary>
        ~UwpSerialPort() 
        {
            if (IsOpen == true)
            {
                Close();
            }
        }

        public override void Open() 
        {
            // Blocks without a time limit until the device lookup finishes. Task.Wait wraps
            // failures in an AggregateException, which reaches the caller as is.
            var task = Task.Run(async () => await SerialDevice.FromIdAsync(PortName));
            task.Wait();
            m_SerialPort = task.Result;

            // A null device becomes an exception; m_SerialPort stays null here, so IsOpen stays
            // false.
            if (m_SerialPort == null)
            {
                throw new Exception("Serial Port cannot be open");
            }

            try
            {
                InitializeSerialPort();
            }
            catch
            {
                // A setting the device rejects leaves the port closed.
                Close();
                throw;
            }
        }

        /// <summary>
        /// Takes the same steps as Open but awaits the lookup. Any failure, including the null
        /// check's own exception, closes the port before it is rethrown.
        /// </summary>
        public override async Task OpenAsync() 
        {
            try
            {
                m_SerialPort = await SerialDevice.FromIdAsync(PortName);

                if (m_SerialPort == null)
                {
                    throw new Exception("Serial Port cannot be open");
                }

                InitializeSerialPort();
            }
            catch (Exception ex)
            {
                Close();
                throw ex;
            }
            
        }

        /// <summary>
        /// Requires a device already assigned. It applies the stored settings, then creates the
        /// reader and writer, and only then starts the receive loop, which needs both the reader
        /// and the cleared stop flag.
        /// </summary>
        private void InitializeSerialPort()
        {
            if (m_SerialPort == null)
            {
                throw new Exception("Serial Port cannot be open");
            }

            // Configure serial settings

            m_SerialPort.BaudRate = Convert.ToUInt32(base.BaudRate);
            m_SerialPort.Parity = base.Parity;
            m_SerialPort.DataBits = Convert.ToUInt16(base.DataBits);
            m_SerialPort.StopBits = base.StopBits;
            m_SerialPort.Handshake = base.Handshake;

            // The read timeout is fixed at 1 ms here, and base.ReadTimeout is not applied; only a
            // later set of ReadTimeout while the port is open changes it.
            m_SerialPort.ReadTimeout = TimeSpan.FromMilliseconds(1);
            m_SerialPort.WriteTimeout = TimeSpan.FromMilliseconds(base.WriteTimeout);
            
            m_SerialPort.IsDataTerminalReadyEnabled = base.DtrEnable;
            m_SerialPort.IsRequestToSendEnabled = base.RtsEnable;

            m_DataReader = new DataReader(m_SerialPort.InputStream);
            m_DataReader.InputStreamOptions = InputStreamOptions.Partial;

            m_DataWriter = new DataWriter(m_SerialPort.OutputStream);

            // Close leaves this flag true, so without clearing it a reopened port's loop would
            // fail its first check and never publish a count.
            m_Dispose = false;

            //start a receiver thread to buffer incomming data
            // Background receive loop: each pass waits for at least one more byte (Partial
            // stream options let LoadAsync return early) and then publishes the total
            // unconsumed count, which is what BytesToRead and Read rely on. It runs until
            // Close sets m_Dispose or a reopen replaces its reader; exceptions from a disposed
            // reader are swallowed so the loop can exit on its next check.
            DataReader loopReader = m_DataReader;
            _ = Task.Factory.StartNew(async () =>
            {
                // loopReader pins the reader this loop was started with. After Close followed by
                // Open, the field holds a new reader, so the old loop exits and only the new loop
                // publishes counts.
                while (m_Dispose == false && m_DataReader == loopReader)
                {
                    try
                    {
                        if (m_DataReader != null)
                        {
                            // Waits for at least one more byte. Loaded bytes pile up in the reader
                            // until Read consumes them.
                            await m_DataReader.LoadAsync(1);
                        }

                    }
                    catch (Exception ){}


                    try
                    {
                        lock (m_ReadLock)
                        {
                            if (m_DataReader != null)
                            {
                                // UnconsumedBufferLength counts all loaded bytes not yet read, so
                                // it grows across passes. For example, 3 bytes loaded and then 2
                                // more publishes 5.
                                m_AvailableToRead = m_DataReader.UnconsumedBufferLength;
                            }
                            else
                            {
                                m_AvailableToRead = 0;
                            }
                        }
                    }
                    catch (Exception ){}

                }

            }, TaskCreationOptions.LongRunning); //LongRunning to advice not to use a thread from threadpool !
        }

        /// <summary>
        /// Sets the stop flag first so the loop leaves at its next check. Nulling the reader makes
        /// the loop's own null checks publish 0. A second call does nothing more, because each
        /// field is checked for null.
        /// </summary>
        public override void Close() 
        {
            m_Dispose = true;

            if (m_DataReader != null)
            {
                m_DataReader.Dispose();
                m_DataReader = null;
            }

            if (m_DataWriter != null)
            {
                m_DataWriter.Dispose();
                m_DataWriter = null;
            }

            if (m_SerialPort != null)
            {
                m_SerialPort.Dispose();
            }

            m_SerialPort = null;
        }

        /// <summary>
        /// All-or-nothing read into buffer starting at offset. With 5 bytes published, a count of 8
        /// returns 0 and consumes nothing, while a count of 3 copies 3 bytes and republishes the
        /// remaining 2 plus anything that has loaded since. A closed port returns 0.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) 
        {
            if (m_DataReader != null)
            {
                // Compares against the count last published, which can lag behind what the reader
                // actually holds until the loop's next pass.
                if (count > m_AvailableToRead)
                {
                    return 0;
                }

                int bytes_read = 0;

                try
                {
                    lock (m_ReadLock)
                    {
                        for (int i = 0; i < count; i++)
                        {
                            buffer[i+offset] = m_DataReader.ReadByte();
                            bytes_read++;
                        }

                        // get all other data that arrived in the meantime before DataReader was unlocked 
                        m_AvailableToRead = m_DataReader.UnconsumedBufferLength;
                    }
                }
                catch (Exception )
                {
                }

                // If ReadByte throws partway, the exception is swallowed and the number of bytes
                // already copied is returned, with the count left as it was.
                return bytes_read;
            }

            return 0;
        }

        /// <summary>
        /// Does nothing while the port is closed. While it is open, it blocks until the store
        /// finishes or fails, or until one second passes.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count) 
        {
            if (m_DataWriter != null)
            {
                byte[] dataArray;  

                // A call that covers the whole array passes it through without copying; any other
                // slice is first copied into a new array of exactly count bytes.
                if ((offset == 0) && (count == buffer.Length))
                {
                    dataArray = buffer;
                }
                else
                {
                    dataArray = new byte[count];
                    
                    for (int i=0; i < dataArray.Length; i++)
                    {
                        dataArray[i] = buffer[i+offset];
                    }
                }

                // inserts the data into the buffer
                m_DataWriter.WriteBytes(dataArray);

                // transport the buffer out the serial line
                var task = Task.Run(async () => await m_DataWriter.StoreAsync());
                // The store runs on a pool thread and is waited on for at most one second. The
                // TimeoutException raised inside this try is caught too, so callers see "Error
                // writing data." both for a timeout and for a failed store.
                try
                {
                    if (task.Wait(TimeSpan.FromSeconds(1)) == false)
                    {
                        throw new TimeoutException("Data could not be written in 1 second!");
                    }
                }
                catch (Exception )
                {
                    throw new Exception("Error writing data.");
                }

                // check: number of written bytes = count request - normally the timeout would throw an exception before the check!
                if (task.Result != count)
                {
                    // StoreAsync's result is the number of bytes it stored, so a short store is
                    // reported as a TimeoutException even after it completed within the second.
                    throw new TimeoutException("Not all bytes could be written.");
                }
            }
        }
    }
}
