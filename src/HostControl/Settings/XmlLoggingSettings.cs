/*
 * Options for writing logs to XML files, like the text-file settings but with a document name
 * instead of a header, no BufferOverwriteWhenFull, and defaults of XMLlog\ and .xml. Location,
 * size and duration limits, file name formats and LED feedback are stored as fields;
 * FileMaxDuration and LoggingPath1 are computed from them and left out of the XML. Load reads the
 * file from the settings folder, adds a missing leading dot to the extension, and falls back to
 * constructor defaults on failure.
 */
using System;

using System.Xml.Serialization;

using caltatra.UwpDevTools;
using caltatra.UwpDevTools.Folders;
using Windows.Storage;

namespace caltatra.UwpDevTools.HostControl.Settings
{
    public class XmlLoggingSettings
    {
        public bool Enabled;
        public int ThreadIdleTime_ms;

        public string SelectedPath;
        public bool IsLocalRelativePath;
        public bool LogToExternalDrive;
        public ulong Folder_MAXSIZE;
        public bool Folder_OverwriteWhenFull;
        public bool FolderNewEachDay;

        public int File_MAXLENGTH;

        public int FileMaxDurationHours;
        public int FileMaxDurationMinutes;
        public int FileMaxDurationSeconds;

        public string FileNameStringFormat;
        public string FileNameDateTimeStringFormat;
        public string FileExtension;

        public string DocumentName;

        public bool LedBlinkWhenWritten;
        public bool LedOnWhenDataToWrite;

        public Visualization.LEDControl.LEDs LED;

        /// <summary>
        /// Split into hours, minutes and seconds fields for storage. Setting 1 day 2 hours stores
        /// 2, 0, 0 because only the Hours, Minutes and Seconds components are copied; reading
        /// builds a TimeSpan from the three fields, which may exceed their usual ranges.
        /// </summary>
        [XmlIgnore]
        public TimeSpan FileMaxDuration
        {
            get
            {
                return new TimeSpan(FileMaxDurationHours, FileMaxDurationMinutes, FileMaxDurationSeconds);
            }
            set
            {
                FileMaxDurationHours = value.Hours;
                FileMaxDurationMinutes = value.Minutes;
                FileMaxDurationSeconds = value.Seconds;
            }
        }

        /// <summary>
        /// The base is the removable root when LogToExternalDrive is set, which takes precedence
        /// over IsLocalRelativePath, otherwise the application data folder when IsLocalRelativePath
        /// is set, otherwise empty. After a trailing backslash is ensured, SelectedPath is
        /// appended, so an empty base with the default folder gives \XMLlog\.
        /// </summary>
        [XmlIgnore]
        public string LoggingPath1
        {
            get
            {
                string defaultPath = "";
                if (LogToExternalDrive)
                {
                    defaultPath = SpecialFolders.RemovableRoot.Path;
                }
                else if (IsLocalRelativePath)
                {
                    defaultPath = SpecialFolders.ApplicationData.Path;
                }
                
                if (!defaultPath.EndsWith("\\")) defaultPath += "\\";
                defaultPath += SelectedPath;
                    
                return defaultPath;
            }
        }
    

        public XmlLoggingSettings()
        {
            Enabled = false;

            SelectedPath = "XMLlog\\";
            IsLocalRelativePath = true;
            LogToExternalDrive = false;

            ThreadIdleTime_ms = 5000;

            File_MAXLENGTH = 10485760;
            Folder_MAXSIZE = 0;
            Folder_OverwriteWhenFull = false;
            // Goes through the property, leaving FileMaxDurationHours at 1 and the other two
            // fields at 0.
            FileMaxDuration = new TimeSpan(1, 0, 0);
            FolderNewEachDay = false;
            FileNameStringFormat = "log_{0}";
            FileNameDateTimeStringFormat = "yyyy_MM_dd__HH_mm_ss";
            FileExtension = ".xml";

            DocumentName = "NewDocument";
            
            LedBlinkWhenWritten = false;
            LedOnWhenDataToWrite = false;

            LED = Visualization.LEDControl.LEDs.LEDRed;
        }


        // Load and Save

        public static XmlLoggingSettings Load(out string _errorMessage)
        {
            Folders.Definitions.CreateSettingsFolder();

            XmlLoggingSettings settings = null;
            _errorMessage = string.Empty;

            if (Serializer.XML.LoadFromXML(Folders.Definitions.SETTINGS_PATH + Folders.Definitions.SettingsXmlLoggingFileName, ref settings, ref _errorMessage))
            {
                if (!string.IsNullOrEmpty(settings.FileExtension))
                {
                    // Normalizes an extension stored without a dot: xml becomes .xml. Any dot
                    // anywhere, as in a.b, suppresses the prefix.
                    if (settings.FileExtension.IndexOf(".")<0)
                    {
                        settings.FileExtension = "." + settings.FileExtension;
                    }
                }
                return settings;
            }
            else
            {
                return new XmlLoggingSettings();
            }
        }

        public static XmlLoggingSettings Load()
        {
            string tmp = string.Empty;
            return Load(out tmp);
        }

        public bool Save(out string _errorMessage)
        {
            Folders.Definitions.CreateSettingsFolder();
            _errorMessage = string.Empty;
            return Serializer.XML.SaveToXML(Folders.Definitions.SETTINGS_PATH + Folders.Definitions.SettingsXmlLoggingFileName, this, ref _errorMessage);
        }

        public bool Save()
        {
            string tmp = string.Empty;
            return Save(out tmp);
        }

        public static bool SaveDefault()
        {
            XmlLoggingSettings settings = new XmlLoggingSettings();
            return settings.Save();
        }
    }
}
