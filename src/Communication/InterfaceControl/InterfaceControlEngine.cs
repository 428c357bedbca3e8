using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using caltatra.UwpDevTools.Communication.InterfaceControl.CommandInfo;
using caltatra.UwpDevTools.Communication.Protocols;
using caltatra.UwpDevTools.Communication.SerialPort;

namespace caltatra.UwpDevTools.Communication.InterfaceControl
{
    /// <summary>
    /// Sends commands to a reader and raises their results: one long-running thread works through the command list,
    /// and SendAndReceive sends a single command in step with it.
    /// </summary>
    public class InterfaceControl
    {
        /// <summary>
        /// Result when nothing answered within the command's wait.
        /// </summary>
        public const int RESULT_NO_ANSWER = 63;
        /// <summary>
        /// Result when bytes came that make no valid answer frame.
        /// </summary>
        public const int RESULT_INVALID_ANSWER = 96;
        /// <summary>
        /// Result when the command could not be sent.
        /// </summary>
        public const int RESULT_NOT_SENT = 254;
        /// <summary>
        /// A list is stopped after this many errors of one command in a row (when its ErrorHandling asks so).
        /// </summary>
        private const int MAX_REPEATED_ERRORS = 10;

        public delegate void CommandResultChangedEventHandler(object sender, CommandResultEventArgs e);
        public event CommandResultChangedEventHandler CommandResultChanged;

        private readonly PortControl m_Port;
        /// <summary>
        /// One command on the link at a time: the thread's and SendAndReceive's.
        /// </summary>
        private readonly object m_LinkLock = new object();
        private readonly object m_ListLock = new object();
        private List<Command> m_Commands = new List<Command>();
        private int m_CommandPointer;
        private int m_ListVersion;
        private int m_RepeatedErrors;
        private bool m_PointerMoved;
        private volatile bool m_Dispose;
        private Task m_Thread;
        private bool m_SkipSeqCheck;
        private bool m_CrcNotPresent;

        public InterfaceControl(ReaderConnectionSettings _connectionSettings, bool _isHostV2)
        {
            ConnectionSettings = _connectionSettings;
            m_Port = new PortControl(_connectionSettings, _isHostV2);
        }

        public ReaderConnectionSettings ConnectionSettings { get; }

        public bool OpenPort()
        {
            return m_Port.OpenPort();
        }

        /// <summary>
        /// Starts the thread that works through the command list; answers are checked with these two modes of the
        /// ProtocolCheck GetAnswer methods.
        /// </summary>
        /// <param name="_skipSeqCheck">true: an answer need not carry the sequence number last sent</param>
        /// <param name="_crcNotPresent">true: answers carry no CRC</param>
        public void StartCommunicationThread(bool _skipSeqCheck, bool _crcNotPresent)
        {
            m_SkipSeqCheck = _skipSeqCheck;
            m_CrcNotPresent = _crcNotPresent;
            if (m_Thread == null)
            {
                m_Thread = Task.Factory.StartNew(Thread_Communicate, TaskCreationOptions.LongRunning);
            }
        }

        /// <summary>
        /// Replaces the command list; the thread goes on with its first command.
        /// </summary>
        public void StartSendingCommands(List<Command> _commands)
        {
            lock (m_ListLock)
            {
                m_Commands = _commands;
                m_CommandPointer = 0;
                m_RepeatedErrors = 0;
                m_ListVersion++;
            }
        }

        /// <summary>
        /// Moves the command pointer by _offset commands.
        /// </summary>
        public void SetModifyCommandPointer(int _offset)
        {
            lock (m_ListLock)
            {
                m_CommandPointer += _offset;
                m_RepeatedErrors = 0;
                m_PointerMoved = true;
            }
        }

        /// <summary>
        /// A v4 command framed for the reader's link: in a PCan frame for a PCan reader, also in a UDP record for a
        /// UDP or TCP reader.
        /// </summary>
        public byte[] getv4Command(byte _cmdGroup, byte[] _cmds, byte[] _params)
        {
            byte[] command = ProtocolCommands.getv4Command(_cmdGroup, _cmds, _params);
            if (IsUdpTcp)
            {
                return ProtocolCommands.getUdpCommand(ConnectionSettings.RemoteIpAddr, LocalIpAddr, ConnectionSettings.LocalPort.ToString(), ConnectionSettings.RemotePort.ToString(), null,
                    ProtocolCommands.getPCanCommand(ConnectionSettings.RemotePCanAddr, ConnectionSettings.LocalPCanAddr, command));
            }
            if (ConnectionSettings.IsPCanReader)
            {
                return ProtocolCommands.getPCanCommand(ConnectionSettings.RemotePCanAddr, ConnectionSettings.LocalPCanAddr, command);
            }
            return command;
        }

