/*
 * Receives text-packet commands over UDP in a long-running background task. It answers the OS
 * version and host memory queries itself. Every other command goes to the MssUdpMessageReceived
 * handler, and the command/data pairs the handler returns are sent back to the sender. The
 * constructor starts the task only when the settings enable it. Dispose only sets the flag the
 * loop polls, and the loop closes the socket on its way out. Replies use the same UdpClient the
 * loop opened.
 */
using caltatra.UwpDevTools.Converter;
using caltatra.UwpDevTools.DataStructures;
using caltatra.UwpDevTools.HostControl.Settings;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Windows.System.Profile;

namespace caltatra.UwpDevTools.HostControl
{
    public class UdpListener
    {
        private UdpClient m_UdpClient = null;
        private IPAddress m_LocalAddress = null;
        /// <summary>
        /// Zero when the one-argument constructor is used. The OS version reply then leaves out the
        /// address prefix.
        /// </summary>
        private UInt32 m_LocalPCanAddress;
        private Task m_ListenerTask = null;

        /// <summary>
        /// Written by Dispose and read by the receive loop on another thread.
        /// </summary>
        internal volatile Boolean m_dispose;

        public Boolean Enabled = false;
        public int LocalPort = 0;
        public int ThreadIdle_ms = 0;

        /// <summary>
        /// Chains to the main constructor with host address 0.
        /// </summary>
        public UdpListener(UdpListenerSettings _udpListenerSettings) : this(_udpListenerSettings, 0)
        {

        }
        public UdpListener(UdpListenerSettings _udpListenerSettings, UInt32 _pCanAddressHost)
        {


            // Null settings leave the listener disabled, and no task is started.
            if (_udpListenerSettings != null)
            {
                Enabled = _udpListenerSettings.Enabled;

                LocalPort = _udpListenerSettings.LocalPort;
                ThreadIdle_ms = _udpListenerSettings.ThreadIdleTime_ms;
                m_LocalPCanAddress = _pCanAddressHost;

                // Disabled settings set the dispose flag, which makes StartThread refuse to start
                // a task.
                m_dispose = !Enabled;
                if (Enabled)
                {
                    StartThread();
                }
            }
            else
            {
                Enabled = false;
            }
        }

        /// <summary>
        /// The socket is not closed here. The loop sees the flag on its next check and closes it.
        /// Clearing the event stops later packets from reaching any handler.
        /// </summary>
        public void Dispose()
        {
            m_dispose = true;
            Enabled = false;

            MssUdpMessageReceived = null;
        }

        private Boolean StartThread()
        {
            if (!m_dispose)
            {
                // At most one task is started. The method returns false when a task already
                // exists, when the listener is disposed, or when StartNew throws.
                if (m_ListenerTask != null) return false;

                try
                {
                    // LongRunning hints that the scheduler should give the task its own thread,
                    // because the loop runs until dispose.
                    m_ListenerTask = Task.Factory.StartNew(() => Thread_Receive(), TaskCreationOptions.LongRunning);
                }
                catch
                {
                    return false;
                }


                return true;
            }

            return false;
        }

