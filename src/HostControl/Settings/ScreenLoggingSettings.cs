/*
 * Screen logging options: an enable flag, whether the newest line goes on top, and a text length
 * limit, stored as XML in the settings folder. Load returns the stored values or, if reading
 * fails, a new default instance without saving it; the parameterless Load and Save drop the error
 * message.
 */
using caltatra.UwpDevTools;


namespace caltatra.UwpDevTools.HostControl.Settings
{
    public class ScreenLoggingSettings
    {
        public bool Enabled;

        public bool LastLineTop;
        public int MaxTextLength;

        public ScreenLoggingSettings()
        {
            Enabled = false;
            LastLineTop = false;
            MaxTextLength = 15000;
        }


        // Load and Save

        public static ScreenLoggingSettings Load(out string _errorMessage)
        {
            // The settings folder is ensured before each read, so a first run without the folder
            // still reaches the load attempt and its fallback.
            Folders.Definitions.CreateSettingsFolder();

            ScreenLoggingSettings settings = null;
            _errorMessage = string.Empty;
            
           
                if (Serializer.XML.LoadFromXML(Folders.Definitions.SETTINGS_PATH + Folders.Definitions.SettingsScreenLoggingFileName, ref settings, ref _errorMessage))
                {
                    return settings;
                }
                else
                {
                    return new ScreenLoggingSettings();
                }
            
        }

        public static ScreenLoggingSettings Load()
        {
            string tmp = string.Empty;
            return Load(out tmp);
        }

        public bool Save(out string _errorMessage)
        {
            Folders.Definitions.CreateSettingsFolder();
            _errorMessage = string.Empty;
            
            return Serializer.XML.SaveToXML(Folders.Definitions.SETTINGS_PATH + Folders.Definitions.SettingsScreenLoggingFileName, this, ref _errorMessage);
        }

        public bool Save()
        {
            string tmp = string.Empty;
            return Save(out tmp);
        }

        public static bool SaveDefault()
        {
            ScreenLoggingSettings settings = new ScreenLoggingSettings();
            
            return settings.Save();
        }
    }
}
