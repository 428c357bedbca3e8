/*
 * Options for sending log data over UDP: local port, a list of remote hosts, a thread idle time
 * and LED feedback, stored as XML in the settings folder. RemoteHostToSend comes from the static
 * import of Logging.UdpLogger. GetDefaultSettings builds a preset with two remote hosts, which
 * both SaveDefault here and PCanLoggingSettings.SaveDefault use; the constructor and the fallback
 * in Load start with an empty host list.
 */
using System.Collections.Generic;

using caltatra.UwpDevTools;
using static caltatra.UwpDevTools.Logging.UdpLogger;


namespace caltatra.UwpDevTools.HostControl.Settings
{
    public class UdpLoggingSettings
    {
        public bool Enabled;
        public int LocalPort;
        public bool SystemInfoLogEnable;
        public int ThreadIdleTime_ms;
        public List<RemoteHostToSend> RemoteHostList;

        public bool LedBlinkWhenDataSent;
        public bool LedOnWhenDataToSend;

        public Visualization.LEDControl.LEDs LED;

        public UdpLoggingSettings()
        {
            Enabled = false;
            SystemInfoLogEnable = false;
            LocalPort = 11000;
            // Created empty so a constructed instance never has a null list; hosts are added by
            // GetDefaultSettings or by callers.
            RemoteHostList = new List<RemoteHostToSend>();
            ThreadIdleTime_ms = 500;

            LedBlinkWhenDataSent = false;
            LedOnWhenDataToSend = false;

            LED = Visualization.LEDControl.LEDs.LEDRed;
        }


        // Load and Save

        public static UdpLoggingSettings Load(out string _errorMessage)
        {
            Folders.Definitions.CreateSettingsFolder();

            UdpLoggingSettings settings = null;
            _errorMessage = string.Empty;

            if (Serializer.XML.LoadFromXML(Folders.Definitions.SETTINGS_PATH + Folders.Definitions.SettingsUDPLoggingFileName, ref settings, ref _errorMessage))
            {
                return settings;
            }
            else
            {
                return new UdpLoggingSettings();
            }
        }

        public static UdpLoggingSettings Load()
        {
            string tmp = string.Empty;
            return Load(out tmp);
        }

        public bool Save(out string _errorMessage)
        {
            Folders.Definitions.CreateSettingsFolder();
            _errorMessage = string.Empty;
            return Serializer.XML.SaveToXML(Folders.Definitions.SETTINGS_PATH + Folders.Definitions.SettingsUDPLoggingFileName, this, ref _errorMessage);
        }

        public bool Save()
        {
            string tmp = string.Empty;
            return Save(out tmp);
        }

        public static bool SaveDefault()
        {
            // Saves the two-host preset rather than bare constructor defaults.
            return GetDefaultSettings().Save();
        }

        public static UdpLoggingSettings GetDefaultSettings()
        {
            UdpLoggingSettings settings = new UdpLoggingSettings();
            
            // The first entry keeps whatever the RemoteHostToSend constructor sets; the second
            // overrides it with localhost and port 65535.
            settings.RemoteHostList.Add(new RemoteHostToSend());

            RemoteHostToSend tmpRhts = new RemoteHostToSend();
            tmpRhts.Address = "localhost";
            tmpRhts.Port = 65535;
            settings.RemoteHostList.Add(tmpRhts);

            return settings;
        }
    }
}
