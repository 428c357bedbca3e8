/*
 * Options for writing logs to text files: where the folder is, size and duration limits, how file
 * names are built, a header line and LED feedback. FileMaxDuration and LoggingPath1 are computed
 * from the stored fields and excluded from XML, so only those fields persist. Load reads the XML
 * from the settings folder and adds a leading dot to an extension saved without one; on failure it
 * returns constructor defaults.
 */
using System;

using System.Xml.Serialization;

using caltatra.UwpDevTools;
using caltatra.UwpDevTools.Folders;

namespace caltatra.UwpDevTools.HostControl.Settings
{
    public class TextFileLoggingSettings
    {
        public bool Enabled;
        
        public int ThreadIdleTime_ms;
        public bool BufferOverwriteWhenFull;
        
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

        public string FileHeader;
        
        public bool LedBlinkWhenWritten;
        public bool LedOnWhenDataToWrite;

        public Visualization.LEDControl.LEDs LED;
        
        /// <summary>
        /// The duration is persisted as three int fields because this property is XmlIgnore. The
        /// setter keeps only the Hours, Minutes and Seconds components, so days and fractions are
        /// dropped: 25 hours stores 1, 0, 0. The getter accepts any values, so hours 0, minutes 90,
        /// seconds 0 reads back as 1 h 30 min.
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
        /// Builds the folder path: the removable root if LogToExternalDrive is set, else the
        /// application data folder if IsLocalRelativePath is set, else no base. A backslash is
        /// added when missing, then SelectedPath. With defaults the result is the application data
        /// path followed by \TXTlog\; with neither flag it is a backslash plus SelectedPath.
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
            

        public TextFileLoggingSettings()
        {
            Enabled = false;
            
            SelectedPath = "TXTlog\\";
            IsLocalRelativePath = true;
            LogToExternalDrive = false;

            ThreadIdleTime_ms = 5000;
            
            // 10485760 is 10 × 1024 × 1024.
            File_MAXLENGTH = 10485760;
            Folder_MAXSIZE = 0;
            Folder_OverwriteWhenFull = false;
            // Set through the property, which fills the three duration fields with 1, 0 and 0.
            FileMaxDuration = new TimeSpan(1, 0, 0);
            FolderNewEachDay = false;
            FileNameStringFormat = "log_{0}";
            FileExtension = ".txt";
            FileNameDateTimeStringFormat = "yyyy_MM_dd__HH_mm_ss";
            FileHeader = string.Empty;

            BufferOverwriteWhenFull = false;

            LedBlinkWhenWritten = false;
            LedOnWhenDataToWrite = false;

            LED = Visualization.LEDControl.LEDs.LEDRed;
        }


        // Load and Save

        public static TextFileLoggingSettings Load(out string _errorMessage)
        {
            Folders.Definitions.CreateSettingsFolder();

            TextFileLoggingSettings settings = null;
            _errorMessage = string.Empty;

            if (Serializer.XML.LoadFromXML(Folders.Definitions.SETTINGS_PATH + Folders.Definitions.SettingsTextFileLoggingFileName, ref settings, ref _errorMessage))
            {
                if(!string.IsNullOrEmpty(settings.FileExtension))
                {
                    // Only an extension with no dot at all gets one prepended, so txt becomes .txt
                    // while an already dotted value is kept; a null or empty extension stays as it
                    // is.
                    if (settings.FileExtension.IndexOf(".")<0)
                    {
                        settings.FileExtension = "." + settings.FileExtension;
                    }
                }
                return settings;
            }
            else
            {
                return new TextFileLoggingSettings();
            }
        }

        public static TextFileLoggingSettings Load()
        {
            string tmp = string.Empty;
            return Load(out tmp);
        }

        public bool Save(out string _errorMessage)
        {
            Folders.Definitions.CreateSettingsFolder();
            _errorMessage = string.Empty;
            return Serializer.XML.SaveToXML(Folders.Definitions.SETTINGS_PATH + Folders.Definitions.SettingsTextFileLoggingFileName, this, ref _errorMessage);
        }

        public bool Save()
        {
            string tmp = string.Empty;
            return Save(out tmp);
        }

        public static bool SaveDefault()
        {
            TextFileLoggingSettings settings = new TextFileLoggingSettings();
            return settings.Save();
        }
    }
}