        /// <summary>
        /// Sends one command to _remotePCanAddr outside the list, between two commands of the thread.
        /// </summary>
        public CommandResultEventArgs SendAndReceive(Command _command, uint _remotePCanAddr)
        {
            lock (m_LinkLock)
            {
                return Execute(_command, -1, _remotePCanAddr);
            }
        }

        public void Dispose()
        {
            m_Dispose = true;
            lock (m_LinkLock)
            {
                m_Port.ClosePort();
            }
        }

        private bool IsUdpTcp
        {
            get { return ConnectionSettings.IsUdpReader || ConnectionSettings.IsTcpReader; }
        }

        private string LocalIpAddr
        {
            get { return IPTools.GetLocalAddress()?.ToString(); }
        }

        private void Thread_Communicate()
        {
            while (!m_Dispose)
            {
                Command command;
                int index, version;
                lock (m_ListLock)
                {
                    command = (m_CommandPointer >= 0 && m_CommandPointer < m_Commands.Count) ? m_Commands[m_CommandPointer] : null;
                    index = m_CommandPointer;
                    version = m_ListVersion;
                }
                if (command == null)
                {
                    ThreadFunctions.Sleep(10);
                    continue;
                }

                if (command.Name == TypicalCommandNames.REPEAT_ALL)
                {
                    lock (m_ListLock)
                    {
                        if (version == m_ListVersion) m_CommandPointer = 0;
                    }
                    continue;
                }
                if (command.Name == TypicalCommandNames.DISPOSE)
                {
                    Dispose();
                    break;
                }

                CommandResultEventArgs result;
                lock (m_LinkLock)
                {
                    if (m_Dispose) break;
                    result = Execute(command, index, ConnectionSettings.RemotePCanAddr);
                }
                lock (m_ListLock)
                {
                    // the result of a list that was replaced meanwhile is not raised
                    if (version != m_ListVersion)
                        continue;
                    m_PointerMoved = false;
                }
                try
                {
                    CommandResultChanged?.Invoke(this, result);
                }
                catch { }

                lock (m_ListLock)
                {
                    // a list replaced or a pointer moved by the handler is not advanced here
                    if (version != m_ListVersion || m_PointerMoved)
                        continue;
                    ErrorHandling errorHandling = command.Error ?? new ErrorHandling();
                    bool success = result.Result == 0 && result.CompareOK;
                    m_RepeatedErrors = success ? 0 : m_RepeatedErrors + 1;
                    if ((success && errorHandling.NextOnSuccess) || (!success && errorHandling.NextOnFail))
                    {
                        m_CommandPointer++;
                        m_RepeatedErrors = 0;
                    }
                    else if (!success && errorHandling.CancelOnRepeatedErrors && m_RepeatedErrors >= MAX_REPEATED_ERRORS)
                    {
                        m_CommandPointer = m_Commands.Count;
                    }
                }
            }
        }

