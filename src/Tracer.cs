using System.IO;
using System.Text;
using caltatra.UwpDevTools.Folders;

namespace caltatra.UwpDevTools
{
    /// <summary>
    /// Provides a Logging Manager Class to capture logging and trace information.
    /// </summary>
    public static class Tracer
    {
        private static CaltatraTraceListener sTraceListener = null;

        /// <summary>
        /// Initializes the Tracer class. All previous records will be lost.
        /// </summary>
        /// <param name="_appName">Logging filename as Trace Target file.</param>
        public static bool Initialize(string _appName)
        {
            // A second call keeps the existing file and ignores the new name.
            if (sTraceListener != null) { return true; }

            try
            {
                // A folder or file that cannot be made or opened throws from the constructor, and
                // this returns false.
                sTraceListener = new CaltatraTraceListener(_appName);
                sTraceListener.WriteLine("******************************************");
                sTraceListener.WriteLine("Initialized: " + System.DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss"));
                sTraceListener.WriteLine("DevTools V" + caltatra.UwpDevTools.Version.GetDevToolsVersion);
                sTraceListener.WriteLine("******************************************");
                sTraceListener.WriteLine("");
                // The header matches the three semicolon-separated fields that WriteLine(string,
                // string) writes.
                sTraceListener.WriteLine("Timestamp;ResultCode(HEX);Text");
                return true;
            }
            catch
            {
                sTraceListener = null;
                return false;
            }
        }

        /// <summary>
        /// Dispose Tracer class.
        /// </summary>
        public static void Dispose()
        {
            try
            {
                // The closing line is written before the listener is released, so it reaches the
                // file.
                Tracer.WriteLine("", "Closed");

                if (sTraceListener != null)
                {
                    sTraceListener.Flush();
                    sTraceListener.Close();
                    sTraceListener = null;
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes a line with only String1 set.
        /// </summary>
        /// <param name="_line">Text</param>
        public static void WriteLine(string _line)
        {
            Tracer.WriteLine("", _line);
        }

        /// <summary>
        /// Writes a line.
        /// </summary>
        /// <param name="_str1">First bytes</param>
        /// <param name="_str2">Second bytes</param>
        public static void WriteLine(string _str1, string _str2)
        {
            try
            {
                if (sTraceListener != null)
                {
                    // Each line is timestamped to the millisecond. Write failures are swallowed so
                    // tracing never throws to the caller.
                    sTraceListener.WriteLine(System.DateTime.Now.ToString("HH:mm:ss.fff") + ";" + _str1 + ";" + _str2);
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes a result of command call with its answer data.
        /// </summary>
        /// <param name="_result">Command Return Code.</param>
        /// <param name="_answer">Command answer data as byte[].</param>
        public static void WriteCMD_Result(byte _result, byte[] _answer)
        {
            // The code is written as two hex digits, and the answer bytes are joined with spaces.
            Tracer.WriteLine(_result.ToString("X2"), Converter.HEXString.FromByteArray(_answer, " "));
        }

        /// <summary>
        /// Writes a result of command call with its answer data.
        /// </summary>
        /// <param name="_result">Command Return Code.</param>
        /// <param name="_answer">Command answer data as byte[].</param>
        public static void WriteCMD_Result(int _result, byte[] _answer)
        {
            Tracer.WriteLine(_result.ToString("X2"), Converter.HEXString.FromByteArray(_answer, " "));
        }

        /// <summary>
        /// Writes a result of command call.
        /// </summary>
        /// <param name="_result">Command Return Code.</param>
        /// <param name="_CMDName">Executed Command Name.</param>
        public static void WriteCMD_Result(byte _result, string _CMDName)
        {
            Tracer.WriteLine(_result.ToString("X2"), _CMDName);
        }

        /// <summary>
        /// Writes a result of command call.
        /// </summary>
        /// <param name="_result">Command Return Code.</param>
        /// <param name="_CMDName">Executed Command Name.</param>
        public static void WriteCMD_Result(int _result, string _CMDName)
        {
            Tracer.WriteLine(_result.ToString("X2"), _CMDName);
        }

        /// <summary>
        /// Writes a result of command call with its answer data.
        /// </summary>
        /// <param name="_result">Command Return Code.</param>
        /// <param name="_CMDName">Executed Command Name.</param>
        /// <param name="_answer">Command answer data as byte[].</param>
        public static void WriteCMD_Result(byte _result, string _CMDName, byte[] _answer)
        {
            Tracer.WriteLine(_result.ToString("X2"), _CMDName + ";" + Converter.HEXString.FromByteArray(_answer, " "));
        }

        /// <summary>
        /// Writes a result of command call with its answer data.
        /// </summary>
        /// <param name="_result">Command Return Code.</param>
        /// <param name="_CMDName">Executed Command Name.</param>
        /// <param name="_answer">Command answer data as byte[].</param>
        public static void WriteCMD_Result(int _result, string _CMDName, byte[] _answer)
        {
            Tracer.WriteLine(_result.ToString("X2"), _CMDName + ";" + Converter.HEXString.FromByteArray(_answer, " "));
        }
    }

    /// <summary>
    /// Writes trace lines to a log file in the application data folder.
    /// </summary>
    public class CaltatraTraceListener
    {
        #region Private Members

        private StreamWriter m_streamWriter = null;

        #endregion Private Members

        #region C'Tor

        /// <summary>
        /// c'tor
        /// </summary>
        public CaltatraTraceListener(string _appName)
        {
            string target = SpecialFolders.ApplicationData.Path;

            // Backslashes in the app name become subfolders below Logging, so "a\b" writes
            // Logging\a\b.log.
            if (!target.EndsWith("\\")) { target += "\\"; }

            target += "Logging\\";

            string fileName = _appName + ".log";

            int pos = 0;
            while (pos != -1)
            {
                pos = fileName.IndexOf("\\");

                if (pos != -1)
                {
                    target = target + fileName.Substring(0, pos) + "\\";
                    fileName = fileName.Substring(pos + 1);
                }
            }

            if (!FoldersFunctions.Exists(target))
            {
                FoldersFunctions.Create(target);
            }
            // FileMode.Create truncates an existing log, which is why previous records are
            // lost on each start.
            FileStream fileStream = File.Open(target + fileName, FileMode.Create);
            m_streamWriter = new StreamWriter(fileStream, Encoding.UTF8);
            // AutoFlush writes every line straight to disk, so the log survives a crash at the
            // cost of speed.
            m_streamWriter.AutoFlush = true;
        }

        #endregion C'Tor

        #region Override Methods

        /// <summary>
        /// Write
        /// </summary>
        public void Write(string message)
        {
            if (m_streamWriter != null)
            {
                m_streamWriter.Write(message);
            }
        }

        /// <summary>
        /// Write Line
        /// </summary>
        public void WriteLine(string message)
        {
            if (m_streamWriter != null)
            {
                m_streamWriter.WriteLine(message);
            }
        }

        /// <summary>
        /// Dispose
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (m_streamWriter != null)
            {
                m_streamWriter.Flush();
                m_streamWriter.Dispose();
                m_streamWriter = null;
            }
        }

        /// <summary>
        /// Close
        /// </summary>
        public void Close()
        {
            if (m_streamWriter != null)
            {
                m_streamWriter.Flush();
                // The writer field is not cleared here. The Tracer sets its listener reference to
                // null after calling Close.
                m_streamWriter.Dispose();
            }
        }

        /// <summary>
        /// Flush
        /// </summary>
        public void Flush()
        {
            if (m_streamWriter != null)
            {
                m_streamWriter.Flush();
            }
        }

        #endregion Override Methods
    }
}
