/*
 * Configures the shared UDP logger from UdpLoggingSettings and adds a way to publish the program's
 * identity as system messages. Null settings keep the base defaults, and logging is not started.
 */
using caltatra.UwpDevTools.DataStructures;
using caltatra.UwpDevTools.HostControl.Settings;

namespace caltatra.UwpDevTools.HostControl
{
    public class UdpLogger : Logging.UdpLogger
    {
        public UdpLogger(UdpLoggingSettings _settings, bool _startLogging) : base()
        {
            if (_settings != null)
            {
                LocalPort = _settings.LocalPort;

                // The hosts are appended to the base list, so any entries already there are kept.
                if (_settings.RemoteHostList != null && _settings.RemoteHostList.Count>0)
                {
                    RemoteHostList.AddRange(_settings.RemoteHostList.ToArray());
                }

                ThreadIdleTime_ms = _settings.ThreadIdleTime_ms;
                LedBlinkWhenDataSent = _settings.LedBlinkWhenDataSent;
                LedOnWhenDataToSend = _settings.LedOnWhenDataToSend;
                LED = _settings.LED;

                // Disabled settings mark the logger as disposed, and StartLogging is never called.
                m_dispose = !_settings.Enabled;

                if (!_settings.Enabled) return;
                if (_startLogging)
                {
                    StartLogging();
                }
            }
        }

        /// <summary>
        /// Queues seven messages in a fixed order. Each data string is the host address as eight
        /// hex digits, a comma and the value. For example, 0x12 gives "00000012," followed by the
        /// name. This matches the prefix format of the listener's OS version reply.
        /// </summary>
        public void SetGeneralInfo(uint _hostPcanAddr, GeneralProgramInformation _generalInfo)
        {
            AddMssString("SYS: SW Name", string.Format("{0:X8},", _hostPcanAddr)+ _generalInfo.SW_Name);
            AddMssString("SYS: SW Version", string.Format("{0:X8},", _hostPcanAddr) + _generalInfo.SW_Version);
            AddMssString("SYS: SW BuildDate", string.Format("{0:X8},", _hostPcanAddr) + _generalInfo.SW_BuildDate);
            AddMssString("SYS: Lib Version", string.Format("{0:X8},", _hostPcanAddr) + _generalInfo.Lib_Version);
            AddMssString("SYS: SW Company", string.Format("{0:X8},", _hostPcanAddr) + _generalInfo.Company);
            AddMssString("SYS: SW Start Time UTC", string.Format("{0:X8},", _hostPcanAddr) + _generalInfo.SW_StartTime);
            AddMssString("SYS: OS Version", string.Format("{0:X8},", _hostPcanAddr) + _generalInfo.OS_Version);
        }
    }
}