        /// <summary>
        /// Runs one command: a command without bytes waits and succeeds (WAIT, PORT OPEN, PORT CLOSE act on the
        /// port); one with bytes (or RECEIVE ONLY) is sent and its answer awaited.
        /// </summary>
        private CommandResultEventArgs Execute(Command _command, int _index, uint _remotePCanAddr)
        {
            var watch = Stopwatch.StartNew();
            if (_command.Bytes == null && _command.Name != TypicalCommandNames.RECEIVE_ONLY)
            {
                int result = 0;
                if (_command.Name == TypicalCommandNames.PORT_OPEN)
                    result = m_Port.OpenPort() ? 0 : RESULT_NOT_SENT;
                else if (_command.Name == TypicalCommandNames.PORT_CLOSE)
                    m_Port.ClosePort();
                Wait(_command.Wait is MinMaxWaitTime minMax ? minMax.MinValue : MaxWait(_command.Wait, 0));
                return new CommandResultEventArgs(_index, _command.Name, result, null, null, true, watch.Elapsed);
            }

            byte[] sent = null;
            if (_command.Bytes != null)
            {
                if (ConnectionSettings.IsPCanReader)
                    ProtocolCheckPCan.Update_SeqNum_PcanAddr(_command, _remotePCanAddr, ConnectionSettings.LocalPCanAddr);
                else if (IsUdpTcp)
                    ProtocolCheckUdp.Update_SeqNum_PcanAddr(_command, _remotePCanAddr, ConnectionSettings.LocalPCanAddr);
                else
                    ProtocolCheck.IncrementSeqNum(_command);
                sent = _command.Bytes.ToArray();
                m_Port.ClearBuffer();
                if (!m_Port.SendData(sent))
                    return new CommandResultEventArgs(_index, _command.Name, RESULT_NOT_SENT, null, null, false, watch.Elapsed);
            }

            int minWait = _command.Wait is MinMaxWaitTime min ? min.MinValue : 0;
            int maxWait = MaxWait(_command.Wait, (int)ConnectionSettings.DriverTimeOut);
            bool fixedWait = _command.Wait is FixedWaitTime;
            var received = new List<byte>();
            bool echoPending = sent != null && ConnectionSettings.IsPCanReader;
            byte[] answer = null;
            while (true)
            {
                byte[] bytes = m_Port.ReceiveData();
                if (bytes != null && m_Port.IsOpen)
                    received.AddRange(bytes);
                if (echoPending && received.Count >= sent.Length)
                {
                    // the CAN bridge sends each frame back first
                    if (UwpDevTools.Compare.ByteArrays(received.ToArray(), 0, sent, 0, sent.Length))
                        received.RemoveRange(0, sent.Length);
                    echoPending = false;
                }
                if (!echoPending && received.Count > 0)
                    answer = GetAnswer(received.ToArray(), _remotePCanAddr);
                long elapsed = watch.ElapsedMilliseconds;
                if (elapsed >= maxWait || (answer != null && !fixedWait && elapsed >= minWait) || m_Dispose)
                    break;
                ThreadFunctions.Sleep(5);
            }

            if (answer == null)
            {
                int result = received.Count == 0 || (echoPending && UwpDevTools.Compare.ByteArrays(received.ToArray(), 0, sent, 0, received.Count)) ? RESULT_NO_ANSWER : RESULT_INVALID_ANSWER;
                return new CommandResultEventArgs(_index, _command.Name, result, null, null, false, watch.Elapsed);
            }
            byte[] data = ProtocolCheck.GetDataInAnswer(answer, m_CrcNotPresent);
            return new CommandResultEventArgs(_index, _command.Name, ProtocolCheck.GetResultInAnswer(answer), data, answer, CompareOK(_command.Compare, data), watch.Elapsed);
        }

        /// <summary>
        /// The answer frame in the received bytes, checked as the reader's link frames it, or null.
        /// </summary>
        private byte[] GetAnswer(byte[] _received, uint _remotePCanAddr)
        {
            if (IsUdpTcp)
                return ProtocolCheckUdp.GetAnswer(_received, m_SkipSeqCheck, m_CrcNotPresent, LocalIpAddr, ConnectionSettings.LocalPort, ConnectionSettings.RemoteIpAddr, ConnectionSettings.RemotePort, ConnectionSettings.LocalPCanAddr, _remotePCanAddr);
            if (ConnectionSettings.IsPCanReader)
                return ProtocolCheckPCan.GetAnswer(_received, m_SkipSeqCheck, m_CrcNotPresent, ConnectionSettings.LocalPCanAddr, _remotePCanAddr);
            return ProtocolCheck.GetAnswer(_received, m_SkipSeqCheck, m_CrcNotPresent);
        }

        /// <summary>
        /// True without a compare; else the answer data from AnswerPointer on must start with ToCompare.
        /// </summary>
        private static bool CompareOK(CommandInfo.Compare _compare, byte[] _data)
        {
            if (_compare == null || _compare.ToCompare == null)
                return true;
            return UwpDevTools.Compare.ByteArrays(_data, _compare.AnswerPointer, _compare.ToCompare, 0, _compare.ToCompare.Length);
        }

        private static int MaxWait(BaseWait _wait, int _default)
        {
            switch (_wait)
            {
                case FixedWaitTime fixedWait: return fixedWait.Value;
                case MaxWaitTime maxWait: return maxWait.Value;
                case MinMaxWaitTime minMaxWait: return minMaxWait.MaxValue;
                default: return _default;
            }
        }

        private void Wait(int _milliseconds)
        {
            var watch = Stopwatch.StartNew();
            while (!m_Dispose && watch.ElapsedMilliseconds < _milliseconds)
                ThreadFunctions.Sleep(Math.Min(50, Math.Max(1, _milliseconds - (int)watch.ElapsedMilliseconds)));
        }
    }
}
