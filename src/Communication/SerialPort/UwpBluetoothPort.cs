/*
 * A serial port over a Bluetooth RFCOMM serial-port service, found by device name. Open or
 * OpenAsync resolves the service and connects a StreamSocket. InitializeBluetoothPort then wraps
 * the socket streams in a DataReader and DataWriter and starts a background loop that keeps
 * loading bytes and publishes the buffered count in m_AvailableToRead. Read takes bytes only from
 * that buffer, and Write sends synchronously with a one-second wait. Close stops the loop,
 * disposes the reader, writer, service and socket, and clears the device, so IsOpen becomes false.
 * The sync helpers run WinRT lookups on the thread pool and wait at most one second, returning
 * null on timeout or error.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth;
using Windows.Devices.SerialCommunication;
using Windows.Foundation;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Devices.Enumeration;


namespace caltatra.UwpDevTools.Communication.SerialPort
{
    public class UwpBluetoothPort : BaseSerialPort
    {
        /// <summary>
        /// Set from the service's Device on open and cleared by Close; its ConnectionStatus is part
        /// of IsOpen, and while it is set its Name replaces the stored PortName.
        /// </summary>
        private BluetoothDevice m_BtDevice;

        /// <summary>
        /// Its ConnectionHostName and ConnectionServiceName are the socket's connect target; Close
        /// disposes it and sets it to null.
        /// </summary>
        RfcommDeviceService m_RfcommDeviceService;

        private StreamSocket m_Socket = null;
        /// <summary>
        /// Volatile because the background loop compares this field with its captured reader to
        /// notice a close or a reopen.
        /// </summary>
        private volatile DataReader m_DataReader = null;
        private volatile DataWriter m_DataWriter = null;
        /// <summary>
        /// Written by the loop after each load and by Read after it consumes; BytesToRead casts it
        /// to int.
        /// </summary>
        private volatile uint m_AvailableToRead = 0;
        /// <summary>
        /// Stop flag for the background loop: Close sets it and InitializeBluetoothPort resets it
        /// before starting a new loop.
        /// </summary>
        private volatile bool m_Dispose = false;
        /// <summary>
        /// Held by Read while it consumes and by the background loop while it samples, so the loop
        /// cannot write back a count taken before Read consumed.
        /// </summary>
        private readonly object m_ReadLock = new object();

        /// <summary>
        /// Uses the generic BluetoothDevice selector, not the serial-port RFCOMM selector used by
        /// Open, so a listed name may have no serial service. Returns null rather than an empty
        /// array when nothing is found.
        /// </summary>
        public static async Task<String[]> GetBtDeviceNamesAsync()
        {
            DeviceInformationCollection deviceCollection = await DeviceInformation.FindAllAsync(BluetoothDevice.GetDeviceSelector());
            if ((deviceCollection != null) && (deviceCollection.Count > 0))
            {
                List<String> names = new List<String>();
                foreach (DeviceInformation device in deviceCollection)
                {
                    names.Add(device.Name);
                }

                return names.ToArray();
            }

            return null;
        }

        public static String[] GetBtDeviceNamesSync()
        {
            // Runs on the thread pool so the wait below does not block on the caller's context;
            // after a timeout the task keeps running and its result is dropped.
            Task<String[]> btDevicesNames = Task.Run(async () => { return await GetBtDeviceNamesAsync(); });

            try
            {
                if (btDevicesNames.Wait(TimeSpan.FromMilliseconds(1000)))
                {
                    return btDevicesNames.Result;
                }
            }
            catch (Exception)
            {

            }

            return null;
        }

        /// <summary>
        /// Searches serial-port RFCOMM services and returns the Id of the first whose name compares
        /// equal under CompareTo, a culture-sensitive comparison; null on no match, on a timeout
        /// over one second, or on an error.
        /// </summary>
        private static string GetDeviceIdFromName(string _btDeviceName)
        {
            Task<DeviceInformationCollection> findAllTask = Task.Run(async () =>
            { 
                return await DeviceInformation.FindAllAsync(RfcommDeviceService.GetDeviceSelector(RfcommServiceId.SerialPort)); 
            }
                );

            try
            {
                if (findAllTask.Wait(TimeSpan.FromMilliseconds(1000)))
                {
                    DeviceInformationCollection devices = findAllTask.Result;


                    if (devices != null && devices.Count > 0)
                    {
                        foreach (DeviceInformation device in devices)
                        {
                            if (device.Name.CompareTo(_btDeviceName) == 0)
                            {
                                return device.Id;
                            }
                        }
                    }
                }
            }
            catch
            {
                ;
            }

            return null;
        }

        /// <summary>
        /// Opens each serial-port service with FromIdAsync and returns the first one whose device
        /// name matches. An exception from FindAllAsync is outside the try and propagates, while
        /// one inside the loop ends the search with null.
        /// </summary>
        private static async Task<RfcommDeviceService> GetRfcommDeviceServiceFromNameAsync(String _btDeviceName)
        {
            DeviceInformationCollection devices = await DeviceInformation.FindAllAsync(RfcommDeviceService.GetDeviceSelector(RfcommServiceId.SerialPort));

            try
            {
                if (devices != null && devices.Count > 0)
                {
                    foreach (DeviceInformation device in devices)
                    {
                        RfcommDeviceService dev = await RfcommDeviceService.FromIdAsync(device.Id);

                        if ((dev != null) && (dev.Device.Name.CompareTo(_btDeviceName) == 0))
                        {
                            return dev;
                        }
                    }
                }
            }
            catch
            {
                ;
            }

            return null;
        }

        private static RfcommDeviceService GetRfcommDeviceServiceFromName(String _btDeviceName)
        {
            Task<RfcommDeviceService> deviceService = Task.Run(async () => { return await GetRfcommDeviceServiceFromNameAsync(_btDeviceName); });

            try
            {
                // The one second covers the enumeration and every FromIdAsync call, so a slow
                // lookup yields null, which Open treats as no matching device.
                if (deviceService.Wait(TimeSpan.FromMilliseconds(1000)))
                {
                    return deviceService.Result;
                }
            }
            catch
            {
                ;
            }

            return null;
        }


        public override int BytesToRead { get { return (int)m_AvailableToRead; } }

        public override bool IsOpen
        {
            get
            {
                // During connect the reader is still null, so the port reports closed until
                // InitializeBluetoothPort has run.
                return ((m_Socket != null) &&
                        (m_DataReader != null) &&
                        (m_DataWriter != null) &&
                        (m_BtDevice != null) &&
                        (m_BtDevice.ConnectionStatus == BluetoothConnectionStatus.Connected));
            }
        }

        public override String PortName
        {
            get { if (m_BtDevice != null) return m_BtDevice.Name; return base.PortName; }
            // The getter returns the device name whenever m_BtDevice is set, even before the
            // connect finishes.
            set { if (IsOpen) throw new Exception("Name cannot be changed once Port is open"); base.PortName = value; }
        }

        /// <summary>
        /// These overrides only pass through to the base; the settings do not reach the RFCOMM
        /// link.
        /// </summary>
        public override int BaudRate { get { return base.BaudRate; } set { base.BaudRate = value; } }

        public override SerialParity Parity { get { return base.Parity; } set { base.Parity = value; } }

        public override int DataBits { get { return base.DataBits; } set { base.DataBits = value; } }

        public override SerialStopBitCount StopBits { get { return base.StopBits; } set { base.StopBits = value; } }

        public override SerialHandshake Handshake { get { return base.Handshake; } set { base.Handshake = value; } }

        public override int ReadTimeout { get { return base.ReadTimeout; } set { base.ReadTimeout = value; } }

        public override int WriteTimeout { get { return base.WriteTimeout; } set { base.WriteTimeout = value; } }

        public override bool DtrEnable { get { return base.DtrEnable; } set { base.DtrEnable = value; } }

        public override bool RtsEnable { get { return base.RtsEnable; } set { base.RtsEnable = value; } }

        ~UwpBluetoothPort()
        {
            // Close runs only when IsOpen is true, so a port whose device has disconnected is not
            // closed here.
            if (IsOpen) Close();
        }


        public override void Open()
        {
            try
            {
                m_RfcommDeviceService = GetRfcommDeviceServiceFromName(PortName);

                // When no service matches, Open returns without an exception and the port stays
                // closed; callers must check IsOpen.
                if (m_RfcommDeviceService == null) return;

                m_BtDevice = m_RfcommDeviceService.Device;

                this.m_Socket = new StreamSocket();
                // The connect is given at most 5 seconds; on timeout the port is closed, which
                // disposes the socket and the service and clears m_Socket, so the check below throws.
                if (Task.Run(async () =>
                {
                    await m_Socket.ConnectAsync(m_RfcommDeviceService.ConnectionHostName, m_RfcommDeviceService.ConnectionServiceName, SocketProtectionLevel.BluetoothEncryptionAllowNullAuthentication);
                }
                ).Wait(TimeSpan.FromMilliseconds(5000)) == false)
                {
                    Close();
                }
            }
            catch (Exception e)
            {
                // Errors from the connect arrive wrapped in an AggregateException by Task.Wait,
                // and that wrapper is what is rethrown after the cleanup.
                Close();
                throw e;
            }


            if (this.m_Socket == null)
            {
                throw new Exception("Bluetooth Communication Port cannot be opened");
            }

            InitializeBluetoothPort();
        }

        public override async Task OpenAsync()
        {
            // Unlike Open there is no time limit, and an exception from the lookup propagates
            // without calling Close.
            m_RfcommDeviceService = await GetRfcommDeviceServiceFromNameAsync(PortName);

            if (m_RfcommDeviceService == null) return;

            m_BtDevice = m_RfcommDeviceService.Device;

            this.m_Socket = new StreamSocket();

            try
            {
                await m_Socket.ConnectAsync(m_RfcommDeviceService.ConnectionHostName, m_RfcommDeviceService.ConnectionServiceName, SocketProtectionLevel.BluetoothEncryptionAllowNullAuthentication);
            }
            catch (Exception e)
            {
                // Close releases the service and socket before the connect error reaches the
                // caller.
                Close();
                throw e;
            }

            if (this.m_Socket == null)
            {
                throw new Exception("Bluetooth Communication Port cannot be opened");
            }

            InitializeBluetoothPort();
        }


        private void InitializeBluetoothPort()
        {
            if (this.m_Socket == null)
            {
                throw new Exception("Bluetooth Communication Port cannot be opened");
            }

            // Setup reader and writer
            try
            {
                // Convert.ToUInt16 throws OverflowException for a value outside 0 to 65535, for
                // example a baud rate of 115200. The catch then swallows it and the later
                // assignments, including ReadTimeout, are not made.
                this.BaudRate = Convert.ToUInt16(base.BaudRate);
                this.Parity = base.Parity;
                this.DataBits = Convert.ToUInt16(base.DataBits);
                this.StopBits = base.StopBits;
                this.Handshake = base.Handshake;
                this.ReadTimeout = 1;
                this.WriteTimeout = base.WriteTimeout;
                this.DtrEnable = base.DtrEnable;
                this.RtsEnable = base.RtsEnable;
            }
            catch
            {;}

            this.m_DataReader = new DataReader(this.m_Socket.InputStream);
            // Partial lets LoadAsync finish as soon as any data has arrived instead of waiting for
            // the full requested count.
            this.m_DataReader.InputStreamOptions = InputStreamOptions.Partial;
            this.m_DataWriter = new DataWriter(this.m_Socket.OutputStream);

            m_Dispose = false;

            // Start the background reading task
            // The loop runs until Close sets m_Dispose or a reopen replaces its reader;
            // LoadAsync(1) with Partial options completes as soon as at least one byte arrives,
            // so m_AvailableToRead tracks what the reader has buffered without consuming it.
            DataReader loopReader = m_DataReader;
            // The returned task is not kept; each step catches its own exceptions, so the loop
            // ends only through its condition.
            Task task = Task.Factory.StartNew(async () =>
            {
                while (m_Dispose == false && m_DataReader == loopReader)
                {
                    try
                    {
                        if (this.m_DataReader != null)
                        {
                            // After Close disposes the reader, this call throws; the catch lets
                            // the loop reach its condition, which now sees m_Dispose set.
                            await m_DataReader.LoadAsync(1);
                        }
                    }
                    catch
                    {
                        ;
                    }

                    try
                    {
                        // Taking the lock keeps this sample from overwriting the count Read sets
                        // after it consumes.
                        lock (m_ReadLock)
                        {
                            if (this.m_DataReader != null)
                            {
                                this.m_AvailableToRead = m_DataReader.UnconsumedBufferLength;
                            }
                            else
                            {
                                this.m_AvailableToRead = 0;
                            }
                        }
                    }
                    catch
                    {;}
                }
            },
                TaskCreationOptions.LongRunning);

        }

        public override void Close()
        {
            // The flag is set before the reader is disposed, so the loop exits after its pending
            // load fails.
            m_Dispose = true;

            // Each resource is checked for null, so a second Close does nothing beyond setting the
            // flag.
            if (m_DataReader != null)
            {
                this.m_DataReader.Dispose();
                m_DataReader = null;
            }

            if (m_DataWriter != null)
            {
                this.m_DataWriter.Dispose();
                this.m_DataWriter = null;
            }

            if (m_RfcommDeviceService != null)
            {
                this.m_RfcommDeviceService.Dispose();
                m_RfcommDeviceService = null;
            }

            if (m_Socket != null)
                m_Socket.Dispose();

            m_Socket = null;
            m_BtDevice = null;
        }

        /// <summary>
        /// All or nothing against the published count. With 3 bytes buffered, a request for 5
        /// returns 0 and consumes nothing, while a request for 3 or fewer copies exactly that many.
        /// It never waits, whatever ReadTimeout is.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (this.m_DataReader != null)
            {
                // Checked outside the lock; the loop only raises the count as data arrives, so a
                // passing check stays valid unless another Read consumes first.
                if (count > m_AvailableToRead) return 0;

                int countRead = 0;

                try
                {
                    lock (m_ReadLock)
                    {
                        // At least one byte is available
                        for (int i = 0; i < count; i++)
                        {
                            // An index outside buffer or a reader error lands in the catch, and
                            // the method returns the bytes copied so far without updating
                            // m_AvailableToRead.
                            buffer[i + offset] = this.m_DataReader.ReadByte();
                            countRead++;
                        }

                        this.m_AvailableToRead = m_DataReader.UnconsumedBufferLength;
                    }
                }
                catch (Exception)
                {
                    ;
                }

                return countRead;
            }

            return 0;
        }

        /// <summary>
        /// Does nothing when the port is not open. Otherwise it sends the slice [offset, offset +
        /// count) and blocks for up to one second.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            if (this.m_DataWriter != null)
            {
                byte[] tempBuffer;

                // The caller's array is passed through unchanged when the slice covers all of it;
                // otherwise the slice is copied into a new array.
                if ((offset == 0) && (count == buffer.Length))
                {
                    tempBuffer = buffer;
                }
                else
                {
                    tempBuffer = new byte[count];

                    for (int i = 0; i < tempBuffer.Length; i++)
                    {
                        tempBuffer[i] = buffer[i + offset];
                    }
                }
                
                this.m_DataWriter.WriteBytes(tempBuffer);

                // WriteBytes only buffers in the writer; StoreAsync commits those bytes to the
                // socket stream and returns how many were stored.
                Task<UInt32> sendTask = Task.Run(async () => { return await this.m_DataWriter.StoreAsync(); });

                try
                {
                    if (sendTask.Wait(TimeSpan.FromSeconds(1)) == false)
                    {
                        throw new TimeoutException("Data could not be written in 1 second!");
                    }
                }
                catch (Exception)
                {
                    // Any failure, including the timeout thrown just above and a failed store
                    // wrapped by Task.Wait, reaches the caller as a plain Exception with this
                    // message.
                    throw new Exception("Error writing data.");
                }

                // Reached only after the store has finished. A stored count different from count,
                // such as 7 of 10 bytes, is reported as a TimeoutException.
                if(sendTask.Result != count)
                {
                    throw new TimeoutException("Not all bytes could be written.");
                }
            }
        }
    }
}
