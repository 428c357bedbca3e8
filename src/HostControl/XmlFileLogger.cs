/*
 * Adapts the shared XML file logger to this program. The default constructor sets fixed limits.
 * The other constructor copies each value from XmlLoggingSettings, opens the named document and
 * starts logging when enabled and asked to. StartElement and AddObject drop their input when the
 * logger is disposed or memory is low. Unlike the text logger, there is no option to free space
 * first.
 */
using caltatra.UwpDevTools.DataStructures;
using caltatra.UwpDevTools.HostControl.Settings;
using System;

namespace caltatra.UwpDevTools.HostControl
{
    public class XmlFileLogger : Logging.XmlFileLogger
    {
        public XmlFileLogger() : base()
        {
            // Uses the same defaults as the text-file logger: 5000 ms idle time, 10 MiB per file
            // and one day per file.
            ThreadIdleTime_ms = 5000;
            File_MAXLENGTH = 10 * 1024 * 1024;

            FileMaxTimeDuration = TimeSpan.FromDays(1);
            LogToExternalDrive = true;

            // No document is started while the base DocumentName is empty.
            if (DocumentName.Length>0)
            {
                StartDocument(DocumentName);
            }
        }

        public XmlFileLogger(XmlLoggingSettings _settings, bool _startLogging) : base()
        {
            //Set Logging Variables
            SelectedPath = _settings.SelectedPath;
            IsLocalRelativePath = _settings.IsLocalRelativePath;
            ThreadIdleTime_ms = _settings.ThreadIdleTime_ms;
            File_MAXLENGTH = _settings.File_MAXLENGTH;
            Folder_MAXSIZE = _settings.Folder_MAXSIZE;
            Folder_OverwriteWhenFull = _settings.Folder_OverwriteWhenFull;

            FileMaxTimeDuration = _settings.FileMaxDuration;
            FolderNewEachDay = _settings.FolderNewEachDay;

            FileNameStrFormat = _settings.FileNameStringFormat;
            FileExtension = _settings.FileExtension;

            FileDateTimeStrFormat = _settings.FileNameDateTimeStringFormat;
            DocumentName = _settings.DocumentName;
            
            LedBlinkWhenWritten = _settings.LedBlinkWhenWritten;
            LED = _settings.LED;
            LedOnWhenDataToWrite = _settings.LedOnWhenDataToWrite;

            LogToExternalDrive = _settings.LogToExternalDrive;

            m_dispose = !_settings.Enabled;

            if (!_settings.Enabled) return;
            // The document is opened before StartLogging, so it exists once logging begins. An
            // empty name opens none.
            if (DocumentName.Length > 0)
            {
                StartDocument(DocumentName);
            }
            if (_startLogging)
            {
                StartLogging();
            }
        }

        public new void Dispose()
        {
            base.Dispose();
        }

        /// <summary>
        /// Declared with "new", so only calls through this class's type check memory. When memory
        /// is low, the element is silently dropped.
        /// </summary>
        public new void StartElement(string _elementName)
        {
            if(!m_dispose)
            {
                if (!MemoryStatus.IsMemoryAvailable)
                {
                    return;
                }
                base.StartElement(_elementName);
            }
        }

        /// <summary>
        /// Follows the same rule as StartElement. A disposed logger or low memory drops the object
        /// without any notice.
        /// </summary>
        public new void AddObject(Object obj)
        {
            if (!m_dispose)
            {
                if (!MemoryStatus.IsMemoryAvailable)
                {
                    return;
                }
                base.AddObject(obj);
            }
        }
    }
}