        private void Thread_Receive()
        {
            Boolean exitThread = false;

            Tracer.WriteLine("UDPListener ReceiveThread started");

            while (!exitThread)
            {
                // Setting Enabled to false also ends the loop.
                if (!Enabled) m_dispose = true;
                if (m_dispose)
                {
                    exitThread = true;
                }
                else
                {
                    try
                    {
                        // The local address is read again on every pass. The socket is bound only
                        // once, when it is still null, while replies report the address read most
                        // recently.
                        m_LocalAddress = IPTools.GetLocalAddress();
                        if (m_UdpClient == null)
                        {
                            m_UdpClient = new UdpClient(new IPEndPoint(m_LocalAddress, LocalPort));
                        }

                        // A queued datagram means ReceiveAsync should complete at once. The wait
                        // is still limited to 1 s, and a timeout or error goes straight back to
                        // the dispose check.
                        if (m_UdpClient.Client.Available > 0)
                        {
                            //Get received data
                            var t = Task.Run(async () => await m_UdpClient.ReceiveAsync());
                            try
                            {
                                if (!t.Wait(TimeSpan.FromSeconds(1)))
                                {
                                    continue;
                                }
                            }
                            catch (Exception)
                            {
                                continue;
                            }

                            Byte[] receivedBytes = t.Result.Buffer;
                            IPEndPoint messageSource = t.Result.RemoteEndPoint;

                            //parse
                            DataReceived(receivedBytes, messageSource);
                        }
                        else
                        {
                            // The loop idles for ThreadIdle_ms between checks. It sleeps 100 ms
                            // while at least 500 ms remain and 10 ms after that. For example, with
                            // 1000 ms it makes about six 100 ms sleeps and then about forty 10 ms
                            // sleeps. This keeps the overshoot small and notices a dispose within
                            // about 100 ms.
                            DateTime start = DateTime.Now;

                            while (!m_dispose && (DateTime.Now - start).TotalMilliseconds < ThreadIdle_ms)
                            {
                                if (ThreadIdle_ms - ((DateTime.Now - start).TotalMilliseconds) >= 500)
                                    ThreadFunctions.Sleep(100);
                                else
                                    ThreadFunctions.Sleep(10);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // e.g. the local port is taken: reported, and tried again a second later
                        Tracer.WriteLine("UDPListener: " + ex.Message);
                        ThreadFunctions.Sleep(1000);
                    }
                }
            }

            // The socket is released by the thread that used it, once Dispose has stopped it.
            m_UdpClient?.Close();
            m_UdpClient = null;
        }

        /// <summary>
        /// Null or empty packets are ignored. Any exception while parsing, replying or calling the
        /// handler is swallowed, so that packet is simply dropped.
        /// </summary>
        private void DataReceived(Byte[] _received, IPEndPoint _messageSource)
        {
            if (_received != null && _received.Length > 0)
            {
                try
                {
                    string[] strings = null;
                    MssUdpMessage msg = MssUdpMessage.FromPacketString(ASCII.FromByteArray(_received));

                    if (msg != null)
                    {
                        // When the sender field in the message is not an IPv4 address, the reply
                        // goes to the address it resolves to. The port still comes from the
                        // packet's source endpoint.
                        if (!IPTools.IsIPv4Address(msg.SenderAddress))
                        {
                            IPAddress remoteAddress = IPTools.GetRemoteIPAddress(msg.SenderAddress);
                            if (remoteAddress != null)
                            {
                                _messageSource.Address = remoteAddress;

                            }
                        }

                        #region CHECK_KNOWN_INTERCEPT_CMD

                        // These two commands are answered here and return early, so they never
                        // reach the handler.
                        switch (msg.CmdStr)
                        {
                            case "SYS OS":

                                #region READ_OS_VERSION

                                UInt64 v = UInt64.Parse(AnalyticsInfo.VersionInfo.DeviceFamilyVersion);

                                UInt64 v1 = (v & 0xFFFF000000000000L) >> 48;
                                UInt64 v2 = (v & 0x0000FFFF00000000L) >> 32;
                                UInt64 v3 = (v & 0x00000000FFFF0000L) >> 16;
                                UInt64 v4 = (v & 0x000000000000FFFFL);

                                string ver = string.Format("{0}.{1}.{2}.{3}", v1, v2, v3, v4);

                                #endregion

                                MssUdpMessage msg_out;
                                if (m_LocalPCanAddress > 0)
                                {
                                    msg_out = new MssUdpMessage(msg.SenderAddress, m_LocalAddress.ToString(), LocalPort, msg.SenderPort, "SYS: OS Version", string.Format("{0:X8},{1}", m_LocalPCanAddress, ver), DateTime.Now);
                                }
                                else
                                {
                                    msg_out = new MssUdpMessage(msg.SenderAddress, m_LocalAddress.ToString(), LocalPort, msg.SenderPort, "SYS: OS Version", $"{ver}", DateTime.Now);
                                }

                                string msg_OUT_txt = msg_out.ToPacketString();
                                if (msg_OUT_txt != null)
                                    Send(msg_OUT_txt, _messageSource);

                                return;
                            case "SYS HOST MEMORY":
                                #region READ_HOST_MEMORY_STATUS

                                // Unlike the OS reply, this data always carries the address
                                // prefix, so it is "00000000," when the address is 0.
                                string MemoryStatusString = $"Program Memory used: {MemoryStatus.MemoryUsedPercentaje}%";

                                if (MemoryStatus.IsMemoryAvailable)
                                {
                                    MemoryStatusString = "Program Memory available: YES. " + MemoryStatusString;
                                }
                                else
                                {
                                    MemoryStatusString = "Program Memory available: NO. " + MemoryStatusString;
                                }
                                #endregion

                                MssUdpMessage memory_msg_out = new MssUdpMessage(msg.SenderAddress, m_LocalAddress.ToString(), LocalPort, msg.SenderPort, "SYS: HOST MEMORY", string.Format("{0:X8},{1}", m_LocalPCanAddress, MemoryStatusString), DateTime.Now);

                                string memory_msg_OUT_txt = memory_msg_out.ToPacketString();
                                if (memory_msg_OUT_txt != null)
                                    Send(memory_msg_OUT_txt, _messageSource);

                                return;
                        }

                        #endregion


                        // With several subscribers, Invoke returns only the result of the last
                        // handler.
                        if (MssUdpMessageReceived != null)
                        {
                            strings = MssUdpMessageReceived.Invoke(msg.CmdStr, msg.UDP_DataStr);
                        }

                        // The handler returns a flat array of alternating command and data
                        // strings, and each pair becomes one reply. With an odd length, the last
                        // strings[i + 1] throws, and the outer catch swallows it after the earlier
                        // pairs have been sent.
                        if (strings != null)
                        {
                            for (int i = 0; i < strings.Length; i = i + 2)
                            {
                                SendAnswer(msg.SenderAddress, msg.SenderPort, _messageSource, strings[i], strings[i + 1]);
                            }
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Returns false when the listener is disabled or has no socket. It also returns false when
        /// the send times out after 1 s, fails, or sends fewer bytes than given. The inner throws
        /// exist only to turn those cases into false.
        /// </summary>
        private Boolean Send(String _toSend, IPEndPoint _remoteEndPoint)
        {
            if (!Enabled) return false;
            if (m_UdpClient == null) return false;

            try
            {
                Byte[] toSend = ASCII.ToByteArray(_toSend);
                var t = Task.Run(async () => await m_UdpClient.SendAsync(toSend, toSend.Length, _remoteEndPoint));
                try
                {
                    if (!t.Wait(TimeSpan.FromSeconds(1)))
                        throw new TimeoutException("Data could not be sent in < 1 second!");
                }
                catch (Exception)
                {
                    throw new Exception("Error sending!");
                }

                if (t.Result != toSend.Length) throw new Exception("Not all bytes were sent!");
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Null command or data, or an unknown sender (port -1), sends nothing and returns false.
        /// The reply names this host's address and listening port as its sender.
        /// </summary>
        private Boolean SendAnswer(String _senderAddr, Int32 _senderPort, IPEndPoint _senderMsgSource, String _cmdAnswer, String _pDataAnswer)
        {
            if (_cmdAnswer == null) return false;
            if (_pDataAnswer == null) return false;

            if (_senderAddr != null && _senderPort != -1 && _senderMsgSource != null)
            {
                MssUdpMessage answer = new MssUdpMessage(_senderAddr, m_LocalAddress.ToString(), LocalPort, _senderPort, _cmdAnswer, _pDataAnswer, DateTime.Now);

                String answerTxt = answer.ToPacketString();
                if (answerTxt != null)
                {
                    return Send(answerTxt, _senderMsgSource);
                }
                else
                {
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Receives the command string and the data string of a parsed packet. It returns
        /// command/data pairs to send back, or null for no reply.
        /// </summary>
        public delegate String[] MssUdpMessageReceivedEventHandler(String _udpCMD, String _pCanMessage);
        public event MssUdpMessageReceivedEventHandler MssUdpMessageReceived;
    }
}
