using caltatra.UwpDevTools.Communication.InterfaceControl;
using CommandInfo = caltatra.UwpDevTools.Communication.InterfaceControl.CommandInfo;
using caltatra.UwpDevTools.Communication.Protocols;
using caltatra.UwpDevTools.Converter;
using caltatra.UwpDevTools.HostControl;
using caltatra.UwpDevTools.HostControl.Settings;
using caltatra.UwpDevTools.HostControl.Visualization;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace caltatra.UwpDevTools.Communication.PCanBusControl
{
    /// <summary>
    /// Main interface structure for PCanBus encapsulated host.
    /// </summary>
    public class PCanBusController
    {
        /// <summary>
        /// _pCanAddress is the reader's RemotePCanAddr when the event is raised. It is not
        /// necessarily the address the command was sent to.
        /// </summary>
        public delegate void CommandResultEventHandler(object sender, CommandResultEventArgs e, uint _pCanAddress);
        public delegate void DetectEmptyEventHandler(object sender);
        public delegate void PbcDetectedEventHandler(object sender, PCanBusPbcInformationEventArgs e);
        public delegate void ReaderDetectedEventHandler(object sender, PCanBusReaderInformationEventArgs e);
        public delegate void ScanResultEventHandler(object sender, PCanBusScanInformationEventArgs e);
        /// <summary>
        /// Used for UDP commands the controller does not handle itself. As with any multicast
        /// delegate, only the last subscriber's array is returned.
        /// </summary>
        public delegate string[] UdpMessageReceivedEventHandler(string _udpCMD);

        private InterfaceControl.InterfaceControl m_RFIDReader;

        /// <summary>
        /// True from Initialize until StartScanProcess. It decides whether NEXT_DEVICE walks bus
        /// addresses or rotates through ReaderDetectedList, and whether an unsent command restarts
        /// the bus or the scan.
        /// </summary>
        private bool m_IsDetecting;
        private PCanSettings m_PCanSettings;
        public PCanProcessLogger ProcessLogger;
        private UdpListener m_UdpListener;

        /// <summary>
        /// Detected readers. Reset at the beginning of each detect process.
        /// </summary>
        public List<PCanBusReaderInformationEventArgs> ReaderDetectedList = new List<PCanBusReaderInformationEventArgs>();
        /// <summary>
        /// Detected PBCs. Reset at the beginning of each detect process.
        /// </summary>
        public List<PCanBusPbcInformationEventArgs> PbcDetectedList = new List<PCanBusPbcInformationEventArgs>();
        /// <summary>
        /// The current reader.
        /// </summary>
        private int m_CurrentScanningDevicePointer;

        /// <summary>
        /// Counts restart failures across all devices and rounds. A successful restart does not
        /// reset it; only exceeding MaxRestartFail does.
        /// </summary>
        private int m_RestartFailCounter;
        /// <summary>
        /// The comparison is strict, so the reset action runs on the sixth counted failure.
        /// </summary>
        private const int MaxRestartFail = 5;

        /// <summary>
        /// This event is called after the reader detection process, when a reader has been found on the bus.
        /// </summary>
        public event ReaderDetectedEventHandler ReaderDetected;
        /// <summary>
        /// This event is called after the PBC detection process, when a PBC has been found on the bus.
        /// </summary>
        public event PbcDetectedEventHandler PbcDetected;
        /// <summary>
        /// This event is called before the detection process starts.
        /// </summary>
        public event DetectEmptyEventHandler DetectStarted;
        /// <summary>
        /// This event is called after the detection process has finished.
        /// </summary>
        public event DetectEmptyEventHandler DetectFinished;
        /// <summary>
        /// This event is called, if a reader has been scanned successfully.
        /// </summary>
        public event ScanResultEventHandler ScanSuccess;
        /// <summary>
        /// This event is called, if a command has been sent on the CAN bus.
        /// </summary>
        public event CommandResultEventHandler CommandResult;
        /// <summary>
        /// This event is called, if a UDP message is received.
        /// </summary>
        public event UdpMessageReceivedEventHandler UdpMessageReceived;

        /// <summary>
        /// Returns the local pcan address of the host.
        /// </summary>
        public uint LocalPcanAddress => m_RFIDReader.ConnectionSettings.LocalPCanAddr;

        /// <summary>
        /// Initialize the interface.
        /// </summary>
        /// <param name="_pCanSettings">PCan settings. Will be created and filled with default values if null.</param>
        public PCanBusController(PCanSettings _pCanSettings, PCanLoggingSettings _pCanLoggingSettings, UdpListenerSettings _udpListenerSettings)
        {
            // Initialized first because the startup failure path below lights the LEDs.
            LEDControl.Initialize();

            if (_pCanSettings == null)
            {
                _pCanSettings = new PCanSettings();
            }
            m_PCanSettings = _pCanSettings;

            ReaderConnectionSettings rSettings = new ReaderConnectionSettings();
            rSettings.IsPCanReader = true;
            // The hex setting is parsed before the logger exists, so a malformed or over-32-bit
            // value throws without a HOST_STARTUP_FAILED entry. For example, "0012FF00" gives
            // 0x0012FF00.
            rSettings.LocalPCanAddr = Convert.ToUInt32(_pCanSettings.HostAddress_HEX, 16);
            rSettings.PortPrefix = caltatra.UwpDevTools.Communication.SerialPort.UwpSerialPort.GetDefaultDeviceIdSync();
            rSettings.PortNumber = -1;
            rSettings.PortType = ConnectionSettings.ConnectionTypes.COM;
            rSettings.Baudrate = _pCanSettings.COMport_Baudrate;

            ProcessLogger = new PCanProcessLogger(_pCanLoggingSettings);

            // If the port fails to open, the failure is logged, the logger is disposed, both LEDs
            // are lit for five seconds and the exception is rethrown, so no controller is
            // returned.
            try
            {
                InitializeInterfaceControl(rSettings);
            }
            catch (Exception ex)
            {
                ProcessLogger.LogEvent("HOST_STARTUP_FAILED", string.Format("{0:X8}", rSettings.LocalPCanAddr));
                ProcessLogger.Dispose();

                LEDControl.TurnLEDon(LEDControl.LEDs.LEDGreen, TimeSpan.FromSeconds(5));
                LEDControl.TurnLEDon(LEDControl.LEDs.LEDRed, TimeSpan.FromSeconds(5));

                throw ex;
            }

            // The listener is only created after the port has opened, so a failed startup never
            // listens for UDP.
            m_UdpListener = new UdpListener(_udpListenerSettings, rSettings.LocalPCanAddr);
            m_UdpListener.MssUdpMessageReceived += m_UdpListener_MssUdpMessageReceived;

            if (m_UdpListener.Enabled)
            {
                ProcessLogger.LogEvent("HOST_STARTUP", string.Format("{0:X8}/{1}", rSettings.LocalPCanAddr, m_UdpListener.LocalPort));
            }
            else
            {
                ProcessLogger.LogEvent("HOST_STARTUP", string.Format("{0:X8}/NO-LISTENER", rSettings.LocalPCanAddr));
            }
        }
        /// <summary>
        /// Loads all three settings objects. A null PCanSettings is replaced with defaults by the
        /// main constructor.
        /// </summary>
        public PCanBusController() : this(PCanSettings.Load(), PCanLoggingSettings.Load(), UdpListenerSettings.Load())
        { }

        /// <summary>
        /// Closes the port and cancels the communication
        /// </summary>
        public void Dispose()
        {
            if (m_RFIDReader != null)
            {
                m_RFIDReader.Dispose();
            }
            if (ProcessLogger != null)
            {
                ProcessLogger.Dispose();
            }
            if (m_UdpListener != null)
            {
                m_UdpListener.Dispose();
            }
        }

        #region FIRST LAYER - INIT AND END FOR THE INTERFACE CONTROL OBJECT
        /// <summary>
        /// Initializes the communication API with the given settings.
        /// </summary>
        /// <param name="_readerSettings"></param>
        private void InitializeInterfaceControl(ReaderConnectionSettings _readerSettings)
        {
            m_RFIDReader = new InterfaceControl.InterfaceControl(_readerSettings, true);

            if (!m_RFIDReader.OpenPort())
            {
                throw new ArgumentException("Could not open port!");
            }
            m_RFIDReader.CommandResultChanged += m_RFIDReader_CommandResultChanged;

            m_RFIDReader.StartCommunicationThread(false, false);
        }

        /// <summary>
        /// Processes the result of a sent command.
        /// </summary>
        /// <param name="sender">the sender - a InterfaceController object</param>
        /// <param name="e"></param>
        private void m_RFIDReader_CommandResultChanged(object sender, CommandResultEventArgs e)
        {
            // All exceptions here are swallowed, including those thrown by event subscribers.
            // CommandResult is then not raised for that result.
            try
            {
                // Result 0 means success. OperationName is the name given when the command list
                // was built, so the cases must match those names.
                if (e.Result == 0)                                                          //Any command on the CAN bus has been successfully executed
                {
                    switch (e.OperationName)                                                //Compare the name of the sent command
                    {
                        // DETECT_START is the last entry of the restart list. Its success begins a
                        // fresh detect, which clears both detected lists.
                        case PCanBusTypicalCommandNames.DETECT_START:                       //The start detect command has been successfully sent
                            Initialize();
                            break;

                        case PCanBusTypicalCommandNames.DETECT_READER:                      //The detect command has been successfully sent
                            // RemotePCanAddr still holds the probed address here, because
                            // NEXT_DEVICE, which advances it, follows DETECT_READER in the list.
                            if (PCanBusPbcInformationEventArgs.IsPbcInfo(e.Data.ToArray())) //PBC /w one or more readers were found
                            {
                                PCanBusPbcInformationEventArgs pbcInfo = new PCanBusPbcInformationEventArgs(m_RFIDReader.ConnectionSettings.RemotePCanAddr, e.Data.ToArray());

                                PbcDetectedList.Add(pbcInfo);                   //Add the PBC to the list of detected devices
                                ProcessLogger.LogSuccess("PBC_DETECT", pbcInfo);

                                PbcDetected?.Invoke(this, pbcInfo);             //Raise the event on(!) the receiving device (PDA)

                                // Readers reported by a PBC also go into ReaderDetectedList, so
                                // the scan and the MaxNumDevices limit include them.
                                foreach (PCanBusReaderInformationEventArgs readerInfo in pbcInfo.ModuleInfoList)
                                {
                                    ReaderDetectedList.Add(readerInfo);         //Add the reader to the list of detected devices on the PBC
                                    ProcessLogger.LogSuccess("READER_DETECT", readerInfo);

                                    ReaderDetected?.Invoke(this, readerInfo);   //Raise the event on(!) the receiving device (PDA)
                                }
                            }
                            else //Single reader was found
                            {
                                PCanBusReaderInformationEventArgs readerInfo = new PCanBusReaderInformationEventArgs(m_RFIDReader.ConnectionSettings.RemotePCanAddr, e.Data.ToArray());

                                ReaderDetectedList.Add(readerInfo);             //Add the reader to the list of detected devices
                                ProcessLogger.LogSuccess("READER_DETECT", readerInfo);

                                ReaderDetected?.Invoke(this, readerInfo);       //Raise the event on(!) the receiving device (PDA)
                            }
                            break;

                        case PCanBusTypicalCommandNames.SCAN_SCRIPT:                                                //The scan command sequence has been sent
                            PCanBusScanInformationEventArgs scanInfo = new PCanBusScanInformationEventArgs(m_RFIDReader.ConnectionSettings.RemotePCanAddr, e.Data.ToArray());

                            ProcessLogger.LogSuccess("SCAN", scanInfo);
                            ScanSuccess?.Invoke(this, scanInfo);                                                    //Raise the scan event with the received data

                            break;

                        // Success of the no-reader command only logs a heartbeat; no scan is
                        // started from here.
                        case PCanBusTypicalCommandNames.NOREADER_SENDHEARTBEAT:                                     //No readers present - send heartbeat

                            SendHeartbeat();
                            break;

                        case PCanBusTypicalCommandNames.RESTART_READER:                                             //The restart command sequence has been sent
                            // CompareOK means the answer matched the 00 01 00 bytes set in
                            // RestartAndInitialize. A match leaves the fail counter untouched.
                            if (e.CompareOK)
                            {
                                break;
                            }

                            // A mismatching answer counts as a failed restart, the same as no
                            // answer or an invalid answer below.
                            m_RestartFailCounter++;
                            if (m_RestartFailCounter > MaxRestartFail)
                            {
                                m_RFIDReader.SetModifyCommandPointer(1);
                                m_RestartFailCounter = 0;
                            }

                            break;

                        // Setting -1 lets the increment in SelectNextPbc land on index 0, so the
                        // PBC restarts begin with the first PBC.
                        case PCanBusTypicalCommandNames.RESTART_READERS_COMPLETED:

                            m_CurrentScanningDevicePointer = -1;
                            SelectNextPbc();
                            break;

                        // Shared by the detect, scan and restart lists. SelectNextDevice branches
                        // on m_IsDetecting.
                        case PCanBusTypicalCommandNames.NEXT_DEVICE:                                                //Switch to next reader DETECT or SCAN

                            SelectNextDevice();

                            // SelectNextDevice may have reached the end and started scanning, so
                            // the final detect step is logged as NEXT_DEVICE_SCAN.
                            if (m_IsDetecting)
                            {
                                ProcessLogger.LogSuccess("NEXT_DEVICE_DETECT");
                            }
                            else
                            {
                                ProcessLogger.LogSuccess("NEXT_DEVICE_SCAN");
                            }
                            break;

                        case PCanBusTypicalCommandNames.NEXT_DEVICE_PBC:

                            SelectNextPbc();
                            ProcessLogger.LogSuccess("NEXT_DEVICE_DETECT");
                            break;
                    }
                }
                else if (e.Result == InterfaceControl.InterfaceControl.RESULT_NO_ANSWER)    //The sent command has received no answer.
                {
                    switch (e.OperationName)                                                //React on NO ANSWER RESULTS
                    {
                        case PCanBusTypicalCommandNames.DETECT_READER:                       //No reader has answered to the detect request
                            ProcessLogger.LogFail("READER_DETECT");
                            // Nothing is added to ReaderDetectedList, but ReaderDetected is still
                            // raised with null data. Subscribers must handle an empty packet for
                            // the probed address.
                            ReaderDetected?.Invoke(this, new PCanBusReaderInformationEventArgs(m_RFIDReader.ConnectionSettings.RemotePCanAddr, null)); //Raise the event with an empty packet

                            break;

                        case PCanBusTypicalCommandNames.SCAN_SCRIPT:                        //No answer has been sent to the scan command
                            ProcessLogger.LogFail("SCAN");

                            break;

                        case PCanBusTypicalCommandNames.RESTART_READER:                     //No answer has been sent to the restart command

                            m_RestartFailCounter++;
                            if (m_RestartFailCounter > MaxRestartFail)
                            {
                                m_RFIDReader.SetModifyCommandPointer(1);
                                m_RestartFailCounter = 0;
                            }

                            break;
                    }
                }
                else if (e.Result == InterfaceControl.InterfaceControl.RESULT_INVALID_ANSWER) //The sent command has an invalid(!) parity
                {
                    // DETECT_READER has no case here, so an invalid detect answer is neither
                    // logged nor reported through ReaderDetected.
                    switch (e.OperationName)                                                //React on INVALID PARITY RESULTS
                    {
                        case PCanBusTypicalCommandNames.SCAN_SCRIPT:                        //No answer has been sent to the scan command
                            ProcessLogger.LogFail("SCAN");

                            break;

                        case PCanBusTypicalCommandNames.RESTART_READER:                     //No answer has been sent to the restart command

                            m_RestartFailCounter++;
                            if (m_RestartFailCounter > MaxRestartFail)
                            {
                                m_RFIDReader.SetModifyCommandPointer(1);
                                m_RestartFailCounter = 0;
                            }

                            break;
                    }
                }
                else if (e.Result == InterfaceControl.InterfaceControl.RESULT_NOT_SENT)     //Unable to send the command on CAN bus
                {
                    // During detect the whole bus is restarted, which ends with a new detect.
                    // During scan the scan list is rebuilt from the first reader.
                    if (m_IsDetecting)
                    {
                        RestartAndInitialize();
                    }
                    else
                    {
                        StartScanProcess();
                    }
                }

                // Raised for every result after the specific handling, including names with no
                // case above. For NEXT_DEVICE and NEXT_DEVICE_PBC the address is already the next
                // device's.
                if (CommandResult != null)
                {
                    CommandResult(this, e, m_RFIDReader.ConnectionSettings.RemotePCanAddr);
                }
            }
            catch { }
        }
        #endregion

        #region SECOND LAYER - DETECT AND SCAN PROCESS AND SKIP DETECT FUNCTIONS
        /// <summary>
        /// Executes the detect command to all local readers in WSP network.
        /// </summary>
        public void Initialize()
        {
            // Results of the previous round are dropped before the first new answer arrives.
            ReaderDetectedList.Clear();
            PbcDetectedList.Clear();

            List<Command> commands = new List<Command>();
            commands.Add(new Command(
                PCanBusTypicalCommandNames.DETECT_READER, 
                m_RFIDReader.getv4Command(
                    Protocols.iIDv4.CMDGroups.Reader, 
                    Protocols.iIDv4.Reader_CMDs.SpcTrigger, 
                    PcanBusDataTriggerBytes.DETECT), 
                null, 
                new CommandInfo.ErrorHandling(false, true, true)));
            // The order matters: probe the current address, advance it, then repeat. The loop ends
            // when SelectNextDevice reaches the local address and switches to scanning.
            commands.Add(new Command(PCanBusTypicalCommandNames.NEXT_DEVICE));
            commands.Add(new Command(TypicalCommandNames.REPEAT_ALL));

            // Set before sending so the first results are handled as detect results.
            m_IsDetecting = true;
            DetectStarted?.Invoke(this);
            ProcessLogger.LogEvent("DETECT_START", string.Format("{0:X8}", m_RFIDReader.ConnectionSettings.LocalPCanAddr));

            // Probing starts one step above the host in bits 8 to 15. For example, local
            // 0x00120000 gives a first probe of 0x00120100.
            m_RFIDReader.ConnectionSettings.RemotePCanAddr = m_RFIDReader.ConnectionSettings.LocalPCanAddr + 0x0100;
            m_RFIDReader.StartSendingCommands(commands);
        }

        /// <summary>
        /// Executes the restart command to all detected devices (not the local ones). Is followed by the detect command.
        /// </summary>
        public void RestartAndInitialize()
        {
            // Builds a restart and next pair per reader, then per PBC, each block closed by its
            // completed marker, and finally DETECT_START. This list contains no REPEAT_ALL.
            List<Command> commands = new List<Command>();

            if (ReaderDetectedList != null && ReaderDetectedList.Count > 0)
            {
                try
                {
                    foreach (PCanBusReaderInformationEventArgs m in ReaderDetectedList)
                    {
                        // Each restart expects the compare bytes 00 01 00 in its answer; anything
                        // else counts as a failed restart.
                        commands.Add(new Command(PCanBusTypicalCommandNames.RESTART_READER, m_RFIDReader.getv4Command(Protocols.iIDv4.CMDGroups.Reader, Protocols.iIDv4.Reader_CMDs.SpcTrigger, PcanBusDataTriggerBytes.RESTART), null, null, new CommandInfo.Compare(new byte[] { 0x00, 0x01, 0x00 })));
                        commands.Add(new Command(PCanBusTypicalCommandNames.NEXT_DEVICE));
                    }
                }
                catch { }
                commands.Add(new Command(PCanBusTypicalCommandNames.RESTART_READERS_COMPLETED));
            }

            if (PbcDetectedList != null && PbcDetectedList.Count > 0)
            {
                try
                {
                    foreach (PCanBusPbcInformationEventArgs m in PbcDetectedList)
                    {
                        commands.Add(new Command(PCanBusTypicalCommandNames.RESTART_READER, m_RFIDReader.getv4Command(Protocols.iIDv4.CMDGroups.Reader, Protocols.iIDv4.Reader_CMDs.SpcTrigger, PcanBusDataTriggerBytes.RESTART), null, null, new CommandInfo.Compare(new byte[] { 0x00, 0x01, 0x00 })));
                        commands.Add(new Command(PCanBusTypicalCommandNames.NEXT_DEVICE_PBC));
                    }
                }
                catch { }
                // RESTART_PBCs_COMPLETED and RESTART_COMPLETED have no case in the result handler
                // and only reach CommandResult.
                commands.Add(new Command(PCanBusTypicalCommandNames.RESTART_PBCs_COMPLETED));
            }

            commands.Add(new Command(PCanBusTypicalCommandNames.RESTART_COMPLETED));
            commands.Add(new Command(PCanBusTypicalCommandNames.DETECT_START));

            // The first restart goes to the first reader. With no readers, RemotePCanAddr is left
            // as it was.
            m_CurrentScanningDevicePointer = 0;
            if (ReaderDetectedList.Count > 0)
            {
                m_RFIDReader.ConnectionSettings.RemotePCanAddr = ReaderDetectedList[m_CurrentScanningDevicePointer].PCanAddress;
            }

            m_RFIDReader.StartSendingCommands(commands);
        }

        /// <summary>
        /// Skips the detect and executes the scan.
        /// </summary>
        public void SkipDetect()
        {
            // Uses whatever ReaderDetectedList holds from an earlier detect. When it is empty,
            // only the heartbeat command is sent.
            StartScanProcess();
        }

        /// <summary>
        /// Clears all skip commands added before.
        /// </summary>
        public void SkipDetect_ClearInformation()
        {
            // Changes the in-memory settings only; nothing here saves them. A MaxNumDevices of 0
            // turns the device limit off.
            m_PCanSettings.DetectSkip.AddressSkipList.Clear();
            m_PCanSettings.DetectSkip.MaxNumDevices = 0;
        }
        /// <summary>
        /// Adds a skip command.
        /// </summary>
        /// <param name="_PCanFirstSkip">First address to skip</param>
        /// <param name="_PCanLastSkip">Last address to skip</param>
        public void SkipDetect_AddSkipAddresses(byte _PCanFirstSkip, byte _PCanLastSkip)
        {
            // Both bounds refer to bits 8 to 15 of an address and are inclusive. If first is above
            // last, the range skips nothing.
            m_PCanSettings.DetectSkip.AddressSkipList.Add(new PCanSettings.AddressSkip(_PCanFirstSkip, _PCanLastSkip));
        }
        /// <summary>
        /// Sets the maximum number of detected devices before the detect process will be aborted, e.g. when no further readers were connected to the PBC.
        /// </summary>
        /// <param name="_maxNumDevices">Number of devices</param>
        public void SkipDetect_SetMaxDevices(int _maxNumDevices)
        {
            // Zero or less disables the limit. It is checked only at NEXT_DEVICE, so one PBC
            // reporting several readers can push the list past it.
            m_PCanSettings.DetectSkip.MaxNumDevices = _maxNumDevices;
        }

        /// <summary>
        /// Starts the scan process
        /// </summary>
        private void StartScanProcess()
        {
            // Also reached from SkipDetect and from an unsent scan command, so DetectFinished can
            // fire without a preceding DetectStarted.
            m_IsDetecting = false;
            DetectFinished?.Invoke(this);

            SendHeartbeat();
           
            List<Command> commands = new List<Command>();

            if (ReaderDetectedList.Count > 0)
            {
                commands.Add(new Command(
                    PCanBusTypicalCommandNames.SCAN_SCRIPT, 
                    m_RFIDReader.getv4Command(
                        Protocols.iIDv4.CMDGroups.Reader, 
                        Protocols.iIDv4.Reader_CMDs.SpcTrigger, 
                        PcanBusDataTriggerBytes.SCAN), 
                    new CommandInfo.MaxWaitTime(2000), 
                    new CommandInfo.ErrorHandling(false, true, true)));
                commands.Add(new Command(PCanBusTypicalCommandNames.NEXT_DEVICE));
                commands.Add(new Command(TypicalCommandNames.REPEAT_ALL));

                // Every scan pass begins at the first reader, including restarts after an unsent
                // command.
                m_CurrentScanningDevicePointer = 0;
                m_RFIDReader.ConnectionSettings.RemotePCanAddr = ReaderDetectedList[m_CurrentScanningDevicePointer].PCanAddress;

                m_RFIDReader.StartSendingCommands(commands);
            }
            else
            {
                // A single command with no payload and a fixed wait of 5000. Its success only logs
                // another heartbeat. This list has no REPEAT_ALL.
                commands.Add(new Command(PCanBusTypicalCommandNames.NOREADER_SENDHEARTBEAT, null, new CommandInfo.FixedWaitTime(5000), new CommandInfo.ErrorHandling(false, false, false)));
                m_RFIDReader.StartSendingCommands(commands);
            }
        }

        /// <summary>
        /// Selects the next reader in the list and copies it to the reader connection settings. 
        /// During DETECT: If no more devices are available, the local address will be assigned to the connection settings.
        /// During SCAN: If no more devices are available, the next loop will start and the address of the first item will be copied to the connection settings
        /// </summary>
        private void SelectNextDevice()
        {
            if (m_IsDetecting)
            {
                // With a limit set, reaching it jumps straight to the local address, which is the
                // end marker checked below.
                if (m_PCanSettings.DetectSkip.MaxNumDevices > 0 && ReaderDetectedList.Count >= m_PCanSettings.DetectSkip.MaxNumDevices) //Skip to END if maximum number is reached
                {
                    m_RFIDReader.ConnectionSettings.RemotePCanAddr = m_RFIDReader.ConnectionSettings.LocalPCanAddr;
                }
                else
                {
                    m_RFIDReader.ConnectionSettings.RemotePCanAddr = GetNextDetectDeviceAddress(m_RFIDReader.ConnectionSettings.RemotePCanAddr);
                }

                // Reaching the local address ends detection. StartScanProcess sends the scan list
                // from within the result handler.
                if (m_RFIDReader.ConnectionSettings.RemotePCanAddr == m_RFIDReader.ConnectionSettings.LocalPCanAddr) //END
                {
                    StartScanProcess();
                }
            }
            else
            {
                // Wraps after the last reader and logs one heartbeat per full pass. For example,
                // with 3 readers index 2 moves to 3, which wraps to 0. With no readers, every call
                // wraps and logs a heartbeat.
                m_CurrentScanningDevicePointer++;
                if (m_CurrentScanningDevicePointer > ReaderDetectedList.Count - 1)
                {
                    m_CurrentScanningDevicePointer = 0;

                    SendHeartbeat();
                }

                if(ReaderDetectedList.Count > 0)
                {
                    m_RFIDReader.ConnectionSettings.RemotePCanAddr = ReaderDetectedList[m_CurrentScanningDevicePointer].PCanAddress;
                }
                else //No readers connected to the bus, so we need to switch back to local
                {
                    m_RFIDReader.ConnectionSettings.RemotePCanAddr = m_RFIDReader.ConnectionSettings.LocalPCanAddr;
                }
            }
        }

        /// <summary>
        /// Returns the next detect address, respecting ranges to be skipped
        /// </summary>
        /// <param name="_lastAddr">The last added address</param>
        /// <returns>Next address</returns>
        private uint GetNextDetectDeviceAddress(uint _lastAddr)
        {
            // Steps bits 8 to 15 by one and keeps the other bits. For example, 0x00120300 becomes
            // 0x00120400.
            uint newPCanAddr = m_RFIDReader.ConnectionSettings.RemotePCanAddr + 0x0100;

            if (m_PCanSettings.DetectSkip.AddressSkipList.Count > 0)
            {
                foreach (var pCanSkipAddress in m_PCanSettings.DetectSkip.AddressSkipList)
                {
                    // Each range is applied once, in list order, and an earlier range is not
                    // checked again. For example, ranges (5,6) then (3,4) move 3 to 5, and 5 is
                    // probed.
                    if ((byte)((newPCanAddr & 0x0000FF00) >> 8) >= pCanSkipAddress.GetFirstToSkip())
                    {
                        // Stops once the step carries into bit 16, since the upper 16 bits then
                        // differ from the local address.
                        while ((byte)((newPCanAddr & 0x0000FF00) >> 8) <= pCanSkipAddress.GetLastToSkip()
                            && (newPCanAddr & 0xFFFF0000) == (m_RFIDReader.ConnectionSettings.LocalPCanAddr & 0xFFFF0000))
                        {
                            newPCanAddr = newPCanAddr + 0x0100;
                        }
                    }
                }
            }

            // A carry past 0xFF in bits 8 to 15 returns the local address, which ends detection.
            // For example, a remote of 0x0012FF00 steps to 0x00130000 and becomes local.
            if ((newPCanAddr & 0xFFFF0000) != (m_RFIDReader.ConnectionSettings.LocalPCanAddr & 0xFFFF0000)) //Boundary reached
            {
                newPCanAddr = m_RFIDReader.ConnectionSettings.LocalPCanAddr;
            }

            return newPCanAddr;
        }

        /// <summary>
        /// Selects the next PBC in the list and copies it to the reader connection settings
        /// </summary>
        private void SelectNextPbc()
        {
            // Wraps to index 0 after the last PBC. With no PBCs, the local address is used.
            m_CurrentScanningDevicePointer++;
            if (m_CurrentScanningDevicePointer > PbcDetectedList.Count - 1)
            {
                m_CurrentScanningDevicePointer = 0;
            }

            if(PbcDetectedList.Count > 0)
            {
                m_RFIDReader.ConnectionSettings.RemotePCanAddr = PbcDetectedList[m_CurrentScanningDevicePointer].PCanAddress;
            }
            else //No Pbc in bus, switch to local
            {
                m_RFIDReader.ConnectionSettings.RemotePCanAddr = m_RFIDReader.ConnectionSettings.LocalPCanAddr;
            }
        }

        /// <summary>
        /// Sends a heartbeat
        /// </summary>
        private void SendHeartbeat()
        {
            // A heartbeat here is only a ProcessLogger event; this method sends nothing on the CAN
            // bus.
            if (m_UdpListener.Enabled)
            {
                ProcessLogger.LogEvent("HOST_HEARTBEAT", string.Format("{0:X8}/{1}", m_RFIDReader.ConnectionSettings.LocalPCanAddr, m_UdpListener.LocalPort));
            }
            else
            {
                ProcessLogger.LogEvent("HOST_HEARTBEAT", string.Format("{0:X8}/NO-LISTENER", m_RFIDReader.ConnectionSettings.LocalPCanAddr));
            }
        }
        #endregion

        #region UDP LISTENER METHODS
        /// <summary>
        /// Replies are flat lists of key and value pairs. Commands handled in the switch return
        /// here and never reach UdpMessageReceived.
        /// </summary>
        private string[] m_UdpListener_MssUdpMessageReceived(string _udpCMD, string _pCanMessage)
        {
            List<string> returnStringList = new List<string>();

            switch (_udpCMD)
            {
                // Both commands give the same reply: the command and local address, then one
                // PBC_DETECT pair per PBC and one READER_DETECT pair per reader.
                case "SYS HW":
                case "GET_BUS_INFO":

                    returnStringList.Add(_udpCMD);
                    returnStringList.Add(string.Format("{0:X8}", m_RFIDReader.ConnectionSettings.LocalPCanAddr));

                    foreach (PCanBusPbcInformationEventArgs pbcInfo in PbcDetectedList)
                    {
                        returnStringList.Add("PBC_DETECT");
                        returnStringList.Add(pbcInfo.GetUdpString());
                    }

                    foreach (PCanBusReaderInformationEventArgs readerInfo in ReaderDetectedList)
                    {
                        returnStringList.Add("READER_DETECT");
                        returnStringList.Add(readerInfo.GetUdpString());
                    }

                    return returnStringList.ToArray();

                case "RESTART_BUS":

                    // The reply is built right after the restart list is handed to the reader, so
                    // it carries no restart result.
                    RestartAndInitialize();

                    returnStringList.Add(_udpCMD);
                    returnStringList.Add(string.Format("{0:X8}", m_RFIDReader.ConnectionSettings.LocalPCanAddr));

                    return returnStringList.ToArray();

                case "BUS_CMD":

                    // _pCanMessage is a hex string whose first 8 characters are the target
                    // address. Fewer than 8 characters, or non-hex ones, throw on the address
                    // parse.
                    Command cmd = new Command(_udpCMD, HEXString.ToByteArray(_pCanMessage));

                    CommandResultEventArgs udpResult = m_RFIDReader.SendAndReceive(cmd, uint.Parse(_pCanMessage.Substring(0, 8), NumberStyles.HexNumber));

                    returnStringList.Add(_udpCMD);
                    if (udpResult != null && udpResult.RawAnswer != null)
                    {
                        // The two leading 8-character fields are swapped ahead of the answer. For
                        // example, "00120100" and "00120000" become "0012000000120100". The
                        // message needs at least 16 characters here.
                        returnStringList.Add(_pCanMessage.Substring(8, 8) + _pCanMessage.Substring(0, 8) + HEXString.FromByteArray(ASCII_Bytes.FromByteArray(udpResult.RawAnswer)));
                    }

                    // Without an answer only the command is in the list, so an empty value keeps
                    // the pair layout.
                    if (returnStringList.Count % 2 != 0)
                    {
                        returnStringList.Add("");
                    }

                    return returnStringList.ToArray();

                case "SET_FRIENDLY_NAME":
                case "SET_LOCATION_NAME":

                    // Expects "address,name". Text after a second comma is dropped, and a missing
                    // comma throws on nameParts[1].
                    string[] nameParts = _pCanMessage.Split(',');
                    byte nameType = _udpCMD == "SET_FRIENDLY_NAME" ? (byte)0x10 : (byte)0x20;

                    List<byte> nameData = new List<byte>();
                    nameData.AddRange(new byte[] { 0x00, 0x08, nameType });

                    // Cut to 16 before padding, so exactly 16 characters are written. For example,
                    // "Dock" gets 12 trailing spaces. The reply echoes the padded name.
                    if (nameParts[1].Length > 16)
                    {
                        nameParts[1] = nameParts[1].Substring(0, 16);
                    }
                    nameParts[1] = nameParts[1].PadRight(16);     //The name is always sent with 16 characters

                    nameData.AddRange(ASCII.ToByteArray(nameParts[1]));

                    // The address part is parsed as hex without a prefix. The host's local address
                    // is passed as the sender.
                    uint nameAddr = uint.Parse(nameParts[0], NumberStyles.HexNumber);
                    Command nameCmd = new Command(_udpCMD, ProtocolCommands.getPCanCommand(nameAddr, m_RFIDReader.ConnectionSettings.LocalPCanAddr, ProtocolCommands.get3000Command(Protocols.iID3000Pro.CMDbytes.Reader_WriteEEPROM_Ext, nameData.ToArray(), true)));

                    CommandResultEventArgs nameResult = m_RFIDReader.SendAndReceive(nameCmd, nameAddr);
                    // Any nonzero result returns null instead of a reply.
                    if (nameResult.Result == 0)
                    {
                        returnStringList.Add(_udpCMD);
                        returnStringList.Add(nameParts[0] + "," + nameParts[1]);
                        return returnStringList.ToArray();
                    }

                    return null;
            }

            // Only commands not handled above get here. With no subscriber, the reply is null.
            if (UdpMessageReceived != null)
            {
                return UdpMessageReceived(_udpCMD);
            }

            return null;
        }
        #endregion
    }
}
