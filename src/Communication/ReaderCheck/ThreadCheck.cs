/*
 * Runs one background loop, started in the constructor, that identifies a reader on the port of a
 * given RequestInfo. StartChecking arms the loop through volatile fields. The loop then sends an
 * ID request (alternating 2.2 and 3.1 for AUTO), polls the port and accumulates the bytes.
 * CheckAnswer and CheckCRC parse them for several raw framings, and separate parsers handle PCan
 * and UDP. When the ID answer starts with 0x02, the loop also requests hardware info before
 * reporting. StatusChanged and ResultChanged are raised from the background task, and the loop
 * closes the port when a run finishes, is cancelled, or the loop exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using caltatra.UwpDevTools.Communication.ReaderCheck.Parameters;
using caltatra.UwpDevTools.Communication.SerialPort;
using caltatra.UwpDevTools.Communication.Protocols;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;

namespace caltatra.UwpDevTools.Communication.ReaderCheck
{
    public class ThreadCheck
    {
        public delegate void ResultChangedEventHandler(ResultInfo _result);
        public event ResultChangedEventHandler ResultChanged;

        public delegate void StatusEventHandler(StatusEventArgs _status);
        public event StatusEventHandler StatusChanged;

        /// <summary>
        /// m_dispose ends the loop for good and m_checking marks an active run. m_cancelChecking
        /// asks the active run to stop and is cleared once the loop is idle.
        /// </summary>
        private volatile bool m_dispose;
        private volatile bool m_checking;
        private volatile bool m_cancelChecking;

        /// <summary>
        /// Written by StartChecking on the caller's thread, and set to null by the loop when a run
        /// completes.
        /// </summary>
        private volatile RequestInfo m_reqInfo;

        /// <summary>
        /// The protocol the loop alternates between when the request asks for AUTO.
        /// </summary>
        private volatile int m_autoProtocol;

        private Task m_checkTask;


        public ThreadCheck()
        {
            try
            {
                // The loop starts at once and idles in 500 ms sleeps until StartChecking sets
                // m_checking. LongRunning asks the scheduler for a dedicated thread, since the
                // loop blocks for its whole lifetime.
                m_checkTask = Task.Factory.StartNew(() =>
                {
                    Thread_CheckAnswer();
                }, TaskCreationOptions.LongRunning);
                Tracer.WriteLine("Started CheckThread");
            }
            catch
            {
                // Any failure while starting the task is replaced by a generic exception, so the
                // original cause is not passed on.
                throw new Exception("Error starting check Thread");
            }
        }

        private void CheckThread_ReaderDetected(ResultInfo _result)
        {
            Tracer.WriteLine(_result.ToString());
        }

        /// <summary>
        /// Stops the loop and waits (at most 5 s) until it has left the port.
        /// </summary>
        public void Dispose()
        {
            // Setting the flag stops the loop only between steps, so a pending sleep or
            // wait-for-bytes poll finishes first.
            m_dispose = true;
            // If the loop has not ended by then, Dispose returns anyway and the loop keeps running
            // until it next reads m_dispose.
            m_checkTask.Wait(TimeSpan.FromSeconds(5));
        }

        public void Cancel()
        {
            // The loop reacts only while a run is active: it closes the port and clears
            // m_checking, and the idle branch later resets this flag.
            m_cancelChecking = true;
        }

        public void StartChecking(RequestInfo _reqInfo)
        {
            // m_reqInfo and the protocol are written before the volatile m_checking, so once the
            // loop sees m_checking set it also sees the new request.
            m_reqInfo = _reqInfo;
            // Starting at 2.2 means the first AUTO send switches to 3.1, then 2.2, 3.1 and so on.
            m_autoProtocol = ProtocolCheck.PROTOCOL_2_2;
            m_checking = true;
        }

        private void Thread_CheckAnswer()
        {
            // tmpData is the 256-byte read scratch buffer and totalData collects every byte read
            // since the last send. nbMaxFalseRead counts polls without a usable answer, and resend
            // says a new request must go out before reading.
            byte[] tmpData = new byte[256];
            int readBytes = 0;
            List<byte> totalData = new List<byte>();
            int nbMaxFalseRead = 0;
            int readCycle;
            byte[] reqSent = null;
            bool resend = true;
            byte[] readerTubeID = null;
            try
            {
                while (!m_dispose)
                {
                    if (m_checking)
                    {
                        if (m_reqInfo == null)
                        {
                            ThreadFunctions.Sleep(200);
                            continue;
                        }
                        readBytes = 0;
                        if (m_reqInfo.SerialPort != null)
                        {
                            // Cancel closes the port and ends the run here. resend is set so the
                            // next run starts with a fresh request, and the m_checking check just
                            // below skips the send.
                            if (m_cancelChecking)
                            {
                                if (m_reqInfo.SerialPort.IsOpen) m_reqInfo.SerialPort.Close();
                                m_checking = false;
                                resend = true;
                            }

                            // A new request goes out at the start of a run, after too many empty
                            // polls, after an oversized backlog, and after a missing PCan echo.
                            if (resend)
                            {
                                //Clear buffer
                                ClearInBuffer();
                                // Checked again after clearing the buffer, because Cancel or
                                // Dispose may have been set meanwhile.
                                if (m_dispose || !m_checking) continue;

                                // Subscribers receive RUNNING on every send, so repeated sends
                                // show up as repeated status events.
                                if (StatusChanged != null) StatusChanged(new StatusEventArgs(CheckStatus.RUNNING, "Sending request"));
                                if (m_reqInfo.Protocol == ProtocolCheck.AUTO)
                                {
                                    //Switch Protocol at every send
                                    if (m_autoProtocol == ProtocolCheck.PROTOCOL_2_2)
                                        m_autoProtocol = ProtocolCheck.PROTOCOL_3_1;
                                    else
                                        m_autoProtocol = ProtocolCheck.PROTOCOL_2_2;
                                    reqSent = SendRequest(m_autoProtocol, m_reqInfo.IsBT, m_reqInfo.IsPCan, m_reqInfo.IsUdpTcp);
                                }
                                else
                                {
                                    // With a fixed protocol, the same request is repeated on every
                                    // resend.
                                    reqSent = SendRequest(m_reqInfo.Protocol, m_reqInfo.IsBT, m_reqInfo.IsPCan, m_reqInfo.IsUdpTcp);
                                }
                                Tracer.WriteLine("CheckAnswerThread: Request Sent");

                                // On PCan, the sent frame is expected back first as an echo. The
                                // loop waits up to 400 ms, in 10 ms steps, until at least as many
                                // bytes as were sent are pending.
                                if (m_reqInfo.IsPCan)
                                {
                                    //Wait for Echo
                                    DateTime lastRead = DateTime.Now;
                                    while (m_reqInfo.SerialPort.BytesToRead < reqSent.Length && (DateTime.Now - lastRead).TotalMilliseconds < 400)
                                    {
                                        ThreadFunctions.Sleep(10);
                                    }
                                    bool echoIdenfied = false;
                                    if (m_reqInfo.SerialPort.BytesToRead >= reqSent.Length)
                                    {
                                        // Exactly the request's length is read and compared byte
                                        // by byte, so any answer bytes after the echo stay in the
                                        // port for the read phase.
                                        int nbOfBytesTmp = m_reqInfo.SerialPort.Read(tmpData, 0, reqSent.Length);
                                        echoIdenfied = (nbOfBytesTmp == reqSent.Length);
                                        if (echoIdenfied)
                                        {
                                            for (int i = 0; i < nbOfBytesTmp; i++)
                                            {
                                                if (tmpData[i] != reqSent[i])
                                                {
                                                    echoIdenfied = false;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                    if (!echoIdenfied)
                                    {
                                        //NO ECHO
                                        Tracer.WriteLine("CheckAnswerThread: No echo received after 400ms (or wrong bytes received) -> Resend Request");
                                        if (StatusChanged != null) StatusChanged(new StatusEventArgs(CheckStatus.NO_ANSWER, "Sending request again!"));
                                        ThreadFunctions.Sleep(100);
                                        // resend is still true, so after 100 ms the loop clears
                                        // the buffer and sends again. totalData and the poll
                                        // counter are left as they were.
                                        continue;
                                    }
                                }
                                // A completed send starts a fresh collection: the counter and the
                                // accumulated bytes are reset before reading begins.
                                nbMaxFalseRead = 0;
                                totalData.Clear();
                                resend = false;
                            }

                            if (m_dispose || !m_checking) continue;
                            
                            if (m_reqInfo.SerialPort.IsOpen)
                            {
                                if (m_reqInfo.SerialPort.BytesToRead > 0)
                                {
                                    if (m_dispose || !m_checking) continue;
                                    //Data to read:
                                    if (m_reqInfo.SerialPort.BytesToRead > tmpData.Length)
                                    {
                                        resend = true;
                                        Tracer.WriteLine("CheckAnswerThread: Too much bytes to read! --> resend");
                                    }
                                    else
                                    {
                                        readBytes = m_reqInfo.SerialPort.Read(tmpData, 0, m_reqInfo.SerialPort.BytesToRead);
                                        if (readBytes > 0)
                                        {
                                            Tracer.WriteLine("CheckAnswerThread: Bytes read:" + readBytes);
                                            readCycle = 0;
                                            for (int i = 0; i < readBytes; i++)
                                            {
                                                totalData.Add(tmpData[i]);
                                            }
                                            // The whole accumulation is parsed again on every
                                            // read, so an answer split over several reads is found
                                            // once its last byte arrives. Leading bytes that start
                                            // no valid frame are skipped by CheckAnswer.
                                            readerTubeID = CheckAnswer(totalData.ToArray(), m_reqInfo.IsPCan, m_reqInfo.IsUdpTcp);
                                            if (readerTubeID != null)
                                            {
                                                //Reader Found:

                                                Tracer.WriteLine("CheckAnswerThread: Reader ID Answer OK");

                                                if (m_dispose || !m_checking) continue;
                                                // The result is built from the ID frame first, so it
                                                // can be reported even if the hardware-info step
                                                // below yields nothing.
                                                ResultInfo ri = ResultInfo.GetFromReaderID(readerTubeID, m_reqInfo.Protocol, m_reqInfo.Frequency, false, m_reqInfo.IsBT);

                                                // 0x02 is the start byte CheckAnswer matches for raw
                                                // 3.0/3.1 answers. Only answers starting with it get
                                                // the extra GetHWInfo request.
                                                if (readerTubeID[0] == 0x02)
                                                {
                                                    //GetHWINFO Possible with prot v4



                                                    Tracer.WriteLine("CheckAnswerThread: Prot v4 -> Send GetHWInfo");
                                                    ClearInBuffer();

                                                    List<byte> tx2 = new List<byte>();
                                                    // Built like the 3.1 ID request: start byte, 0x44, a
                                                    // two-byte length of 7 counting from index 4 through
                                                    // the CRC, and then a CRC16 over the preceding
                                                    // bytes. 9 bytes plus 2 CRC bytes gives 11, which is
                                                    // 7 + 4.
                                                    tx2.AddRange(new byte[] { 0x02, 0x44, 0x00, 0x07, 0x10, 0x28, 0xFF, 0x01, 0x00 });
                                                    tx2.AddRange(Checksum.GetCRC16(tx2));

                                                    // Wrapped exactly as SendRequest wraps the ID
                                                    // request, so the echo and the answer come back
                                                    // framed the same way.
                                                    if (m_reqInfo.IsPCan)
                                                    {
                                                        byte[] bTmp = ProtocolCommands.getPCanCommand(m_reqInfo.PCanRemote, m_reqInfo.PCanRemote & 0xFFFF00FF, tx2.ToArray());
                                                        tx2.Clear();
                                                        tx2.AddRange(bTmp);
                                                    }
                                                    if (m_reqInfo.IsUdpTcp)
                                                    {
                                                        byte[] pcanTx = ProtocolCommands.getPCanCommand(m_reqInfo.PCanRemote, m_reqInfo.PCanRemote & 0xFFFF00FF, tx2.ToArray());
                                                        byte[] bTmp = Protocols.ProtocolCommands.getUdpCommand(m_reqInfo.RemoteIP, m_reqInfo.LocalIP, m_reqInfo.LocalPort.ToString(), m_reqInfo.RemotePort.ToString(), null/*IP_TCP*/, pcanTx);
                                                        tx2.Clear();
                                                        tx2.AddRange(bTmp);
                                                    }

                                                    // A stop requested while the frame was built skips
                                                    // the send. The port is then closed by the cancel
                                                    // branch or by the exit code after the loop.
                                                    if (m_dispose || !m_checking) continue;
                                                    //start over
                                                    totalData.Clear();
                                                    nbMaxFalseRead = 0;

                                                    // Written directly, not through SendRequest, so no
                                                    // extra buffer clear or 50 ms pause follows the
                                                    // write.
                                                    m_reqInfo.SerialPort.Write(tx2.ToArray(), 0, tx2.Count);
                                                    Tracer.WriteLine("CheckAnswerThread: GetHWInfo Sent");


                                                    #region read echo of GetHWInfo, in some cases the echo of the HWINFO Request is lost. Handle that here
                                                    if (m_reqInfo.IsPCan)
                                                    {
                                                        //Wait for Echo
                                                        DateTime lastRead = DateTime.Now;
                                                        // The HWInfo echo uses the same 400 ms wait and
                                                        // byte-by-byte comparison as the request echo.
                                                        while (m_reqInfo.SerialPort.BytesToRead < tx2.Count && (DateTime.Now - lastRead).TotalMilliseconds < 400)
                                                        {
                                                            ThreadFunctions.Sleep(10);
                                                        }
                                                        bool echoIdenfied = false;
                                                        if (m_reqInfo.SerialPort.BytesToRead >= tx2.Count)
                                                        {
                                                            int nbOfBytesTmp = m_reqInfo.SerialPort.Read(tmpData, 0, tx2.Count);
                                                            echoIdenfied = (nbOfBytesTmp == tx2.Count);
                                                            if (echoIdenfied)
                                                            {
                                                                for (int i = 0; i < nbOfBytesTmp; i++)
                                                                {
                                                                    if (tmpData[i] != tx2[i])
                                                                    {
                                                                        echoIdenfied = false;
                                                                        break;
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        // Without an echo the run still succeeds and reports
                                                        // only the reader ID, because the identification has
                                                        // already passed.
                                                        if (!echoIdenfied)
                                                        {
                                                            //NO ECHO
                                                            Tracer.WriteLine("CheckAnswerThread: No echo (of HW Info) received after 400ms (or wrong bytes received) -> Send Result ReaderID Only");


                                                            if (StatusChanged != null) StatusChanged(new StatusEventArgs(CheckStatus.COMPLETED, "Reader Found"));
                                                            if (ResultChanged != null) ResultChanged(ri);
                                                            m_checking = false;
                                                            // These are the same finishing steps as the normal
                                                            // success path below: the port is closed, the
                                                            // request released and resend set.
                                                            m_reqInfo.SerialPort.Close();
                                                            m_reqInfo = null;
                                                            resend = true;
                                                            Tracer.WriteLine("CheckAnswerThread: Procedure completed");
                                                            continue;
                                                        }
                                                    }
                                                    #endregion



                                                    //second read until recieved 21 bytes (GetHWInfo Answer)
                                                    ThreadFunctions.Sleep(50);
                                                    // Waits in 50 ms steps for the 21-byte answer.
                                                    // nbMaxFalseRead, reset above, caps this at 20
                                                    // polls: 20 × 50 ms is about 1 s after the first 50
                                                    // ms pause.
                                                    while (m_reqInfo.SerialPort.BytesToRead < 21)
                                                    {
                                                        ThreadFunctions.Sleep(50);
                                                        nbMaxFalseRead++;
                                                        if (nbMaxFalseRead > 19 || m_dispose || !m_checking) break;
                                                    }
                                                    if (m_dispose || !m_checking) continue;

                                                    // Reads whatever is pending even if fewer than 21
                                                    // bytes arrived. With more than 256 bytes pending,
                                                    // nothing is read and the result goes out without
                                                    // hardware info.
                                                    if (tmpData.Length >= m_reqInfo.SerialPort.BytesToRead)
                                                    {
                                                        readBytes = m_reqInfo.SerialPort.Read(tmpData, 0, m_reqInfo.SerialPort.BytesToRead);
                                                        if (readBytes > 0)
                                                        {
                                                            Tracer.WriteLine("CheckAnswerThread: Bytes read:" + readBytes);
                                                            readCycle = 0;
                                                            // totalData was cleared before the write, so this
                                                            // copies exactly readBytes bytes from tmpData.
                                                            while (totalData.Count < readBytes)
                                                            {
                                                                totalData.Add(tmpData[readCycle]);
                                                                readCycle++;
                                                            }
                                                            // Parsed on its own, because totalData now holds
                                                            // only bytes read after the GetHWInfo write.
                                                            readerTubeID = CheckAnswer(totalData.ToArray(), m_reqInfo.IsPCan, m_reqInfo.IsUdpTcp);
                                                            if (readerTubeID != null)
                                                            {
                                                                Tracer.WriteLine("CheckAnswerThread: GetHWInfo Answer OK");
                                                                // Only a parsed answer updates the result. A failed
                                                                // parse still reports the ID-only result below.
                                                                ri.SetGetHWInfo(readerTubeID, (m_reqInfo.Protocol == ProtocolCheck.AUTO));
                                                            }
                                                        }
                                                    }
                                                }
                                                // A run stopped by Cancel or Dispose at this point
                                                // raises no result. Its port is closed by the cancel
                                                // branch or by the exit code after the loop.
                                                if (m_dispose || !m_checking) continue;

                                                //Send result:
                                                if (StatusChanged != null) StatusChanged(new StatusEventArgs(CheckStatus.COMPLETED, "Reader Found"));
                                                if (ResultChanged != null) ResultChanged(ri);
                                                // Handlers run before the port is closed and
                                                // m_reqInfo is released. resend is set so the next
                                                // StartChecking begins with a request.
                                                m_checking = false;
                                                m_reqInfo.SerialPort.Close();
                                                m_reqInfo = null;
                                                resend = true;
                                                Tracer.WriteLine("CheckAnswerThread: Procedure completed");
                                                continue;
                                            }
                                            // A read that did not complete a frame counts like an
                                            // empty poll toward the resend limit.
                                            nbMaxFalseRead++;
                                        }
                                    }

                                }
                                else
                                {
                                    // Each empty poll sleeps 100 ms here and another 100 ms below.
                                    // So about 2.2 s of silence, 11 polls, triggers a resend.
                                    if (StatusChanged != null) StatusChanged(new StatusEventArgs(CheckStatus.RUNNING, "Reading from port..."));
                                    ThreadFunctions.Sleep(100);
                                    nbMaxFalseRead++;
                                    Tracer.WriteLine("CheckAnswerThread: No bytes to read -> Wait");
                                }

                                // The counter is reset only in the send block, so it stays above
                                // 10 until the resend on the next pass resets it.
                                if (nbMaxFalseRead > 10)
                                {
                                    //Resend Request
                                    if (StatusChanged != null) StatusChanged(new StatusEventArgs(CheckStatus.NO_ANSWER, "Sending request again!"));
                                    Tracer.WriteLine("CheckAnswerThread: No answer received after " + nbMaxFalseRead + " times without bytes to read -> Resend Request");
                                    resend = true;
                                }

                                // Every pass with an open port ends with this 100 ms pause,
                                // whatever happened above.
                                ThreadFunctions.Sleep(100);
                            }
                            else
                            {
                                // A closed port keeps the run active and is polled every 300 ms,
                                // and nothing in the loop reopens it.
                                ThreadFunctions.Sleep(300);
                            }
                        }
                        else
                        {
                            // Without a port the run stays active and is checked again every 500
                            // ms.
                            ThreadFunctions.Sleep(500);
                        }
                    }
                    else
                    {
                        // A pending cancel is dropped here once the run has stopped, so it does
                        // not cancel a run started after this point.
                        if (m_cancelChecking)
                        {
                            m_cancelChecking = false;
                        }
                        ThreadFunctions.Sleep(500);
                    }
                }//while thread
            }
            catch (Exception ex)
            {
                // The catch is outside the while, so any exception ends the loop for the lifetime
                // of this object, and FAILED is reported once.
                Tracer.WriteLine("CheckAnswerThread: EXCEPTION");
                Tracer.WriteLine("CheckAnswerThread: " + ex.ToString());
                Tracer.WriteLine("CheckAnswerThread: " + ex.StackTrace);
                if (StatusChanged != null) StatusChanged(new StatusEventArgs(CheckStatus.FAILED, "Check Stopped unexpectedly"));
            }

            try
            {
                // Runs on every exit, normal or after an exception, and closes the port of a run
                // still in progress. Completed runs have already closed theirs and set m_reqInfo
                // to null.
                if (m_reqInfo != null)
                {
                    if (m_reqInfo.SerialPort != null)
                    {
                        if (m_reqInfo.SerialPort.IsOpen)
                            m_reqInfo.SerialPort.Close();
                    }
                }
            }
            catch
            {
                Tracer.WriteLine("CheckAnswerThread: Could not close port");
            }
        }

        /// <summary>
        /// Drains the port by reading everything pending into a discarded array. Read errors are
        /// ignored, and bytes arriving afterwards are kept.
        /// </summary>
        private void ClearInBuffer()
        {
            if (m_reqInfo == null) return;
            if (m_reqInfo.SerialPort == null) return;
            //Clear buffer
            if (m_reqInfo.SerialPort.BytesToRead > 0)
            {
                try
                {
                    byte[] data = new byte[m_reqInfo.SerialPort.BytesToRead];
                    m_reqInfo.SerialPort.Read(data, 0, data.Length);
                }
                catch { }
            }
        }

        /// <summary>
        /// Builds the identification request for one protocol, wraps it for PCan or UDP when asked,
        /// and writes it. It returns the bytes actually written, which the PCan echo check compares
        /// against.
        /// </summary>
        private byte[] SendRequest(int _protocol, bool _isBt, bool _isPCan, bool _isUdp)
        {
            if (m_reqInfo == null) return null;
            if (m_reqInfo.SerialPort == null) return null;
            // Clearing again right before the write keeps stale bytes from being taken for the
            // answer.
            ClearInBuffer();
            List<byte> data = new List<byte>();

            switch (_protocol)
            {
                case ProtocolCheck.PROTOCOL_2_1:
                    data.AddRange(new byte[] { 0x01, 0x99, 0x00 });
                    // 2.1 uses a one-byte MOD256 checksum, and with Bluetooth a 0x22 byte follows
                    // the frame.
                    data.AddRange(Checksum.GetMOD256(data));
                    if (_isBt) data.Add(0x22);
                    break;
                case ProtocolCheck.PROTOCOL_2_2:
                    data.AddRange(new byte[] { 0x01, 0xF6, 0x00 });
                    // 2.2 appends the CRC16 bytes, followed by 0x33 with Bluetooth.
                    data.AddRange(Checksum.GetCRC16(data));
                    if (_isBt) data.Add(0x33);
                    break;
                case ProtocolCheck.PROTOCOL_2_3:
                    // 2.3 is sent as a fixed byte sequence, with no checksum computed here and no
                    // BT trailer.
                    data.AddRange(new byte[] { 0x80, 0x01, 0x00, 0x00, 0x00, 0x00, 0x53, 0x58, 0x00, 0x12, 0x00, 0x00, 0x00, 0x08, 0x00, 0x01, 0x00, 0x9E });
                    break;
                case ProtocolCheck.PROTOCOL_2_4:
                    data.AddRange(new byte[] { 0x04, 0x0A, 0x02 });
                    byte[] crc = Checksum.GetCRC16(data);
                    // 2.4 appends the CRC16 in reversed byte order compared with the other CRC16
                    // protocols.
                    Array.Reverse(crc);
                    data.AddRange(crc);
                    break;
                case ProtocolCheck.PROTOCOL_3_1:
                // Any unlisted protocol value falls through to the 3.1 request: 0x02 0x44, a
                // length of 6 counting from index 4 through the CRC, and then the CRC16.
                default:
                    data.AddRange(new byte[] { 0x02, 0x44, 0x00, 0x06, 0x10, 0x10, 0xFF, 0x01 });
                    data.AddRange(Checksum.GetCRC16(data));
                    break;
            }
            if (_isPCan)
            {
                byte[] bTmp = ProtocolCommands.getPCanCommand(m_reqInfo.PCanRemote, m_reqInfo.PCanRemote & 0xFFFF00FF, data.ToArray());
                data.Clear();
                data.AddRange(bTmp);
            }
            // UDP first wraps the frame as a PCan command and then inside a UDP command, so the
            // PCan addressing travels within the network data.
            if (_isUdp)
            {
                byte[] pcanTx = ProtocolCommands.getPCanCommand(m_reqInfo.PCanRemote, m_reqInfo.PCanRemote & 0xFFFF00FF, data.ToArray());
                byte[] bTmp = Protocols.ProtocolCommands.getUdpCommand(m_reqInfo.RemoteIP, m_reqInfo.LocalIP, m_reqInfo.LocalPort.ToString(), m_reqInfo.RemotePort.ToString(), null/*IP_TCP*/, pcanTx);
                data.Clear();
                data.AddRange(bTmp);
            }
            m_reqInfo.SerialPort.Write(data.ToArray(), 0, data.Count);
            // Pauses 50 ms after writing before control returns to the read loop.
            ThreadFunctions.Sleep(50);
            return data.ToArray();
        }

        /// <summary>
        /// Returns the first valid frame found in the buffer, or null. PCan and UDP data go to
        /// their own parsers. Otherwise the buffer is scanned from the front: each start byte
        /// selects a framing, and a byte that begins no valid frame is dropped before the scan
        /// moves on by one.
        /// </summary>
        private byte[] CheckAnswer(byte[] _data, bool _isPCan, bool _isUdp)
        {
            try
            {
                // Works on a copy, so dropping bytes during the scan leaves the caller's
                // accumulated data intact for the next attempt.
                List<byte> data = new List<byte>();
                data.AddRange(_data);
                if (_isPCan)
                {
                    // Both PCanRemote and its value with bits 8 to 15 cleared are passed, the same
                    // pair used when wrapping requests.
                    return Protocols.ProtocolCheckPCan.GetAnswer(_data, true, false, m_reqInfo.PCanRemote & 0xFFFF00FF, m_reqInfo.PCanRemote);
                }
                if (_isUdp)
                {
                    return Protocols.ProtocolCheckUdp.GetAnswer(_data, true, false, m_reqInfo.LocalIP, m_reqInfo.LocalPort, m_reqInfo.RemoteIP, m_reqInfo.RemotePort, m_reqInfo.PCanRemote & 0xFFFF00FF, m_reqInfo.PCanRemote);
                }
                List<byte> tmpFrame = new List<byte>();
                while (data.Count > 0)
                {
                    tmpFrame.Clear();
                    switch (data[0])
                    {
                        case 0x02://Prot 3.0/3.1
                            // Too few bytes for a 3.x header, so the scan stops with null and the
                            // caller retries once more bytes have arrived.
                            if (data.Count < 5)
                            {
                                data.Clear();
                                break;
                            }
                            if (data[1] == 0x44)
                            {
                                // The length is big-endian in bytes 2 and 3 and counts from index
                                // 4 to the end, so the whole frame is length + 4. For example, 02
                                // 44 00 06 gives a 10-byte frame.
                                int tmpLen = data[2] * 256 + data[3];
                                if (tmpLen + 4 <= data.Count)
                                {
                                    tmpFrame.AddRange(data.GetRange(0, tmpLen + 4).ToArray());
                                    // With no separate CRC, CheckCRC requires the CRC16 over the
                                    // whole frame, its own CRC included, to come out as zero.
                                    if (CheckCRC(ProtocolCheck.PROTOCOL_3_1,  tmpFrame.ToArray(), null))
                                    {
                                        return tmpFrame.ToArray();
                                    }
                                }
                            }
                            // No valid frame starts here, so the start byte is dropped and the
                            // scan continues, which also covers a 0x02 inside unrelated bytes.
                            data.RemoveAt(0);
                            break;
                        case 0x01://Prot 2.1/2.2
                            if (data.Count < 3)
                            {
                                data.Clear();
                                break;
                            }
                            // For 2.x answers byte 1 must be 0x00 and byte 2 is the payload
                            // length. With length 4, the 9-byte 2.2 form (3 + 4 + 2 CRC) is tried
                            // before the 8-byte 2.1 form.
                            if (data[1] == 0x00)
                            {
                                if (data[2] + 5 <= data.Count)
                                {
                                    tmpFrame.AddRange(data.GetRange(0, data[2] + 5).ToArray());
                                    if (CheckCRC(ProtocolCheck.PROTOCOL_2_2, tmpFrame.ToArray(), null))
                                    {
                                        return tmpFrame.ToArray();
                                    }
                                }
                                // 2.1 frame: one checksum byte, so data[2] + 4.
                                if (data[2] + 4 <= data.Count)
                                {
                                    tmpFrame.Clear();
                                    tmpFrame.AddRange(data.GetRange(0, data[2] + 4).ToArray());
                                    // The last byte is the MOD256 checksum of everything before
                                    // it.
                                    if (CheckCRC(ProtocolCheck.PROTOCOL_2_1, tmpFrame.GetRange(0, tmpFrame.Count - 1).ToArray(), tmpFrame.GetRange(tmpFrame.Count - 1, 1).ToArray()))
                                    {
                                        return tmpFrame.ToArray();
                                    }
                                }
                            }
                            data.RemoveAt(0);
                            break;
                        case 0x22://Prot 2.1 with BT
                            if (data.Count < 4)
                            {
                                data.Clear();
                                break;
                            }
                            // Bluetooth 2.1 answer: a 0x22 prefix, then 01 00 and a length byte at
                            // index 3, for length + 5 bytes in all. The checksum covers index 1
                            // through the byte before the last.
                            if (data[1] == 0x01 && data[2] == 0x00 && data[3] + 4 + 1 <= data.Count)
                            {
                                tmpFrame.AddRange(data.GetRange(0, data[3] + 5).ToArray());
                                if (CheckCRC(ProtocolCheck.PROTOCOL_2_1, tmpFrame.GetRange(1, tmpFrame.Count - 2).ToArray(), tmpFrame.GetRange(tmpFrame.Count - 1, 1).ToArray()))
                                {
                                    return tmpFrame.ToArray();
                                }
                            }
                            data.RemoveAt(0);
                            break;
                        case 0x33://Prot 2.2 with BT
                            if (data.Count < 4)
                            {
                                data.Clear();
                                break;
                            }
                            // Bluetooth 2.2 answer: a 0x33 prefix, then 01 00 and a length at
                            // index 3, for length + 6 bytes. The CRC16 over index 1 to count - 3
                            // must match the last two bytes. For example, length 2 gives 8 bytes:
                            // 33 01 00 02, two payload bytes and two CRC bytes.
                            if (data[1] == 0x01 && data[2] == 0x00 && data[3] + 5 + 1 <= data.Count)
                            {
                                tmpFrame.AddRange(data.GetRange(0, data[3] + 6).ToArray());
                                if (CheckCRC(ProtocolCheck.PROTOCOL_2_2, tmpFrame.GetRange(1, tmpFrame.Count - 3).ToArray(), tmpFrame.GetRange(tmpFrame.Count - 2, 2).ToArray()))
                                {
                                    return tmpFrame.ToArray();
                                }
                            }
                            data.RemoveAt(0);
                            break;
                        default:
                            if (data.Count < 2)
                            {
                                data.Clear();
                                break;
                            }
                            // Any other start byte is tried as an HF_1 frame. Byte 0 is the count
                            // of following bytes and byte 1 must be 0x0A, so the frame is byte 0 +
                            // 1 long and its last two bytes are the CRC16.
                            if (data[1] == 0x0A && (data[0] + 1 <= data.Count))
                            {
                                tmpFrame.AddRange(data.GetRange(0, data[0] + 1).ToArray());
                                if (CheckCRC(ProtocolCheck.PROTOCOL_HF_1, tmpFrame.GetRange(0, tmpFrame.Count - 2).ToArray(), tmpFrame.GetRange(tmpFrame.Count - 2, 2).ToArray()))
                                {
                                    return tmpFrame.ToArray();
                                }
                            }
                            // A 00 01 pair at the scan position returns the whole original buffer,
                            // including any bytes skipped before it, with no checksum check.
                            if (data[0] == 0x00 && data[1] == 0x01)
                            {
                                return _data;
                            }
                            data.RemoveAt(0);
                            break;
                    }
                }
            }
            catch { }
            // Reached when the scan empties the copy or any step throws. Exceptions are swallowed
            // and reported as no answer.
            return null;
        }

        /// <summary>
        /// Check CRC
        /// </summary>
        /// <param name="_prot">selected protocol</param>
        /// <param name="_data">given _data</param>
        /// <param name="_crc">CRC array</param>
        /// <returns>true if ok, false on no ok</returns>
        private bool CheckCRC(int _prot, byte[] _data, byte[] _crc)
        {
            // For 2.1, _crc must hold at least one byte, and only res[0] of the MOD256 result is
            // compared.
            byte[] res;
            switch (_prot)
            {
                case ProtocolCheck.PROTOCOL_2_1:
                    res = Checksum.GetMOD256(_data);
                    if (res[0] != _crc[0]) return false;
                    break;
                case ProtocolCheck.PROTOCOL_2_2:
                case ProtocolCheck.PROTOCOL_3_1:
                    res = Checksum.GetCRC16(_data);
                    if (_crc != null)
                    {
                        if (res[0] != _crc[0]) return false;
                        if (res[1] != _crc[1]) return false;
                    }
                    else
                    {
                        // A null _crc means the checksum is inside _data, so the CRC16 over data
                        // plus checksum must come out as two zero bytes.
                        if (res[0] != 0) return false;
                        if (res[1] != 0) return false;
                    }
                    break;
                case ProtocolCheck.PROTOCOL_HF_1:
                    res = Checksum.GetCRC16(_data);
                    // HF_1 stores the CRC with its bytes swapped relative to GetCRC16's output. A
                    // null _crc is rejected here instead of being checked by residue.
                    if (_crc != null)
                    {
                        //LowByte First
                        if (res[0] != _crc[1]) return false;
                        if (res[1] != _crc[0]) return false;
                        break;
                    }
                    return false;
                default:
                    // Any protocol without a case here fails the check.
                    return false;
            }
            return true;
        }
    }
}
