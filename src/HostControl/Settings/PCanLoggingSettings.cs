/*
 * Holds the logging options for the PCan host: which LED signals device detection and scanning,
 * whether timestamps use UTC, and one nested settings object for each of the UDP, screen,
 * text-file and XML outputs. Load reads the whole tree from one XML file in the settings folder
 * and falls back to constructor defaults when reading fails. Save writes the tree back, and
 * SaveDefault writes a preset with a text-file header and two UDP remote hosts.
 */
using caltatra.UwpDevTools;

namespace caltatra.UwpDevTools.HostControl.Settings
{
    public class PCanLoggingSettings
    {
        public Visualization.LEDControl.LEDs LoggingLED;
        
        public bool DetectLED_BlinkNextDeviceEnabled;
        public bool DetectLED_BlinkDeviceDetectedEnabled;
        public bool DetectLED_OnDeviceDetectedEnabled;

        public bool ScanLED_BlinkNextDeviceEnabled;
        public bool ScanLED_BlinkScanOkEnabled;
        public bool ScanLED_OnScanOkEnabled;

        public bool TimestampUtcEnabled;

        public UdpLoggingSettings LogUdpSettings;
        public ScreenLoggingSettings LogScreenSettings;
        public TextFileLoggingSettings LogTextFileSettings;
        public XmlLoggingSettings LogXmlSettings;

        public PCanLoggingSettings()
        {
            LoggingLED = Visualization.LEDControl.LEDs.LEDGreen;

            DetectLED_BlinkDeviceDetectedEnabled = false;
            DetectLED_BlinkNextDeviceEnabled = true;
            DetectLED_OnDeviceDetectedEnabled = false;

            ScanLED_BlinkNextDeviceEnabled = true;
            ScanLED_BlinkScanOkEnabled = false;
            ScanLED_OnScanOkEnabled = false;

            TimestampUtcEnabled = true;

            // All four nested objects are created here, so a default-constructed instance never
            // has null children. Save passes this whole object to the serializer and does not call
            // the nested types' own Save methods or use their file names.
            LogUdpSettings = new UdpLoggingSettings();
            LogScreenSettings = new ScreenLoggingSettings();
            LogTextFileSettings = new TextFileLoggingSettings();
            LogXmlSettings = new XmlLoggingSettings();
        }


        // Load and Save

        public static PCanLoggingSettings Load(out string _errorMessage)
        {
            Folders.Definitions.CreateSettingsFolder();

            PCanLoggingSettings settings = null;
            _errorMessage = string.Empty;

            if (Serializer.XML.LoadFromXML(Folders.Definitions.SETTINGS_PATH + Folders.Definitions.SettingsPCanLoggingFileName, ref settings, ref _errorMessage))
            {
                return settings;
            }
            else
            {
                // A failed load returns plain constructor defaults without writing them, so the
                // header and remote hosts that SaveDefault sets are absent here.
                return new PCanLoggingSettings();
            }
        }

        public static PCanLoggingSettings Load()
        {
            string tmp = string.Empty;
            return Load(out tmp);
        }

        public bool Save(out string _errorMessage)
        {
            Folders.Definitions.CreateSettingsFolder();
            _errorMessage = string.Empty;
            return Serializer.XML.SaveToXML(Folders.Definitions.SETTINGS_PATH + Folders.Definitions.SettingsPCanLoggingFileName, this, ref _errorMessage);
        }

        public bool Save()
        {
            string tmp = string.Empty;
            return Save(out tmp);
        }

        public static bool SaveDefault()
        {
            PCanLoggingSettings settings = new PCanLoggingSettings();
            // Column header for text logs, separated by semicolons; the constructor leaves it
            // empty.
            settings.LogTextFileSettings.FileHeader = "Timestamp;PCan Address;CMD Name;Result (0x);Data bytes (0x)";
            settings.LogUdpSettings = UdpLoggingSettings.GetDefaultSettings();

            return settings.Save();
        }
    }
}
