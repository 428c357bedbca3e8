/*
 * Settings for a UDP listener: an enable flag, the local port, 11003 by default, and a thread idle
 * time of 1000 ms, kept as XML in the settings folder. Load returns the stored copy or, when
 * reading fails, a fresh default instance; the overloads without an out parameter discard the
 * error text, and SaveDefault writes the constructor defaults.
 */
using caltatra.UwpDevTools;


namespace caltatra.UwpDevTools.HostControl.Settings
{
    public class UdpListenerSettings
    {
        public bool Enabled;
        public int LocalPort;
        public int ThreadIdleTime_ms;

        public UdpListenerSettings()
        {
            Enabled = false;
            LocalPort = 11003;
            ThreadIdleTime_ms = 1000;
        }


        // Load and Save

        public static UdpListenerSettings Load(out string _errorMessage)
        {
            Folders.Definitions.CreateSettingsFolder();

            UdpListenerSettings settings = null;
            _errorMessage = string.Empty;

            if (Serializer.XML.LoadFromXML(Folders.Definitions.SETTINGS_PATH + Folders.Definitions.SettingsUDPListenerFileName, ref settings, ref _errorMessage))
            {
                return settings;
            }
            else
            {
                // Defaults are returned, not saved, so the file stays missing or unreadable until
                // Save is called.
                return new UdpListenerSettings();
            }
        }

        public static UdpListenerSettings Load()
        {
            string tmp = string.Empty;
            return Load(out tmp);
        }

        public bool Save(out string _errorMessage)
        {
            Folders.Definitions.CreateSettingsFolder();
            _errorMessage = string.Empty;
            return Serializer.XML.SaveToXML(Folders.Definitions.SETTINGS_PATH + Folders.Definitions.SettingsUDPListenerFileName, this, ref _errorMessage);
        }

        public bool Save()
        {
            string tmp = string.Empty;
            return Save(out tmp);
        }

        public static bool SaveDefault()
        {
            UdpListenerSettings settings = new UdpListenerSettings();
            return settings.Save();
        }
    }
}
