/*
 * Drives one reader detection run over a serial, PCan, UDP or TCP connection. A StartChecking*
 * call fills a fresh RequestInfo, picks or builds the port object, and hands it to an open worker.
 * When that worker reports success, the opened port is stored in the request and passed to the
 * ThreadCheck loop created in the constructor; otherwise FAILED is reported. Status and result
 * events from the loop are re-raised to subscribers, and NO_ANSWER statuses are counted along the
 * way. Cancel and Dispose stop the workers, and Dispose also closes and drops the port object.
 */
using System.Linq;
using caltatra.UwpDevTools.Communication.ReaderCheck.Parameters;
using caltatra.UwpDevTools.Communication.SerialPort;
using caltatra.UwpDevTools.Communication.Protocols;
using Windows.Storage.Pickers;
using Windows.Storage;
using Windows.Networking;
using System.Net;

namespace caltatra.UwpDevTools.Communication.ReaderCheck
{
    public class ReaderChecker
    {

        /// <summary>
        /// Counts NO_ANSWER statuses since the last start, and StartChecking sets it back to 0.
        /// Statuses this class raises itself pass through the same handler, but only NO_ANSWER
        /// increments it.
        /// </summary>
        public int NoAnswerCounter = 0;

        public delegate void ResultChangedEventHandler(ResultInfo _result);
        public event ResultChangedEventHandler ResultChanged;

        public delegate void StatusEventHandler(StatusEventArgs _status);
        public event StatusEventHandler StatusChanged;

        //we're accessing it from within _checkThread
        private volatile BaseSerialPort m_serialPort;
        //we're accessing it from within _checkThread
        private RequestInfo m_reqInfo;

        /// <summary>
        /// Created once in the constructor and reused for every run. Its loop task is already
        /// running and stays idle until StartChecking hands it a request.
        /// </summary>
        private ThreadCheck m_checkThread;
        /// <summary>
        /// Replaced on each start. It is null before the first start and again after Cancel.
        /// </summary>
        private ThreadOpenPort m_openThread;


        public ReaderChecker()
        {
            m_checkThread = new ThreadCheck();
            m_checkThread.StatusChanged += new ThreadCheck.StatusEventHandler(m_checkThread_StatusChanged);
            m_checkThread.ResultChanged += new ThreadCheck.ResultChangedEventHandler(m_checkThread_ResultChanged);
        }

        private void m_checkThread_ResultChanged(ResultInfo _result)
        {
            //Redirect event
            if (ResultChanged != null) ResultChanged(_result);
        }

        /// <summary>
        /// Also called directly by the open-completion handler, so the RUNNING and FAILED messages
        /// from port opening reach subscribers through the same path.
        /// </summary>
        private void m_checkThread_StatusChanged(StatusEventArgs _status)
        {
            if(_status.Status == CheckStatus.NO_ANSWER)
            {
                NoAnswerCounter++;
            }

            //Redirect event
            if (StatusChanged != null) StatusChanged(_status);
        }

        /// <summary>
        /// Stops both workers; the check worker closes its own port when its loop ends, and is
        /// waited for before the port is reset here.
        /// </summary>
        public void Dispose()
        {
            if (m_checkThread != null) m_checkThread.Dispose();
            if (m_openThread != null) m_openThread.Dispose();
            // ResetSerialPort closes m_serialPort only if it is still open, then drops the
            // reference, so the next start builds a new port object.
            ResetSerialPort();
        }

        public void Cancel()
        {
            // Only raises the worker's cancel flag. The loop closes the port and stops on its next
            // pass, so the port may still be open when Cancel returns.
            if (m_checkThread != null) m_checkThread.Cancel();

            // The open worker is discarded, and the next start builds a new one.
            if (m_openThread != null) m_openThread.Dispose();
            m_openThread = null;
        }

        private void ResetSerialPort()
        {
            if (m_serialPort != null)
            {
                if (m_serialPort.IsOpen) m_serialPort.Close();
                m_serialPort = null;
            }
        }

        /// <summary>
        /// Decides whether the current port object can be reused, and only an existing
        /// UwpSerialPort with the same name qualifies. "UDP" and "TCP" always return false, so each
        /// network start builds a new port object. The local port and endpoint arguments are not
        /// examined.
        /// </summary>
        private bool SerialPortInstanceOK(string _portName, int _localPort, System.Net.IPEndPoint _remoteEndPoint)
        {
            if (m_serialPort == null) return false;
            switch (_portName)
            {
                case "UDP":
                    return false;
                case "TCP":
                    return false;
                default:
                    if (m_serialPort is UwpSerialPort && m_serialPort.PortName == _portName)
                        return true;
                    break;
            }
            return false;
        }

        private void InitializeSER(string _portName)
        {
            if (!SerialPortInstanceOK(_portName, -1, null))
            {
                ResetSerialPort();
                m_serialPort = new UwpSerialPort();
                m_serialPort.PortName = _portName;
            }
        }
        private void InitializeUDP(int _localPort, System.Net.IPEndPoint _remoteEndPoint)
        {
            if (!SerialPortInstanceOK("UDP", _localPort, _remoteEndPoint))
            {
                ResetSerialPort();
                m_serialPort = new UDPSerialPort(_localPort, _remoteEndPoint);
            }
        }
        private void InitializeTCP(System.Net.IPEndPoint _remoteEndPoint)
        {
            if (!SerialPortInstanceOK("TCP", -1, _remoteEndPoint))
            {
                ResetSerialPort();
                m_serialPort = new TCPSerialPort(_remoteEndPoint);
            }
        }


