/*
 * Supplies the folder paths and file names the program uses for its settings, all under the
 * application data folder. Every path ends in a backslash, so a file name can be appended
 * directly. SaveDefaultSettings writes defaults for seven settings types, and CreateSettingsFolder
 * makes the settings folder when it is missing.
 */
using caltatra.UwpDevTools.HostControl.Settings;

namespace caltatra.UwpDevTools.Folders
{
    public static class Definitions
    {
        /// <summary>
        /// Calls SaveDefault on each settings class in turn. No call depends on the one before it.
        /// </summary>
        public static void SaveDefaultSettings()
        {
            PCanLoggingSettings.SaveDefault();
            PCanSettings.SaveDefault();
            ScreenLoggingSettings.SaveDefault();
            TextFileLoggingSettings.SaveDefault();
            UdpLoggingSettings.SaveDefault();
            UdpListenerSettings.SaveDefault();
            XmlLoggingSettings.SaveDefault();
        }

        public static void CreateSettingsFolder()
        {
            // Any error from checking or creating the folder is swallowed, so the caller gets no
            // sign that the folder is still missing.
            try
            {
                if (!FoldersFunctions.Exists(SETTINGS_PATH))
                {
                    FoldersFunctions.Create(SETTINGS_PATH);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Static initializers run in textual order, so LOCAL_ROOT must stay above SETTINGS_PATH
        /// and CMDLIST_PATH, which are built by appending to it.
        /// </summary>
        public static string LOCAL_ROOT = SpecialFolders.ApplicationData.Path + @"\";
        public static string SETTINGS_PATH = LOCAL_ROOT + @"Settings\";
        public static string CMDLIST_PATH = LOCAL_ROOT + @"CMDList\";

        public static string SettingsUDPListenerFileName = "UDPListenerSettings.xml";
        public static string SettingsPCanFileName = "PCanSettings.xml";
        public static string SettingsPCanLoggingFileName = "PCanLoggingSettings.xml";
        public static string SettingsTextFileLoggingFileName = "TextFileLoggingSettings.xml";
        public static string SettingsScreenLoggingFileName = "ScreenLoggingSettings.xml";
        public static string SettingsXmlLoggingFileName = "XmlLoggingSettings.xml";
        public static string SettingsResultLoggingFileName = "ResultLoggingSettings.xml";
        public static string SettingsDOCBusControllerFileName = "DOCBusControllerSettings.xml";
        public static string SettingsSystemAddressFilterFileName = "AddressFilterSettings.xml";
        public static string SettingsUDPLoggingFileName = "UDPLoggingSettings.xml";

        public static string DefaultCMDFileName = "caltatra.xml";
    }
}
