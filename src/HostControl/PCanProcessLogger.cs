/*
 * Sends PCAN process events out to as many as four loggers: a screen text box, a text file, UDP
 * and an XML file. The constructor creates only the sinks the settings enable and leaves the rest
 * null, so each method checks for null before use. LogSuccess turns an event's data into a screen
 * line and a UDP string and drives the logging LED. LogFail only switches that LED off. LogEvent
 * writes detect and scan banners. After Dispose, all three Log methods return at once.
 */
using System;
using caltatra.UwpDevTools.Communication.PCanBusControl;
using caltatra.UwpDevTools.HostControl.Settings;
using caltatra.UwpDevTools.HostControl.Visualization;
using caltatra.UwpDevTools.Logging;
using caltatra.UwpDevTools.DataStructures;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace caltatra.UwpDevTools.HostControl
{
    public class PCanProcessLogger
    {
        /// <summary>
        /// Each of these stays null when its sink is disabled in the settings.
        /// </summary>
        public WinFormsTextBoxLogger LogScreen;
        public TextFileLogger LogTextFile;
        public UdpLogger LogUdp;
        public XmlFileLogger LogXml;

        private PCanLoggingSettings m_LoggingSettings;
        /// <summary>
        /// It is volatile so that a Dispose on one thread is seen by Log calls running on other
        /// threads.
        /// </summary>
        private volatile Boolean m_disposed;

        public PCanProcessLogger(PCanLoggingSettings _logSettings)
        {
            m_LoggingSettings = _logSettings;

            if (_logSettings.LogScreenSettings.Enabled)
            {
                // The logger is built without a text box. SetScreenTextBox attaches one later and
                // prints the general information into it.
                LogScreen = new WinFormsTextBoxLogger(null, _logSettings.LogScreenSettings.Enabled, _logSettings.LogScreenSettings.LastLineTop, _logSettings.LogScreenSettings.MaxTextLength, null);
            }
            if (_logSettings.LogTextFileSettings.Enabled)
            {
                // Passing true makes each logger start logging at once, because only enabled
                // settings reach this point.
                LogTextFile = new TextFileLogger(_logSettings.LogTextFileSettings, true);
            }
            if (_logSettings.LogUdpSettings.Enabled)
            {
                LogUdp = new UdpLogger(_logSettings.LogUdpSettings, true);
            }
            if (_logSettings.LogXmlSettings.Enabled)
            {
                LogXml = new XmlFileLogger(_logSettings.LogXmlSettings, true);
            }
        }

        /// <summary>
        /// Disposes only the sinks that were created. The flag set afterwards turns every later Log
        /// call into a no-op.
        /// </summary>
        public void Dispose()
        {

            if (LogScreen != null) LogScreen.Dispose();
            if (LogTextFile != null) LogTextFile.Dispose();
            if (LogUdp != null) LogUdp.Dispose();
            if (LogXml != null) LogXml.Dispose();

            m_disposed = true;
        }

        /// <summary>
        /// The screen logger stores the information and prints it right away. The text-file and XML
        /// loggers only store it. UDP publishes it, tagged with the host address, and only when
        /// SystemInfoLogEnable is set.
        /// </summary>
        public void SetGeneralInformation(UInt32 _hostPCanAddr, GeneralProgramInformation _generalInfo)
        {
            if (LogScreen != null)
            {
                LogScreen.GeneralInfo = _generalInfo;
                LogScreen.AddGeneralInfo();
            }
            if (LogTextFile != null)
            {
                LogTextFile.GeneralInfo = _generalInfo;
            }
            if (LogXml != null)
            {
                LogXml.GeneralInfo = _generalInfo;
            }
            if (LogUdp != null && m_LoggingSettings.LogUdpSettings.SystemInfoLogEnable)
            {
                LogUdp.SetGeneralInfo(_hostPCanAddr, _generalInfo);
            }
        }

        /// <summary>
        /// Does nothing when screen logging is disabled. Otherwise it prints the general
        /// information again so it appears in the new box.
        /// </summary>
        public void SetScreenTextBox(TextBox _tb)
        {
            if (LogScreen != null)
            {
                LogScreen.SetTextBox(_tb);
                LogScreen.AddGeneralInfo();
            }
        }

        public void LogSuccess(String _eventName, Object _eventData = null)
        {
            if (m_disposed) return;

            DateTime timestamp;

            // The same clock choice is used by all three Log methods.
            if (m_LoggingSettings.TimestampUtcEnabled)
            {
                timestamp = DateTime.UtcNow;
            }
            else
            {
                timestamp = DateTime.Now;
            }


            String strScreen = "";
            String strUDP = "";
            // For PBC_DETECT and READER_DETECT, _eventData must be the matching event-args type.
            // Any other type gives null from "as", and the call then throws.
            switch (_eventName)
            {
                case "PBC_DETECT":
                    strScreen = (_eventData as PCanBusPbcInformationEventArgs).GetScreenString();
                    strUDP = (_eventData as PCanBusPbcInformationEventArgs).GetUdpString();
                    // Both LED options can be set at once. The LED then blinks and is then left
                    // on.
                    if (m_LoggingSettings.DetectLED_BlinkDeviceDetectedEnabled)
                    {
                        LEDControl.BlinkLEDFast(m_LoggingSettings.LoggingLED);
                    }
                    if (m_LoggingSettings.DetectLED_OnDeviceDetectedEnabled)
                    {
                        LEDControl.TurnLEDon(m_LoggingSettings.LoggingLED);
                    }
                    break;
                case "READER_DETECT":
                    strScreen = (_eventData as PCanBusReaderInformationEventArgs).GetScreenString();
                    strUDP = (_eventData as PCanBusReaderInformationEventArgs).GetUdpString();
                    if (m_LoggingSettings.DetectLED_BlinkDeviceDetectedEnabled)
                    {
                        LEDControl.BlinkLEDFast(m_LoggingSettings.LoggingLED);
                    }
                    if (m_LoggingSettings.DetectLED_OnDeviceDetectedEnabled)
                    {
                        LEDControl.TurnLEDon(m_LoggingSettings.LoggingLED);
                    }
                    break;
                case "SCAN":
                    // A SCAN with no data logs no text but still drives the LED.
                    if (_eventData != null)
                    {
                        strScreen = (_eventData as PCanBusScanInformationEventArgs).GetScreenString();
                        strUDP = (_eventData as PCanBusScanInformationEventArgs).GetUdpString();
                    }
                    if (m_LoggingSettings.ScanLED_BlinkScanOkEnabled)
                    {
                        LEDControl.BlinkLEDFast(m_LoggingSettings.LoggingLED);
                    }
                    if (m_LoggingSettings.ScanLED_OnScanOkEnabled)
                    {
                        LEDControl.TurnLEDon(m_LoggingSettings.LoggingLED);
                    }
                    break;
                // The NEXT_DEVICE events only blink the LED. Both strings stay empty, so nothing
                // is logged.
                case "NEXT_DEVICE_DETECT":
                    if (m_LoggingSettings.DetectLED_BlinkNextDeviceEnabled)
                    {
                        LEDControl.BlinkLEDFast(m_LoggingSettings.LoggingLED);
                    }
                    break;
                case "NEXT_DEVICE_SCAN":
                    if (m_LoggingSettings.ScanLED_BlinkNextDeviceEnabled)
                    {
                        LEDControl.BlinkLEDFast(m_LoggingSettings.LoggingLED);
                    }
                    break;
                default:
                    // Unknown events go to UDP only when the data is a string. Any other type
                    // gives null, and the empty check below skips it.
                    strUDP = _eventData as string;
                    break;
            }

            if (LogScreen != null && !String.IsNullOrEmpty(strScreen))
            {
                // The line is the local or UTC time in seconds, an arrow, a tab, and then the
                // event text.
                LogScreen.AddLine(String.Format("{0} ->\t{1}", timestamp.ToString("yyyy-MM-dd HH:mm:ss"), strScreen));
            }

            if (LogUdp != null && !String.IsNullOrEmpty(strUDP))
            {
                // The event name becomes the UDP command and the prepared string its data.
                LogUdp.AddMssString(_eventName, strUDP);
            }
        }

        /// <summary>
        /// This only undoes the LED left on by LogSuccess. Blink settings have no counterpart here,
        /// and nothing is logged.
        /// </summary>
        public void LogFail(String _eventName, Object _eventData = null)
        {
            if (m_disposed) return;

            DateTime timestamp;

            if (m_LoggingSettings.TimestampUtcEnabled)
            {
                timestamp = DateTime.UtcNow;
            }
            else
            {
                timestamp = DateTime.Now;
            }


            switch (_eventName)
            {
                // Both detect events share this case.
                case "READER_DETECT":
                case "PBC_DETECT":
                    if (m_LoggingSettings.DetectLED_OnDeviceDetectedEnabled)
                    {
                        LEDControl.TurnLEDoff(m_LoggingSettings.LoggingLED);
                    }
                    break;
                case "SCAN":
                    if (m_LoggingSettings.ScanLED_OnScanOkEnabled)
                    {
                        LEDControl.TurnLEDoff(m_LoggingSettings.LoggingLED);
                    }
                    break;
            }
        }

        /// <summary>
        /// DETECT_START and HOST_HEARTBEAT also write a banner line to the screen. Every event goes
        /// to UDP with its data unchanged, and unlike in LogSuccess there is no empty check.
        /// </summary>
        public void LogEvent(String _eventName, String _eventData)
        { 
            if (m_disposed) return;

            DateTime timestamp;

            if (m_LoggingSettings.TimestampUtcEnabled)
            {
                timestamp = DateTime.UtcNow;
            }
            else
            {
                timestamp = DateTime.Now;
            }

            switch (_eventName)
            {
                case "DETECT_START":
                    if (LogScreen != null) LogScreen.AddLine(String.Format("{0} -> {1}", timestamp.ToString("yyyy-MM-dd HH:mm:ss"), "===================== DETECTING ====================="));
                    if (LogUdp != null) LogUdp.AddMssString(_eventName, _eventData);
                    break;
                case "HOST_HEARTBEAT":
                    if (LogScreen != null) LogScreen.AddLine(String.Format("{0} -> {1}", timestamp.ToString("yyyy-MM-dd HH:mm:ss"), "===================== SCANNING ====================="));
                    if (LogUdp != null) LogUdp.AddMssString(_eventName, _eventData);
                    break;
                default:
                    if (LogUdp != null) LogUdp.AddMssString(_eventName, _eventData);
                    break;
            }
        }
    }
}