        /// <summary>
        /// Each StartChecking* call replaces m_reqInfo with a fresh RequestInfo before choosing the
        /// port, so no settings from an earlier run carry over.
        /// </summary>
        public bool StartCheckingSER(int _protocol, short _frequency, string _portName, bool _isBT)
        {
            m_reqInfo = new RequestInfo();
            m_reqInfo.Protocol = _protocol;
            m_reqInfo.Frequency = _frequency;
            m_reqInfo.IsBT = _isBT;
            m_reqInfo.IsPCan = false;
            m_reqInfo.IsUdpTcp = false;
            InitializeSER(_portName);
            return StartChecking();
        }

        public bool StartCheckingPCan(int _protocol, short _frequency, string _portName, uint _remotePCan)
        {
            m_reqInfo = new RequestInfo();
            m_reqInfo.Protocol = _protocol;
            m_reqInfo.Frequency = _frequency;
            m_reqInfo.IsBT = false;
            m_reqInfo.IsPCan = true;
            m_reqInfo.IsUdpTcp = false;
            m_reqInfo.PCanRemote = _remotePCan;
            // With a null name, the existing m_serialPort is kept as it is and passed to the open
            // worker.
            if (_portName != null)
                InitializeSER(_portName);
            return StartChecking();
        }

        public bool StartCheckingUDP(int _protocol, short _frequency, int _localPort, System.Net.IPEndPoint _remoteEndPoint, uint _remotePCan)
        {
            m_reqInfo = new RequestInfo();
            m_reqInfo.Protocol = _protocol;
            m_reqInfo.Frequency = _frequency;
            // UDP and TCP runs set IsBT to true. SendRequest then appends the BT trailer byte for
            // protocols 2.1 and 2.2.
            m_reqInfo.IsBT = true;
            m_reqInfo.IsPCan = false;
            m_reqInfo.PCanRemote = _remotePCan;
            m_reqInfo.IsUdpTcp = true;
            // Addresses are kept as strings because the check loop passes them that way to the UDP
            // wrapping and parsing helpers.
            m_reqInfo.LocalIP = IPTools.GetLocalAddress().ToString();
            m_reqInfo.LocalPort = _localPort;
            m_reqInfo.RemoteIP = _remoteEndPoint.Address.ToString();
            m_reqInfo.RemotePort = _remoteEndPoint.Port;
            InitializeUDP(_localPort, _remoteEndPoint);
            return StartChecking();
        }

        public bool StartCheckingTCP(int _protocol, short _frequency, System.Net.IPEndPoint _remoteEndPoint, uint _remotePCan)
        {
            m_reqInfo = new RequestInfo();
            m_reqInfo.Protocol = _protocol;
            m_reqInfo.Frequency = _frequency;
            m_reqInfo.IsBT = true;
            m_reqInfo.IsPCan = false;
            m_reqInfo.PCanRemote = _remotePCan;
            m_reqInfo.IsUdpTcp = true;
            m_reqInfo.LocalIP = IPTools.GetLocalAddress().ToString();
            m_reqInfo.RemoteIP = _remoteEndPoint.Address.ToString();
            m_reqInfo.RemotePort = _remoteEndPoint.Port;
            InitializeTCP(_remoteEndPoint);
            return StartChecking();
        }


        /// <summary>
        /// Opening runs on a separate worker, and the return value is what StartOpenPortThread
        /// reports. The outcome of the open arrives later through OpenPortCompleted.
        /// </summary>
        private bool StartChecking()
        {
            NoAnswerCounter = 0;
            if (m_reqInfo != null)
            {
                // Any previous open worker is disposed before its replacement is created and
                // subscribed.
                if (m_openThread != null) m_openThread.Dispose();
                m_openThread = new ThreadOpenPort();
                m_openThread.OpenPortCompleted += new ThreadOpenPort.OpenPortCompletedEventHandler(m_openThread_OpenPortCompleted);
                return m_openThread.StartOpenPortThread(m_reqInfo.Protocol, m_serialPort);
            }
            return false;
        }

        private void m_openThread_OpenPortCompleted(bool _result, BaseSerialPort _serPort)
        {
            if (_result)
            {
                //Port opened, begin sending requests
                if (m_reqInfo != null)
                {
                    // The check loop uses this port object, the one the open worker reports, not
                    // m_serialPort.
                    m_reqInfo.SerialPort = _serPort;
                    m_checkThread_StatusChanged(new StatusEventArgs(CheckStatus.RUNNING, "Port opened"));
                    // From here the background loop owns the port and closes it when a reader is
                    // found, on cancel, or when the loop exits.
                    m_checkThread.StartChecking(m_reqInfo);
                }
                else
                {
                    return;
                }

            }
            else
            {
                m_checkThread_StatusChanged(new StatusEventArgs(CheckStatus.FAILED, "Could not open port!"));
            }
        }

    }
}
