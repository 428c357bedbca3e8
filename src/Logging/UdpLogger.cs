/*
 * Queues log text from any thread and sends each message as a UDP datagram to every enabled,
 * resolvable remote host, using two long-running tasks. Callers add to a temporary list, the copy
 * task moves that list into a result list, and the sending task drains the result list into its
 * own queue and transmits it. Each list has its own SpinLock, so producers contend only with the
 * copy task and never with network sends. The volatile dispose flag stops both loops, after which
 * the socket is closed and LoggerDisposedEvent is raised on the sending task's thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using caltatra.UwpDevTools.DataStructures;
using caltatra.UwpDevTools.Converter;
using System.Net;
using System.Net.Sockets;
using caltatra.UwpDevTools.HostControl.Visualization;

namespace caltatra.UwpDevTools.Logging
{        
    /// <summary>
    /// Caltatra Logger Send Class
    /// </summary>
    public class UdpLogger
    {
        #region Types

        /// <summary>
        /// One queued log entry; IsMSS decides whether it goes out as raw Text or is wrapped with
        /// UdpCmd and TimeAdded into an MssUdpMessage packet.
        /// </summary>
        private struct MessageToSend
        {
            public string UdpCmd;

            public string Text;

            public bool IsMSS;

            public DateTime TimeAdded;

            /// <summary>
            /// Plain-text entry: no command, IsMSS false, and TimeAdded left at the default
            /// DateTime because it is never read for plain text.
            /// </summary>
            public MessageToSend(string _text)
            {
                Text = _text;
                IsMSS = false;
                TimeAdded = new DateTime();
                UdpCmd = string.Empty;
            }

            /// <summary>
            /// MSS entry: IsMSS is true only through this constructor.
            /// </summary>
            public MessageToSend(string _udpCmd, string _text, DateTime _added)
            {
                UdpCmd = _udpCmd;
                Text = _text;
                IsMSS = true;
                TimeAdded = _added;
            }
        }

        /// <summary>
        /// A remote host after resolution; HostName keeps the configured address string, which is
        /// passed on as the host name inside MSS packets.
        /// </summary>
        private struct RemoteHostInfo
        {
            internal string HostName;

            internal IPAddress Addr;

            internal int Port;

            public RemoteHostInfo(string _hostName, IPAddress _addr, int _port)
            {
                HostName = _hostName;
                Addr = _addr;
                Port = _port;
            }
        }

        public class RemoteHostToSend
        {
            public bool Enabled;

            public string Address;

            public int Port;

            public RemoteHostToSend()
            {
                Enabled = false;
                Address = "127.0.0.1";
                Port = 11000;
            }
        }

        /// <summary>
        /// delegate for logger disposal
        /// </summary>
        /// <param name="source">object that was disposed</param>
        public delegate void LoggerDispossed(object source);

        /// <summary>
        /// Event raising if logger was disposed
        /// </summary>
        public event LoggerDispossed LoggerDisposedEvent;

        #endregion

        /// <summary>
        /// Local address used both to bind the socket and as the source address inside MSS packets;
        /// the sending task fills it in before its first batch.
        /// </summary>
        private IPAddress m_localAddress = null;

        /// <summary>
        /// Resolved hosts, rebuilt from RemoteHostList before every batch, so edits to that list
        /// take effect on the next batch.
        /// </summary>
        private RemoteHostInfo[] m_remoteAddresses;

        /// <summary>
        /// Created lazily by Send on the sending task and closed there when the loop ends.
        /// </summary>
        private UdpClient m_udpClient = null;

        /// <summary>
        /// Filled only by the copy task and drained only by the sending task, both under
        /// m_SpinLock_ResultList.
        /// </summary>
        private List<MessageToSend> m_resultList = new List<MessageToSend>();

        /// <summary>
        /// Filled by AddString and AddMssString on any caller thread and moved out by the copy
        /// task, both under m_SpinLock_TempList.
        /// </summary>
        private List<MessageToSend> m_tempList = new List<MessageToSend>();

        private Task m_SendingTask;

        /// <summary>
        /// Read by both loops and by the add methods; setting it is the only way to stop the tasks.
        /// </summary>
        internal volatile bool m_dispose = false;

        /// <summary>
        /// Set by StartThreads once both tasks have been scheduled.
        /// </summary>
        private bool m_started = false;

        /// <summary>
        /// Each instance has its own two locks, for its own two lists.
        /// </summary>
        private SpinLock m_SpinLock_TempList;
        /// <summary>
        /// SpinLock is a struct, so these fields are always used in place and never copied. The
        /// copy task takes the temp-list lock first and then the result-list lock, and nothing else
        /// holds both.
        /// </summary>
        private SpinLock m_SpinLock_ResultList;

        /// <summary>
        /// Local port
        /// </summary>
        public int LocalPort;

        /// <summary>
        /// Thread Idle Time in ms
        /// </summary>
        public int ThreadIdleTime_ms;

        /// <summary>
        /// Read again on the sending task before each batch; only entries with Enabled set whose
        /// Address resolves receive data.
        /// </summary>
        public List<RemoteHostToSend> RemoteHostList;

        /// <summary>
        /// blink LED upon UDP transmission
        /// </summary>
        public bool LedBlinkWhenDataSent;

        /// <summary>
        /// turn LED on when UDP data to transmit
        /// </summary>
        public bool LedOnWhenDataToSend;

        /// <summary>
        /// LED
        /// </summary>
        public LEDControl.LEDs LED;


        /// <summary>
        /// Constructor
        /// </summary>
        public UdpLogger()
        {
            // Sets defaults without starting the tasks; the first AddString, AddMssString or
            // StartLogging call starts them.
            m_SpinLock_TempList = new SpinLock();
            m_SpinLock_ResultList = new SpinLock();
            this.LocalPort = 11000;
            this.RemoteHostList = new List<RemoteHostToSend>();
            this.ThreadIdleTime_ms = 500;
            this.LedBlinkWhenDataSent = false;
            this.LedOnWhenDataToSend = false;
            this.LED = LEDControl.LEDs.LEDRed;
        }

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="_localPort"></param>
		public UdpLogger(int _localPort, RemoteHostToSend[] _hostToSend) : this()
		{
            // Starts the tasks at once, so the hosts and port must be complete before this call.
            this.LocalPort = _localPort;
            this.RemoteHostList.AddRange(_hostToSend);
            StartLogging();
		}

        /// <summary>
        /// Disposes Logger
        /// </summary>
        public void Dispose()
        {
            // Only raises the flag; the loops notice it on their next pass, so a batch being sent
            // is cut short after the current message.
            m_dispose = true;
        }

        public void StartLogging()
        {
            if (m_dispose == false && m_started == false)
            {
                StartThreads();
            }
        }


        /// <summary>
        /// Queues an MSS entry stamped with the time it is queued, not the time it is sent.
        /// </summary>
        public void AddMssString(string _udpCmd, string _text)
        {
            if (m_dispose)
            {
                return;
            }

            if (m_started == false)
            {
                StartThreads();
            }

            bool lockTaken = false;
            try
            {
                m_SpinLock_TempList.Enter(ref lockTaken);

                // A null text is stored as a single space so packet building always gets a string.
                if (_text != null)
                {
                    m_tempList.Add(new MessageToSend(_udpCmd, _text, DateTime.Now));
                }
                else
                {
                    m_tempList.Add(new MessageToSend(_udpCmd, " ", DateTime.Now));
                }
            }
            catch
            {
            }
            finally
            {
                if (lockTaken)
                {
                    m_SpinLock_TempList.Exit();
                }
            }
        }

        /// <summary>
        /// Queues raw text that is sent as is; unlike AddMssString, a null text is stored
        /// unchanged.
        /// </summary>
        public void AddString(string _text)
        {
            if (m_dispose)
            {
                return;
            }

            if (m_started == false)
            {
                StartThreads();
            }

            bool lockTaken = false;
            try
            {
                m_SpinLock_TempList.Enter(ref lockTaken);

                m_tempList.Add(new MessageToSend(_text));
            }
            catch
            {
            }
            finally
            {
                if (lockTaken)
                {
                    m_SpinLock_TempList.Exit();
                }
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        private bool StartThreads()
        {
            if (m_dispose)
            {
                return false;
            }

            // Guards against a second start; only the first call creates the two long-running
            // loops, as concurrent first calls enter here one after the other.
            if (m_SendingTask != null)
            {
                return false;
            }

            try
            {
                // LongRunning asks for dedicated threads, as both loops run until dispose and
                // mostly sleep.
                m_SendingTask = Task.Factory.StartNew(() => { Thread_SendLogging(); }, TaskCreationOptions.LongRunning);

                Task.Factory.StartNew(() => { Thread_CopyLists(); }, TaskCreationOptions.LongRunning);

                m_started = true;
            }
            catch
            {
                //something failed
                return false;
            }

            return true;
        }

        /// <summary>
        /// Moves everything in the temp list into the result list in one step, preserving order,
        /// until dispose is set.
        /// </summary>
        private void Thread_CopyLists()
        {
            bool exit = false;
            bool copied;

            while (exit == false)
            {
                if (m_dispose)
                {
                    exit = true;
                    continue;
                }

                copied = false;

                bool lockTaken = false;

                try
                {
                    // TryEnter does not wait: if a producer holds the temp lock, this pass copies
                    // nothing and retries after 10 ms.
                    m_SpinLock_TempList.TryEnter(ref lockTaken);

                    if (lockTaken)
                    {
                        if (m_tempList.Count > 0)
                        {
                            #region get data from tempList

                            bool lockTaken2 = false;

                            try
                            {
                                // Holding both locks while copying means no entry is ever in
                                // neither list or in both.
                                m_SpinLock_ResultList.Enter(ref lockTaken2);
                                m_resultList.AddRange(m_tempList.ToArray());

                                m_tempList.Clear();
                                // TrimExcess releases the capacity left behind by a large burst.
                                m_tempList.TrimExcess();

                                copied = true;
                            }
                            finally
                            {
                                if (lockTaken2)
                                {
                                    m_SpinLock_ResultList.Exit();
                                }
                            }

                            #endregion
                        }
                    }
                }
                finally
                {
                    if (lockTaken)
                    {
                        m_SpinLock_TempList.Exit();
                    }
                }

                // After a copy it waits 50 ms so more entries gather into one batch; with nothing
                // copied it checks again after 10 ms.
                if (copied)
                {
                    ThreadFunctions.Sleep(50);
                }
                else
                {
                    ThreadFunctions.Sleep(10);
                }

            }
        }

        /// <summary>
        /// Resolves the local address and remote hosts, then loops: takes all copied entries into
        /// mToSend and sends them oldest first to every host, or waits idle when there is nothing
        /// to send.
        /// </summary>
        private void Thread_SendLogging()
        {
            bool exit = false;

            DateTime allSent = new DateTime();

            List<MessageToSend> mToSend = new List<MessageToSend>();
            string text = "";

            // The lookup repeats without pause until it yields an address, so no sending starts
            // before the local address is known.
            while (m_localAddress == null)
            {
                m_localAddress = IPTools.GetLocalAddress();
            }

            m_remoteAddresses = GetRemoteHostInfo(this.RemoteHostList);

            if (this.LedBlinkWhenDataSent)
            {
                LEDControl.BlinkLED(this.LED);
            }

            while (exit == false)
            {
                if (m_dispose)
                {
                    exit = true;
                    continue;
                }

                #region get data from this.resultList

                bool lockTaken = false;

                try
                {
                    m_SpinLock_ResultList.Enter(ref lockTaken);

                    if (m_resultList.Count > 0)
                    {
                        // mToSend is private to this task, so the result-list lock is released
                        // before any network I/O.
                        mToSend.AddRange(m_resultList.ToArray());

                        m_resultList.Clear();
                        m_resultList.TrimExcess();
                    }
                }
                finally
                {
                    if (lockTaken)
                    {
                        m_SpinLock_ResultList.Exit();
                    }
                }

                #endregion

                try
                {
                    #region send data
                   
                    // With LedOnWhenDataToSend, the LED stays on while a batch is pending and is
                    // turned off in the idle branch.
                    if(this.LedOnWhenDataToSend && mToSend.Count > 0)
                    {
                        LEDControl.TurnLEDon(LED);
                    }

                    if (mToSend.Count > 0)
                    {
                       // Both the hosts and the local address are looked up again for each batch,
                       // following configuration or network changes.
                       m_remoteAddresses = GetRemoteHostInfo(this.RemoteHostList);


                     
                        m_localAddress = IPTools.GetLocalAddress();

                        // With no local address the batch stays in mToSend and the next pass tries
                        // again.
                        if (m_localAddress != null)
                        {


                            while (mToSend.Count > 0)
                        {
                            if (m_dispose)
                            {
                                break;
                            }

                            // Each message goes to every host before it is removed. With no
                            // resolved hosts the loop body is skipped and the message is removed
                            // unsent.
                            for (int i = 0; i < m_remoteAddresses.Length; i++)
                                {
                                    if (mToSend[0].IsMSS)
                                    {
                                        text = new MssUdpMessage(m_remoteAddresses[i].HostName, this.m_localAddress.ToString(), this.LocalPort, m_remoteAddresses[i].Port, mToSend[0].UdpCmd, mToSend[0].Text, mToSend[0].TimeAdded).ToPacketString();
                                    }
                                    else
                                    {
                                        text = mToSend[0].Text;
                                    }

                                    Send(text, m_remoteAddresses[i]);
                                }

                                // Removal does not depend on Send's result; a message that fails
                                // for a host is not retried.
                                mToSend.RemoveAt(0);

                                if (this.LedBlinkWhenDataSent)
                                {
                                    LEDControl.BlinkLED(this.LED);
                                }
                            }

                            mToSend.TrimExcess();

                            ThreadFunctions.Sleep(10);
                        }
                    }
                    else
                    {
                        allSent = DateTime.Now;
                        if(this.LedOnWhenDataToSend)
                        {
                            LEDControl.TurnLEDoff(LED);
                        }
                        // Waits ThreadIdleTime_ms in short sleeps, leaving early on dispose. With
                        // the default 500 the first check finds 500 ms left, so it sleeps 100;
                        // after that less than 500 remains and it sleeps 10 at a time.
                        while ((m_dispose == false) && ((DateTime.Now - allSent).TotalMilliseconds < this.ThreadIdleTime_ms))
                        {
                              if ((this.ThreadIdleTime_ms - (DateTime.Now - allSent).TotalMilliseconds) >= 500)
                                {
                                    ThreadFunctions.Sleep(100);
                                }
                                else
                                {
                                    ThreadFunctions.Sleep(10);
                                }
                        }
                    }

                    #endregion
               
                
                }
                catch
                {
                    //something failed
                }
            }

            // The socket is released once the loop has ended.
            m_udpClient?.Close();
            m_udpClient = null;

            // Raised on the sending task's thread, not on the thread that called Dispose.
            if (this.LoggerDisposedEvent != null)
            {
                this.LoggerDisposedEvent(this);
            }
        }

        /// <summary>
        /// Sends one ASCII datagram and reports success; every failure, including a timeout or a
        /// short write, returns false instead of throwing.
        /// </summary>
        private bool Send(string _toSend, RemoteHostInfo _remoteInfo)
        {

            if (m_udpClient == null)
            {
                try
                {
                    // The first choice binds to the local address and LocalPort, so receivers see
                    // that port as the source.
                    m_udpClient = new UdpClient(new IPEndPoint(m_localAddress, this.LocalPort));
                }
                catch //port busy or smth. else
                {
                    try
                    {
                        // If binding fails, an unbound client lets the system choose the source
                        // port.
                        m_udpClient = new UdpClient();
                    }
                    catch 
                    {
                        //okey we cant send
                    }
                }
            }

            if (m_udpClient == null)
            {
                return false;
            }

            try
            {
                #region send

                byte[] toSend = ASCII.ToByteArray(_toSend);

                Task<int> task = Task.Run(async () =>
                {
                    return await m_udpClient.SendAsync(toSend, toSend.Length, new IPEndPoint(_remoteInfo.Addr, _remoteInfo.Port));
                });

                try
                {
                    // Waits at most one second for the asynchronous send. A timeout or fault is
                    // turned into an exception that the outer catch converts to false.
                    if (!task.Wait(TimeSpan.FromSeconds(1)))
                        throw new System.TimeoutException("Data could not be sent in < 1 second!");
                }
                catch (Exception)
                {
                    
                    throw new Exception("Data cannot be written");
                }

                // A datagram is sent whole, so any byte count other than the full length counts as
                // failure.
                if (task.Result != toSend.Length)
                {
                    throw new Exception("Not all bytes were sent!");
                }

                #endregion
            }
            catch
            {
                return false;
            }

            return true;
        }

        #region Cross Platform Functions

        /// <summary>
        /// Builds the resolved host array from the enabled entries, skipping any whose address does
        /// not resolve. An exception stops the scan, and the hosts resolved up to that point are
        /// returned.
        /// </summary>
        private static RemoteHostInfo[] GetRemoteHostInfo(List<RemoteHostToSend> RemoteHostList)
        {
            List<RemoteHostInfo> tempList = new List<RemoteHostInfo>();

            try
            {
                IPAddress remoteAdress;

                foreach (RemoteHostToSend f in RemoteHostList)
                {
                    if (f.Enabled)
                    {
                        remoteAdress = IPTools.GetRemoteIPAddress(f.Address);

                        if (remoteAdress != null)
                        {
                            tempList.Add(new RemoteHostInfo(f.Address, remoteAdress, f.Port));
                        }
                    }
                }
            }
            catch (Exception)
            {
            }


            return tempList.ToArray();
        }

        #endregion
    }
}
