/*
 * Adapts the shared text-file logger to this program. The default constructor sets fixed limits.
 * The other constructor copies each value from TextFileLoggingSettings and starts logging only
 * when the settings are enabled and the caller asks for it. AddLine checks memory before passing
 * the text to the base logger.
 */
using caltatra.UwpDevTools.HostControl.Settings;
using System;

namespace caltatra.UwpDevTools.HostControl
{
    public class TextFileLogger : Logging.TextFileLogger
    {
        public TextFileLogger() : base()
        {
            // The defaults are a 5000 ms idle time, 10 MiB per file (10,485,760 bytes) and a new
            // file after one day.
            ThreadIdleTime_ms = 5000;
            File_MAXLENGTH = 10 * 1024 * 1024;

            FileMaxTimeDuration = TimeSpan.FromDays(1);
            LogToExternalDrive = true;
        }

        public TextFileLogger(TextFileLoggingSettings _settings, bool _startLogging) : base()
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
            FileDateTimeStrFormat = _settings.FileNameDateTimeStringFormat;
            FileExtension = _settings.FileExtension;
            HeaderOfEachFile = _settings.FileHeader;
            BufferOverwriteWhenFull = _settings.BufferOverwriteWhenFull;

            LedBlinkWhenWritten = _settings.LedBlinkWhenWritten;
            LedOnWhenDataToWrite = _settings.LedOnWhenDataToWrite;
            LED = _settings.LED;

            LogToExternalDrive = _settings.LogToExternalDrive;

            // Disabled settings mark the logger as disposed. AddLine then drops every line, and
            // StartLogging is never called.
            m_dispose = !_settings.Enabled;

            if (!_settings.Enabled) return;
            if (_startLogging)
            {
                StartLogging();
            }
        }

        /// <summary>
        /// Because it is declared with "new", this member hides the base one and is used only
        /// through a reference typed as this class. The same holds for AddLine, so calls through a
        /// base-typed reference skip the memory check.
        /// </summary>
        public new void Dispose()
        {
            base.Dispose();
        }

        public new void AddLine(String _text)
        {
            if (!m_dispose)
            {
                // When memory is low, the logger either frees buffer space before adding the line
                // (overwrite allowed) or drops the line.
                if (!MemoryStatus.IsMemoryAvailable)
                {
                    if (BufferOverwriteWhenFull)
                    {
                        TryToFreeSpace();
                    }
                    else
                    {
                        return;
                    }
                }
                base.AddLine(_text);
            }
        }
    }
}
