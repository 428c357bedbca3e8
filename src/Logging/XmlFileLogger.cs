/*
 * Buffers XML fragments from any thread and writes them to rotating UTF-16 log files through two
 * background tasks. Producer calls (StartDocument, StartElement, AddObject, CloseElement,
 * EndDocument) append indented lines to m_tempList under its spin lock. A copy task moves those
 * lines into m_resultList together with a snapshot of the open and closing element stacks. A
 * writer task turns that list into bytes and writes them in chunks of up to 4096 bytes to a file
 * whose name ends in "_inUse". On a day change, a time or size limit or a failed write, the old
 * file is closed with the snapshot's closing tags and renamed without the suffix, and the next
 * starts with the header and the still-open start tags. Dispose only raises a flag: the copy task
 * copies once more, the writer drains and closes its file, and LoggerDisposedEvent reports the
 * end.
 */
using caltatra.UwpDevTools.Files;
using caltatra.UwpDevTools.Folders;
using caltatra.UwpDevTools.HostControl.Visualization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using Windows.Storage;

namespace caltatra.UwpDevTools.Logging
{
    /// <summary>
    /// The settings below are read by the writer thread on its loop passes and whenever it opens a
    /// new file, not only when logging starts.
    /// </summary>
    public class XmlFileLogger
    {

        #region Settings variables

        /// <summary>
        /// Defines max file size in bytes
        /// </summary>
        public int File_MAXLENGTH = 0;

        /// <summary>
        /// Defines max size of the logging storage folder
        /// </summary>
        public ulong Folder_MAXSIZE = 0;

        /// <summary>
        /// If max size of Folder_MAXSIZE is reached, does it overwrite the oldest file?
        /// </summary>
        public bool Folder_OverwriteWhenFull = false;

        /// <summary>
        /// Defines max time of single file, after this time a new file is created (if not set 0).
        /// </summary>
        public TimeSpan FileMaxTimeDuration = TimeSpan.FromSeconds(0);

        /// <summary>
        /// Selected path for saving files.
        /// </summary>
        public string SelectedPath = @"\log\";

        /// <summary>
        /// Relative path of the Universal Windows App. It means that logging files are usually saved in: 
        /// C:/Users/<Username>/AppData/Local/Packages/<UWA_Package_name_hash>/LocalState/
        /// </summary>
        public bool IsLocalRelativePath = true;

        /// <summary>
        /// Defines whether to log to an external or local storage drive
        /// </summary>
        public bool LogToExternalDrive = false;

        /// <summary>
        /// Writing tasks are halted for "ThreadIdleTime_ms" milliseconds when no data to log is available and then checked for new data. This is for the reason of low CPU usage.
        /// </summary>
        public int ThreadIdleTime_ms = 1000;

        /// <summary>
        /// Checks whether log data folder will be created new for each different day.
        /// </summary>
        public bool FolderNewEachDay = false;

        /// <summary>
        /// File name of logging file. For example if set to "Log_{0}" the file name will be "Log_{0}_20211204T100212.xml"
        /// </summary>
        public string FileNameStrFormat = "log_{0}";

        /// <summary>
        /// Format of the file timestamp. For example if set to "yyyyMMdd'T'HHmmss" this will generate "20211204T100212"
        /// </summary>
        public string FileDateTimeStrFormat = "yyyy_MM_dd__HH_mm_ss";

        /// <summary>
        /// Extension of saved file
        /// </summary>
        public string FileExtension = ".xml";

        /// <summary>
        /// Name of the root XML document
        /// </summary>
        public string DocumentName = "NewDocument";

        /// <summary>
        /// If enabled, the LED will blink when the data is written to file
        /// </summary>
        public bool LedBlinkWhenWritten = false;

        /// <summary>
        /// If enabled, the LED will be on whenever there is data to write
        /// </summary>
        public bool LedOnWhenDataToWrite = false;

        /// <summary>
        /// Defines selected LED
        /// </summary>
        public LEDControl.LEDs LED = LEDControl.LEDs.LEDRed;

        /// <summary>
        /// Serialized by GeneralInfoLine when set; left null, that property yields an empty string.
        /// </summary>
        public  DataStructures.GeneralProgramInformation GeneralInfo = null;

        #endregion Settings variables

        #region Private defined variables

        /// <summary>
        /// Non-null once StartThreads has created the writer task, which makes later StartThreads
        /// calls return false.
        /// </summary>
        private Task m_WritingTask = null;
        /// <summary>
        /// Kept so the writer thread can wait for the copy thread's last pass during disposal.
        /// </summary>
        private Task m_CopyingTask = null;
        /// <summary>
        /// Set only after both tasks were created; AddObject and StartLogging check it so the
        /// threads start once.
        /// </summary>
        private bool m_started = false;
        /// <summary>
        /// One-way flag: set by Dispose, never cleared, polled by both threads, and checked by the
        /// producer methods, which then skip their list updates.
        /// </summary>
        internal volatile bool m_dispose = false;
        /// <summary>
        /// The current output file; its Length is compared with File_MAXLENGTH after each written
        /// chunk.
        /// </summary>
        private FileStream m_fileStream = null;
        /// <summary>
        /// Writes raw bytes, so the text encoding is fixed by the Encoding.Unicode calls that build
        /// them.
        /// </summary>
        private BinaryWriter m_fileWriter = null;
        /// <summary>
        /// Result of the last SetNewWriter; while false, pulled data stays in the writer's byte
        /// buffer instead of being written.
        /// </summary>
        private bool m_writeActive = false;
        /// <summary>
        /// When the current file was opened, measured against FileMaxTimeDuration.
        /// </summary>
        private DateTime m_fileStartTime_UTC;
        /// <summary>
        /// Full name of the open file including its "_inUse" suffix; RenameCurrentFile strips the
        /// suffix or deletes the file when the next file opens or the writer stops.
        /// </summary>
        private string m_lastFile_PathAndName = null;
        /// <summary>
        /// Folder for new files; in the external and app-data cases a backslash is ensured before
        /// SelectedPath is appended.
        /// </summary>
        private string m_currentLoggingPath = null;
        /// <summary>
        /// Day of month when the file was opened; a different day rotates the file when
        /// FolderNewEachDay is set.
        /// </summary>
        private int m_currentDay = 0;

        /// <summary>
        /// Start tags of the elements still open, outermost first, each already carrying its
        /// indent.
        /// </summary>
        private List<string> m_openElements = new List<string>();
        /// <summary>
        /// Matching end tags in reverse order: index 0 is the innermost, so CloseElement and
        /// EndDocument take them from the front.
        /// </summary>
        private List<string> m_closingElements = new List<string>();
        /// <summary>
        /// Built by StartDocument and written by the writer thread itself rather than queued: the
        /// start heads new files, the close ends files while the document is still open.
        /// </summary>
        private string m_documentClose;
        private string m_documentStart;
        /// <summary>
        /// Nesting depth in tabs used by GetIndent; StartElement raises it, CloseElement lowers it,
        /// EndDocument resets it to 0.
        /// </summary>
        private int m_indent = 0;
        /// <summary>
        /// Lines handed from the copy thread to the writer, guarded by m_SpinLock_ResultList.
        /// </summary>
        private List<string> m_resultList = new List<string>();
        /// <summary>
        /// Lines added by producer calls and not yet copied, guarded by m_SpinLock_TempList.
        /// </summary>
        private List<string> m_tempList = new List<string>();

        /// <summary>
        /// True between StartDocument and EndDocument; StartElement, CloseElement and EndDocument
        /// do nothing outside that span.
        /// </summary>
        private bool m_documentStarted = false;

        /// <summary>
        /// The open elements and document state as they stand after the data last moved to
        /// m_resultList; set by the copy thread under both locks, and read by the writer for the
        /// closing and opening bytes, so these match the data it takes.
        /// </summary>
        private List<string> m_resultOpenElements = new List<string>();
        private List<string> m_resultClosingElements = new List<string>();
        private bool m_resultDocumentStarted = false;

        /// <summary>
        /// Each instance has its own two locks, for its own two lists.
        /// </summary>
        private System.Threading.SpinLock m_SpinLock_TempList = new SpinLock();
        /// <summary>
        /// SpinLock is a struct, so both locks are used in place through their fields; copying one
        /// into a local or a readonly field would lock a copy. The copy thread takes the temp lock
        /// before the result lock, and no code takes them the other way round.
        /// </summary>
        private System.Threading.SpinLock m_SpinLock_ResultList = new SpinLock();

        /// <summary>
        /// Mirrors m_resultList.Count for reads without the lock; both threads set it after
        /// changing the list.
        /// </summary>
        private volatile int m_resultListCount = 0;
        private volatile int m_tempListCount = 0;
        private int m_BufferCount
        {
            get
            {
                return m_resultListCount + m_tempListCount;
            }
        }            

        public delegate void LoggerDispossed(object source);
        /// <summary>
        /// Raised once by the writer thread as its last step, so handlers run on that thread, not
        /// on the caller of Dispose.
        /// </summary>
        public event LoggerDispossed LoggerDisposedEvent;

        #endregion Private defined variables        

        /// <summary>
        /// Gets general program information line string
        /// </summary>
        private string GeneralInfoLine
        {
            get
            {
                string ret = string.Empty;
                if (GeneralInfo != null)
                {
                    Type t_type = GeneralInfo.GetType();
                    // XmlSerializer works on the runtime type, so a subclass assigned to
                    // GeneralInfo is written with its own members.
                    XmlSerializer serializer = new XmlSerializer(t_type);
                    StringWriter sw = new StringWriter();
                    XmlWriterSettings settings = new XmlWriterSettings();
                    // A StringWriter reports UTF-16, so the declaration names "utf-16" whatever is
                    // set here, which is the exact text the first Replace removes.
                    settings.Encoding = Encoding.Unicode;
                    XmlWriter writer = XmlWriter.Create(sw, settings);
                    
                    serializer.Serialize(writer, GeneralInfo);
                    string output = sw.ToString();
                    // Removes the declaration and the namespace attributes the serializer adds, so
                    // the fragment fits inside the logged document, whose root tag already
                    // declares those namespaces.
                    output = output.Replace("<?xml version=\"1.0\" encoding=\"utf-16\"?>", string.Empty);
                    output = output.Replace(" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"", string.Empty);
                    IncIndent();
                    // Indent stays at its default off, so the serialized object is one line and
                    // this single prefix indents all of it; one level below the current depth,
                    // e.g. depth 1 gives two tabs, and the depth is restored right after.
                    output = GetIndent() + output;
                    DecIndent();
                    ret = output;
                }
                return ret;
            }
        }
        
        /// <summary>
        /// Class constructor
        /// </summary>
        public XmlFileLogger()
        {
            // Leaves no document started: until StartDocument runs, StartElement, CloseElement and
            // EndDocument return at once, while AddObject still queues objects and starts the
            // threads.
            m_openElements = new List<string>();
            m_closingElements = new List<string>();
            m_resultList = new List<string>();
            m_SpinLock_TempList = new System.Threading.SpinLock();
            m_SpinLock_ResultList = new System.Threading.SpinLock();

            // Default values

            SelectedPath = @"\log\";
            IsLocalRelativePath = true;
            LogToExternalDrive = false;
            ThreadIdleTime_ms = 1000;
            File_MAXLENGTH = 0;
            Folder_MAXSIZE = 0;
            Folder_OverwriteWhenFull = false;
            FileMaxTimeDuration = TimeSpan.FromSeconds(0);
            FolderNewEachDay = false;
            FileNameStrFormat = "log_{0}";
            FileDateTimeStrFormat = "yyyy_MM_dd__HH_mm_ss";
            FileExtension = ".xml";
            DocumentName = "NewDocument";
            LedBlinkWhenWritten = false;
            LedOnWhenDataToWrite = false;
            LED = LEDControl.LEDs.LEDRed;
        }

        /// <summary>
        /// Class constructor
        /// </summary>
        /// <param name="_path">Logging file path</param>
        /// <param name="_fileNameStrFormat">Logging file name format</param>
        /// <param name="_fileExtension">Extension of logging file</param>
        /// <param name="_xmlMainTag">"Main" XML tag</param>
        public XmlFileLogger(string _path, string _fileNameStrFormat, string _fileExtension, string _xmlMainTag) : this()
        {
            SelectedPath = _path;
            // SelectedPath is then used as a full folder path rather than one under the app's
            // local data folder.
            IsLocalRelativePath = false;
            FileNameStrFormat = _fileNameStrFormat;
            FileExtension = _fileExtension;
            DocumentName = _xmlMainTag;
            // The document is opened here, but no thread runs until the first AddObject or
            // StartLogging.
            StartDocument(DocumentName);
        }
        #region Publicly used functions

        /// <summary>
        /// Disposes all logging
        /// </summary>
        public void Dispose()
        {
            // Only raises the flag and returns; the copy and writer threads finish on their own,
            // and LoggerDisposedEvent marks the point where the file is closed. If the threads
            // were never started, no file is written and the event is not raised.
            m_dispose = true;
        }

        /// <summary>
        /// Starts new XML element
        /// </summary>
        /// <param name="_elementName">Name of element (will be <"_eventElement"> and </"_eventElement">)</param>
        public void StartElement(string _elementName)
        {
            if (!m_dispose)
            {
                if (!m_documentStarted)
                    return;
                if (m_openElements == null || m_closingElements == null)
                    return;
                // Depth goes up before both tags are built, so start and end tag share one indent.
                // Example: after StartElement("a") and StartElement("b") the open list is
                // ["\t<a>", "\t\t<b>"] and the closing list ["\t\t</b>", "\t</a>"].
                this.IncIndent();
                string openElement = GetIndent() + "<" + _elementName + ">";
                string closeElement = GetIndent() + "</" + _elementName + ">";
                bool lockTaken = false;
                try
                {
                    // The two stacks change under the temp lock as well, so the copy thread's
                    // snapshot matches the lines it moves.
                    m_SpinLock_TempList.Enter(ref lockTaken);
                    this.m_openElements.Add(openElement);
                    this.m_closingElements.Insert(0, closeElement);
                    m_tempList.Add(openElement);
                }
                finally
                {
                    if (lockTaken)
                    {
                        m_SpinLock_TempList.Exit();
                    }
                }
            }
        }

        /// <summary>
        /// Closes current active element (if exists)
        /// </summary>
        public void CloseElement()
        {
            if (!m_dispose)
            {
                if (!m_documentStarted)
                    return;
                // With no element open the call does nothing, so extra calls leave the depth
                // unchanged.
                if (this.m_closingElements.Count > 0)
                {
                    bool lockTaken = false;
                    try
                    {
                        m_SpinLock_TempList.Enter(ref lockTaken);

                        // The end tag was built with the element's own indent, so it lines up with
                        // its start tag although the depth drops afterwards.
                        m_tempList.Add(m_closingElements[0]); // append closing tag to m_tempList
                        DecIndent();
                        this.m_closingElements.RemoveAt(0); // remove from closingElements list
                        this.m_openElements.RemoveAt(this.m_openElements.Count - 1); // remove from openElements list
                    }
                    finally
                    {
                        if (lockTaken)
                        {
                            m_SpinLock_TempList.Exit();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Starts new document
        /// </summary>
        /// <param name="_rootObjectName">Name of "main" XML tag</param>
        public void StartDocument(string _rootObjectName)
        {
            // DocumentName changes even when the rest of the call is skipped; the stored start and
            // close strings change only when a new document begins.
            DocumentName = _rootObjectName;
            char UnicodeByteOrderMark = '\uFEFF';
            if (!m_dispose)
            {
                // A second call while a document is open is ignored; EndDocument must come first.
                if (m_documentStarted)
                {
                    return;
                }
                bool lockTaken = false;
                try
                {
                    m_SpinLock_TempList.Enter(ref lockTaken);
                    // Lines still waiting in m_tempList for the copy thread are discarded at this
                    // point.
                    m_tempList.Clear();
                }
                finally
                {
                    if (lockTaken)
                    {
                        m_SpinLock_TempList.Exit();
                    }
                }

                // Encoding.Unicode.GetBytes adds no byte order mark itself, so the U+FEFF
                // character at the head of the text gives the file its UTF-16 little-endian mark.
                string stringToAppend = UnicodeByteOrderMark.ToString() + "<?xml version=\"1.0\" encoding=\"utf-16\"?>";
                // The header is not queued; the writer thread puts it at the head of the files it
                // opens.
                m_documentStart = stringToAppend + "\n";
                stringToAppend = "<" + _rootObjectName + " xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">";
                m_documentStart += stringToAppend;

                m_documentClose = "</" + _rootObjectName + ">";
                m_documentStarted = true;
            }
        }

        /// <summary>
        /// Closes document
        /// </summary>
        public void EndDocument()
        {
            if (!m_dispose)
            {
                if (!m_documentStarted)
                {
                    return;
                }
                bool lockTaken = false;
                try
                {
                    m_SpinLock_TempList.Enter(ref lockTaken);
                    // Open elements are closed innermost first, then the root. Example: with a and
                    // b open it queues "\t\t</b>", "\t</a>" and the root close tag.
                    foreach (var item in m_closingElements)
                    {
                        m_tempList.Add(item);
                    }
                    m_closingElements.Clear();
                    m_openElements.Clear();
                    m_indent = 0;
                    m_tempList.Add(m_documentClose);
                    // Element calls are ignored from here until StartDocument opens a new
                    // document.
                    m_documentStarted = false;
                }
                finally
                {
                    if (lockTaken)
                    {
                        m_SpinLock_TempList.Exit();
                    }
                }
            }
        }

        private void IncIndent()
        {
            m_indent++;
        }

        private void DecIndent()
        {
            m_indent--;
        }

        private string GetIndent()
        {
            // One tab per level; at depth 0 or below the result is empty. Example: depth 2 gives
            // "\t\t".
            string str = string.Empty;
            for (int i = 0; i < m_indent; i++)
            {
                str += "\t";
            }
            return str;
        }

        /// <summary>
        /// Adds object to be serialized and logged to file
        /// </summary>
        /// <param name="obj"></param>
        public void AddObject(object obj)
        {
            // The first call starts the copy and writer threads; later calls only queue.
            if (!m_started)
            {
                StartLogging();
            }
            // obj must not be null, since its runtime type is read first, and that type must be
            // one XmlSerializer accepts; its exceptions reach the caller.
            Type t_type = obj.GetType();
            XmlSerializer serializer = new XmlSerializer(t_type);
            StringWriter sw = new StringWriter();
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Encoding = Encoding.Unicode;
            XmlWriter writer = XmlWriter.Create(sw, settings);
            // Serialization runs outside the lock, so the temp lock is held only for the Add.
            serializer.Serialize(writer, obj);
            string output = sw.ToString();
            output = output.Replace("<?xml version=\"1.0\" encoding=\"utf-16\"?>", string.Empty);
            output = output.Replace(" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"", string.Empty);
            // Same one-level-deeper indent as GeneralInfoLine, which places the object inside the
            // innermost open element.
            IncIndent();

            output = GetIndent() + output;
            DecIndent();
            // After Dispose the serialized text is discarded rather than queued.
            if (!m_dispose)
            {
                bool lockTaken = false;
                try
                {
                    m_SpinLock_TempList.Enter(ref lockTaken);
                    m_tempList.Add(output);
                }
                finally
                {
                    if (lockTaken)
                    {
                        m_SpinLock_TempList.Exit();
                    }
                }
            }
        }
        #endregion Publicly used functions

        #region Private functions

        private byte[] GetStartingBytes()
        {
            // Head of a rotated file: the document header, then every start tag still open in the
            // last copied snapshot, one per line, so the file resumes the nesting where the
            // previous file stopped. The writer calls it under the result lock.
            string openingResult = string.Empty;
            openingResult += m_documentStart;
            openingResult += "\n";
            foreach (var item in m_resultOpenElements)
            {
                openingResult += item + "\n";
            }
            return Encoding.Unicode.GetBytes(openingResult);
        }
        private byte[] GetEndingBytes()
        {
            // An empty result list yields null, which the writer treats as having no closing
            // bytes.
            if (m_resultList.Count <= 0)
            {
                return null;
            }

            List<string> listToClose = new List<string>();
            // End tags come innermost first. Example: with a and b open and the document still
            // open, a root named Root gives "\t\t</b>\n\t</a>\n</Root>\n".
            foreach (var item in m_resultClosingElements)
            {
                listToClose.Add(item);
            }
            // A document closed by EndDocument already holds its closing tag.
            if (m_resultDocumentStarted)
                listToClose.Add(m_documentClose);
            string closingResult = string.Empty;
            foreach (var item in listToClose)
            {
                closingResult += item + "\n";
            }
            return Encoding.Unicode.GetBytes(closingResult);
        }


        private string GetResult()
        {
            // Each queued entry ends with a newline, so entries land in the file one per line.
            string result = string.Empty;
            foreach (var item in m_resultList)
            {
                result += item + "\n";
            }
            return result;
        }

        private byte[] GetBytes()
        {
            // UTF-16 little-endian without a byte order mark; the mark comes only from the
            // document header.
            return Encoding.Unicode.GetBytes(GetResult());
        }

        /// <summary>
        /// Starts the logging process
        /// </summary>
        public void StartLogging()
        {
            if (!m_dispose)
            {
                // The threads start once; calls after Dispose or after a first start do nothing.
                if (!m_started)
                {                   
                    StartThreads();
                }
            }
        }

        /// <summary>
        /// Sets new logging writer.
        /// This functions starts new logging file.
        /// Depending on settins the new logging file can be created for each day
        /// The final drain also uses it after Dispose.
        /// </summary>
        /// <returns></returns>
        private bool SetNewWriter(bool _previousFileWritten)
        {            
            // The outer try turns any exception in the cleanup, folder or naming steps into false,
            // which the writer thread treats as no file open and retries later.
            try
            {
                try
                {
                    // Disposing the BinaryWriter also closes the FileStream it wraps, which must
                    // happen before the file can be renamed or deleted.
                    m_fileWriter?.Dispose();
                }
                catch
                { }
                // The previous file loses its "_inUse" suffix if anything reached it and is
                // deleted otherwise; on success the name is cleared so it is not handled twice.
                if (RenameCurrentFile(_previousFileWritten, m_lastFile_PathAndName))
                {
                    m_lastFile_PathAndName = null;
                }

                if (LogToExternalDrive)
                {
                    // External logging goes to SelectedPath under the removable storage root; with
                    // no such drive no file is opened.
                    StorageFolder ExternalDrive = SpecialFolders.RemovableRoot;
                    if (ExternalDrive == null)
                        return false;
                    if (!FoldersFunctions.Exists(SelectedPath, ExternalDrive))
                    {
                        // External folder doesn't exist, and can't be created
                        if (!FoldersFunctions.Create(SelectedPath, ExternalDrive))
                        {
                            return false;
                        }
                    }
                    // The path is rebuilt from the drive on each new file, so it follows whatever
                    // drive is present at that moment.
                    m_currentLoggingPath = ExternalDrive.Path;
                    if (!m_currentLoggingPath.EndsWith("\\"))
                    {
                        m_currentLoggingPath += "\\";
                    }
                    m_currentLoggingPath += SelectedPath;
                }
                else
                {
                    // Without the app-relative setting, SelectedPath is used as it stands as the
                    // folder path.
                    if (!IsLocalRelativePath)
                    {
                        if (!FoldersFunctions.Exists(SelectedPath))
                        {
                            if (!FoldersFunctions.Create(SelectedPath))
                            {
                                return false;
                            }
                        }
                        m_currentLoggingPath = SelectedPath;
                    }
                    else
                    {
                        StorageFolder appData = SpecialFolders.ApplicationData;
                        if (appData == null)
                            return false;
                        if (!FoldersFunctions.Exists(SelectedPath, appData))
                        {
                            if (!FoldersFunctions.Create(SelectedPath, appData))
                            {
                                return false;
                            }
                        }
                        m_currentLoggingPath = appData.Path;
                        if (!m_currentLoggingPath.EndsWith("\\"))
                        {
                            m_currentLoggingPath += "\\";
                        }
                        m_currentLoggingPath += SelectedPath;
                    }
                }


                // Check if necessary to clean oldest logs
                if (Folder_MAXSIZE > 0)
                {
                    // The limit is checked once per new file, so the folder can grow past it while
                    // a file is being written. At exactly the limit the block is entered but the
                    // loop below does not run, and the file is still created.
                    if (FoldersFunctions.GetDirectorySizeSync(m_currentLoggingPath) >= Folder_MAXSIZE)
                    {
                        // Without overwrite, a full folder means no new file, and the writer keeps
                        // retrying.
                        if (Folder_OverwriteWhenFull)
                        {
                            // Deletes one file per pass and measures the folder again, until it is
                            // at or below the limit. Names are compared as text, so with the
                            // default name and time formats the first sorted name is the oldest
                            // file.
                            while (FoldersFunctions.GetDirectorySizeSync(m_currentLoggingPath) > Folder_MAXSIZE)
                            {
                                // Stopping here during shutdown means no file is opened.
                                if (m_dispose)
                                {
                                    return false;
                                }
                                List<string> tempList = new List<string>();
                                if (FolderNewEachDay)
                                {
                                    // Date folders are named yyyy_MM_dd, so sorting puts the
                                    // oldest day first; its first log file by name is deleted, or
                                    // the whole folder once it holds none.
                                    List<string> dateDirectories = FoldersFunctions.GetDirectoryNamesSync(m_currentLoggingPath);
                                    dateDirectories.Sort();
                                    if (dateDirectories.Count > 0)
                                    {
                                        string oldestDir = dateDirectories[0];
                                        tempList.AddRange(caltatra.UwpDevTools.Files.FilesFunctions.GetFileNames(m_currentLoggingPath + oldestDir, "*" + FileExtension, false));
                                        tempList.Sort();
                                        if (tempList.Count > 0)
                                        {
                                            File.Delete(m_currentLoggingPath + oldestDir + "\\" + tempList[0]);
                                        }
                                        else
                                        {
                                            Directory.Delete(m_currentLoggingPath + oldestDir, true);
                                        }
                                    }
                                    else
                                    {
                                        // With no date folders, the first file of any extension
                                        // directly in the log folder is deleted; with none left
                                        // while still over the limit, the attempt stops.
                                        tempList.AddRange(caltatra.UwpDevTools.Files.FilesFunctions.GetFileNames(m_currentLoggingPath, "*.*", false));
                                        tempList.Sort();
                                        if (tempList.Count > 0)
                                        {
                                            File.Delete(m_currentLoggingPath + tempList[0]);
                                        }
                                        else
                                        {
                                            return false;
                                        }
                                    }
                                }
                                else
                                {
                                    tempList.AddRange(caltatra.UwpDevTools.Files.FilesFunctions.GetFileNames(m_currentLoggingPath, "*" + FileExtension, false));
                                    tempList.Sort();
                                    if (tempList.Count > 0)
                                    {
                                        File.Delete(m_currentLoggingPath + tempList[0]);
                                    }
                                    else
                                    {
                                        // Nothing of this log's own is left to delete, so the
                                        // folder counts as full.
                                        return false;
                                    }
                                }
                            }
                        }
                        else
                        {
                            return false;
                        }
                    }
                }

                // Create new logging file
                DateTime now = DateTime.Now;
                // Stored for the FolderNewEachDay check in the writer loop.
                m_currentDay = now.Day;
                string fileNamePathWithDate;
                if (FolderNewEachDay)
                {
                    string foldernameWithDate = m_currentLoggingPath + $"{now.ToString("yyyy_MM_dd")}\\";
                    if (!FoldersFunctions.Exists(foldernameWithDate))
                    {
                        // The result is not checked; a failed create shows up as the FileStream
                        // failure below.
                        FoldersFunctions.Create(foldernameWithDate);
                    }
                    // The timestamp enters through the {0} in FileNameStrFormat, then come the
                    // extension and the "_inUse" suffix; with the defaults this gives
                    // log_<timestamp>.xml_inUse inside the folder for the day.
                    fileNamePathWithDate = foldernameWithDate + string.Format(FileNameStrFormat + FileExtension, now.ToString(FileDateTimeStrFormat)) + "_inUse";
                }
                else
                {
                    fileNamePathWithDate = m_currentLoggingPath + string.Format(FileNameStrFormat + FileExtension, DateTime.Now.ToString(FileDateTimeStrFormat)) + "_inUse";
                }
                // A name already taken (two new files within one step of the time format) gets
                // a number before its extension.
                string takenName = fileNamePathWithDate;
                // Both the in-use name and the finished name count as taken. Example: if
                // log_T.xml_inUse or log_T.xml exists, log_T_1.xml_inUse is tried, then
                // log_T_2.xml_inUse; the number goes into the first name each time, so suffixes do
                // not pile up.
                for (int n = 1; File.Exists(fileNamePathWithDate) || File.Exists(fileNamePathWithDate.Substring(0, fileNamePathWithDate.LastIndexOf("_inUse"))); n++)
                    fileNamePathWithDate = takenName.Insert(takenName.LastIndexOf(FileExtension + "_inUse"), "_" + n);
                // If the new file cannot be created, any leftover file is removed
                // and the caller retries later.
                try
                {
                    m_fileStream = new FileStream(fileNamePathWithDate, FileMode.Create);
                }
                catch (Exception)
                {
                    if (FilesFunctions.Exists(fileNamePathWithDate))
                    {
                        File.Delete(fileNamePathWithDate);
                    }
                    return false;
                }
                // Remembered so the next SetNewWriter or the final drain can rename or delete this
                // file.
                m_lastFile_PathAndName = fileNamePathWithDate;
                m_fileWriter = new BinaryWriter(m_fileStream);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Renames file with unique setting
        /// </summary>
        /// <param name="_previousFileWritten"></param>
        private void RenameCurrentFile(bool _previousFileWritten)
        {
            if (m_fileStream != null)
            {
                try
                {
                    if (_previousFileWritten)
                    {
                        string filename = m_fileStream.Name;
                        if (!File.Exists(filename))
                        {
                            return;
                        }
                        File.Move(filename, filename.Substring(0, filename.LastIndexOf("_inUse")));
                    }
                    else
                    {
                        if (File.Exists(m_fileStream.Name))
                        {
                            File.Delete(m_fileStream.Name);
                        }
                    }
                }
                catch
                { }
            }
        }

        /// <summary>
        /// Renames file with unique setting
        /// </summary>
        /// <param name="_previousFileWritten"></param>
        /// <param name="_fileNameToRename"></param>
        /// <returns></returns>
        private bool RenameCurrentFile(bool _previousFileWritten, string _fileNameToRename)
        {
            // A null name means no file is pending, and false is returned.
            if (_fileNameToRename != null)
            {
                try
                {
                    if (_previousFileWritten)
                    {
                        // A file that no longer exists is left alone and reported as false.
                        if (!FilesFunctions.Exists(_fileNameToRename))
                        {
                            return false;
                        }
                        // Cuts the name at the last "_inUse", so the finished file ends with its
                        // extension, e.g. log_T.xml_inUse becomes log_T.xml.
                        File.Move(_fileNameToRename, _fileNameToRename.Substring(0, _fileNameToRename.LastIndexOf("_inUse")));
                    }
                    else
                    {
                        // Nothing was written, so the file is removed instead of kept empty.
                        if (FilesFunctions.Exists(m_fileStream.Name))
                        {
                            File.Delete(m_fileStream.Name);
                        }
                    }
                    return true;
                }
                catch
                { }
            }
            // Any failure also returns false; SetNewWriter then keeps the old name until a newly
            // opened file replaces it.
            return false;
        }

        /// <summary>
        /// Start all threads for logging
        /// </summary>
        /// <returns></returns>
        private bool StartThreads()
        {
            if (!m_dispose)
            {
                // An existing writer task means the threads were already started, and false is
                // returned.
                if (m_WritingTask != null)
                {
                    return false;
                }
                else
                {
                    try
                    {
                        // LongRunning hints the scheduler to give each loop its own thread, since
                        // both run until disposal.
                        this.m_WritingTask = Task.Factory.StartNew(() =>
                        {
                            Thread_SaveFileLogging();
                        }, TaskCreationOptions.LongRunning);
                        m_CopyingTask = Task.Factory.StartNew(() =>
                        {
                            Thread_CopyLists();
                        }, TaskCreationOptions.LongRunning);
                        // Set only once both tasks were created.
                        m_started = true;
                    }
                    catch
                    {
                        return false;
                    }
                    return true;
                }
            }
            else
            {
                return false;
            }
        }


        /// <summary>
        /// This thread moves items from m_tempList, where the public methods add them, to
        /// m_resultList, which the writer reads. Producers therefore only ever wait on the temp
        /// lock. After Dispose it copies once more, so what was added before it reaches the
        /// writer, and ends.
        /// </summary>
        private void Thread_CopyLists()
        {
            bool exitThread = false;
            bool newData = false;
            while (!exitThread)
            {
                // The flag is read before copying, so the pass that sees it still moves what was
                // queued and then ends.
                if (m_dispose)
                {
                    exitThread = true;
                }
                newData = false;
                bool lockTakenTemp = false;
                try
                {
                    // TryEnter does not wait: if a producer holds the lock, this pass copies
                    // nothing and the thread sleeps 10 ms.
                    m_SpinLock_TempList.TryEnter(ref lockTakenTemp);
                    if (lockTakenTemp)
                    {
                        if (m_tempList.Count > 0)
                        {
                            bool lockTakenResult = false;
                            try
                            {
                                // The result lock is taken inside the temp lock, so the writer
                                // never sees the new lines without the matching stack snapshot.
                                m_SpinLock_ResultList.Enter(ref lockTakenResult);
                                m_resultList.AddRange(m_tempList);
                                m_resultListCount = m_resultList.Count;
                                // The stacks are copied into new lists, so later producer changes
                                // do not alter what the writer reads.
                                m_resultOpenElements = new List<string>(m_openElements);
                                m_resultClosingElements = new List<string>(m_closingElements);
                                m_resultDocumentStarted = m_documentStarted;
                            }
                            finally
                            {
                                if (lockTakenResult)
                                {
                                    m_SpinLock_ResultList.Exit();
                                }
                            }
                            // Clearing under the temp lock means no line is both moved and kept.
                            m_tempList.Clear();
                            // Releases the memory a large batch left behind.
                            m_tempList.TrimExcess();

                            newData = true;
                        }
                    }
                }
                finally
                {
                    if (lockTakenTemp)
                    {
                        m_SpinLock_TempList.Exit();
                    }
                }

                if (exitThread)
                {
                    break;
                }

                // After a copy the thread waits 50 ms so more lines gather for the next one; with
                // nothing to copy it polls every 10 ms.
                if (newData)
                {
                    ThreadFunctions.Sleep(50);
                }
                else
                {
                    ThreadFunctions.Sleep(10);
                }
            }
        }

        /// <summary>
        /// Save the logged data to an XML file, by appending data to the last opened file.
        /// </summary>
        private void Thread_SaveFileLogging()
        {
            DateTime currTime;
            // Bytes taken from m_resultList and not yet written; they survive a failed file open
            // and move on to the next file.
            List<byte> temp_bytesList = new List<byte>();
            // Upper bound on bytes written per pass, so a large backlog is written in steps
            // between the rotation checks and new pulls.
            int writeChunkSize = 4096;
            // Closing and opening bytes from the last pull; a rotation ends the old file with the
            // closing bytes and starts the new one with the opening bytes, so both describe the
            // same nesting.
            byte[] closingTag_bytes = null;
            byte[] fileOpening_bytes = null;
            // Requests a new file on the next pass; it starts false, so the first file is opened
            // only once data is waiting or the day changes.
            bool recreateFileWriter = false;
            // Whether the open file got any bytes, which decides whether SetNewWriter renames it
            // or deletes it.
            bool previousFileWritten = false;

            // A failing write is tried once plus up to ten retries before it is given up.
            int currentRetryWriteAgainAttempt = 0;
            int maximumRetryWriteAgainAttempt = 10;

            m_fileStartTime_UTC = DateTime.UtcNow;
            m_currentDay = DateTime.Now.Day;
            if (LedBlinkWhenWritten)
            {
                LEDControl.BlinkLED(LED);
            }
            // True until the first file is opened; that file has no earlier file to close and
            // opens with the plain header.
            bool firstFileSet = true;
            bool exitThread = false;

            while (!exitThread)
            {
                if (recreateFileWriter)
                {
                    // Before the first file there is no old file to end.
                    if (!firstFileSet)
                    {
                        if (closingTag_bytes != null)
                        {
                            // Pending bytes and the closing tags go out in one write, ending the
                            // old file as a closed document.
                            temp_bytesList.AddRange(closingTag_bytes);
                        }
                        currentRetryWriteAgainAttempt = 0;

                        if (temp_bytesList.Count > 0)
                        {
                            bool writingFinished = false;
                            while (!writingFinished)
                            {
                                if (m_fileWriter == null)
                                {
                                    break;
                                }
                                try
                                {
                                    m_fileWriter.Write(temp_bytesList.ToArray());
                                    m_fileWriter.Flush();
                                    writingFinished = true;
                                }
                                catch (Exception)
                                {
                                    currentRetryWriteAgainAttempt++;
                                    ThreadFunctions.Sleep(500);
                                    // After eleven failed writes, about 5.5 s of waiting in all,
                                    // the loop ends and the bytes are cleared below without being
                                    // written.
                                    if (currentRetryWriteAgainAttempt > maximumRetryWriteAgainAttempt)
                                    {
                                        break;
                                    }
                                }
                            }
                            temp_bytesList.Clear();
                            temp_bytesList.TrimExcess();
                        }
                    }

                    // Closes the old file, renaming it if something reached it, and opens the
                    // next; the flag then starts over for the new file.
                    m_writeActive = SetNewWriter(previousFileWritten);
                    previousFileWritten = false;
                    if (!m_writeActive)
                    {
                        // If no file can be opened, for example because storage is missing or
                        // the folder is full without overwrite, the loop retries every second
                        // and keeps the data in temp_bytesList; once disposed it ends.
                        exitThread = m_dispose;
                        ThreadFunctions.Sleep(1000);
                        continue;
                    }
                    // Restarts the FileMaxTimeDuration clock for the new file.
                    m_fileStartTime_UTC = DateTime.UtcNow;
                    ThreadFunctions.Sleep(100);
                    // Null only before any data was pulled; the new file then starts empty.
                    if (fileOpening_bytes != null)
                    {
                        currentRetryWriteAgainAttempt = 0;
                        bool previousFileWrite_Finished = false;
                        while (!previousFileWrite_Finished)
                        {
                            if (m_fileWriter == null)
                            {
                                break;
                            }
                            try
                            {
                                // The first file's batch holds the start tags itself, so it
                                // opens with the document start only.
                                m_fileWriter.Write(firstFileSet ? Encoding.Unicode.GetBytes(m_documentStart + "\n") : fileOpening_bytes);
                                m_fileWriter.Flush();
                                previousFileWrite_Finished = true;
                                // Once the header is in, the file counts as written and is kept at
                                // its next rotation even without data.
                                previousFileWritten = true;
                            }
                            catch (Exception)
                            {
                                currentRetryWriteAgainAttempt++;
                                ThreadFunctions.Sleep(500);
                                if (currentRetryWriteAgainAttempt > maximumRetryWriteAgainAttempt)
                                {
                                    break;
                                }
                            }
                        }
                    }
                    if (firstFileSet)
                    {
                        firstFileSet = false;
                    }
                    // The pass ends here so the checks below run against the new file.
                    recreateFileWriter = false;
                    continue;
                }

                if (FolderNewEachDay)
                {
                    // Only the day of month is compared with the one stored when the file opened.
                    if (m_currentDay != DateTime.Now.Day)
                    {
                        recreateFileWriter = true;
                        continue;
                    }
                }
                // Data pulled while no file is open triggers a new open attempt after 500 ms; this
                // is how the first file is usually opened.
                if(!m_writeActive && !m_dispose && temp_bytesList.Count > 0)
                {
                    recreateFileWriter = true;
                    ThreadFunctions.Sleep(500);
                    continue;
                }

                if (FileMaxTimeDuration.TotalSeconds > 0)
                {
                    // A zero duration disables this. Example: with one hour, the first pass more
                    // than an hour after the file opened rotates it, even when nothing new
                    // arrived.
                    if (DateTime.UtcNow - m_fileStartTime_UTC > FileMaxTimeDuration)
                    {
                        recreateFileWriter = true;
                        continue;
                    }
                }

                bool lockTaken = false;
                // Once disposed, the copy thread's last copy is waited for, so this pull is the
                // last one.
                bool disposing = m_dispose;
                if (disposing) m_CopyingTask?.Wait();
                try
                {
                    m_SpinLock_ResultList.Enter(ref lockTaken);
                    if (m_resultList.Count > 0)
                    {
                        try
                        {
                            // Closing and opening bytes come from the same snapshot as the data,
                            // taken by the copy thread under both locks.
                            closingTag_bytes = GetEndingBytes();
                            fileOpening_bytes = GetStartingBytes();
                            // The data goes in only once both are built, so a failure leaves it
                            // for the next pass without taking it twice.
                            temp_bytesList.AddRange(GetBytes());
                            m_resultList.Clear();
                            temp_bytesList.TrimExcess();
                            m_resultList.TrimExcess();
                            // The list is empty now, and the count mirrors that for readers
                            // outside the lock.
                            m_resultListCount = m_resultList.Count;
                        }
                        catch
                        { }
                    }
                }
                finally
                {
                    if (lockTaken)
                    {
                        m_SpinLock_ResultList.Exit();
                    }
                }

                // During shutdown the loop ends after this last pull; the remaining bytes are
                // written after the loop.
                if (disposing)
                {
                    break;
                }

                if (LedOnWhenDataToWrite)
                {
                    if (temp_bytesList.Count > 0)
                    {
                        LEDControl.TurnLEDon(LED);
                    }
                }

                if (m_writeActive && temp_bytesList.Count > 0)
                {
                    try
                    {
                        // One chunk per pass. Example: 10000 pending bytes go out as 4096, 4096
                        // and 1808 over three passes, with the checks and a pull in between.
                        if (temp_bytesList.Count > writeChunkSize)
                        {
                            m_fileWriter.Write(temp_bytesList.GetRange(0, writeChunkSize).ToArray());
                            m_fileWriter.Flush();
                            // Bytes are removed only after Write and Flush succeed, so a failed
                            // write leaves them for the next file.
                            temp_bytesList.RemoveRange(0, writeChunkSize);
                        }
                        else
                        {
                            m_fileWriter.Write(temp_bytesList.ToArray());
                            m_fileWriter.Flush();

                            temp_bytesList.Clear();
                        }
                        if (!previousFileWritten)
                        {
                            previousFileWritten = true;
                        }
                        temp_bytesList.TrimExcess();
                        // Each LED option adds 200 ms of sleep per chunk, so with both enabled a
                        // chunk takes at least 400 ms.
                        if (LedBlinkWhenWritten)
                        {
                            LEDControl.BlinkLED(LED);
                            ThreadFunctions.Sleep(200);
                        }
                        if (LedOnWhenDataToWrite)
                        {
                            LEDControl.TurnLEDoff(LED);
                            ThreadFunctions.Sleep(50);
                            LEDControl.TurnLEDon(LED);
                            ThreadFunctions.Sleep(150);
                        }

                        if (File_MAXLENGTH > 0)
                        {
                            // Checked after the write, so a file can pass the limit by up to one
                            // chunk, plus its closing tags at rotation.
                            if (m_fileStream.Length > File_MAXLENGTH)
                            {
                                recreateFileWriter = true;
                            }
                        }
                        // Goes straight to the next pass without idling while data remains.
                        continue;
                    }
                    catch (Exception)
                    {
                        // A failed write outside shutdown rotates to a new file; during shutdown
                        // the loop goes on to its last pull.
                        if (!m_dispose)
                        {
                            recreateFileWriter = true;
                            continue;
                        }
                    }
                }
                else
                {
                    // Idle branch: nothing pending, or no file open.
                    currTime = DateTime.Now;
                    // A buffer whose capacity grew past 1000 bytes is shrunk while idle.
                    if (temp_bytesList.Capacity > 1000)
                    {
                        temp_bytesList.TrimExcess();
                    }
                    if (LedOnWhenDataToWrite)
                    {
                        if (temp_bytesList.Count == 0)
                        {
                            LEDControl.TurnLEDoff(LED);
                        }
                    }
                    // Waits ThreadIdleTime_ms, in 100 ms sleeps while at least 500 ms remain and
                    // 10 ms sleeps after that, ending early once disposed. Example: with 1000 ms,
                    // roughly the first half passes in 100 ms steps.
                    while ((DateTime.Now - currTime).TotalMilliseconds < ThreadIdleTime_ms)
                    {
                        if (ThreadIdleTime_ms - (DateTime.Now - currTime).TotalMilliseconds >= 500)
                        {
                            ThreadFunctions.Sleep(100);
                        }
                        else
                        {
                            ThreadFunctions.Sleep(10);
                        }
                        if (m_dispose)
                        {
                            break;
                        }
                    }
                    if (writeChunkSize > 4096)
                    {
                        writeChunkSize = 4096;
                    }
                    continue;
                }
            }
            // Cleaning variables when forcing to close logging thread; what is pending when no
            // file is open yet goes to a new one.
            if (m_fileWriter == null && temp_bytesList.Count > 0)
            {
                // Opened as a first file with no earlier one to rename, so the plain header goes
                // in front of the pending bytes, as for the first file in the loop.
                m_writeActive = SetNewWriter(false);
                temp_bytesList.InsertRange(0, Encoding.Unicode.GetBytes(m_documentStart + "\n"));
            }
            if (m_fileWriter != null)
            {
                // When the last open failed, the pending bytes are not written.
                if (m_writeActive)
                {
                    currentRetryWriteAgainAttempt = 0;
                    bool AnotherFileWritingFinished = false;
                    if (closingTag_bytes != null)
                    {
                        // The last pull's closing bytes end the file, closing the nesting that was
                        // open at disposal.
                        temp_bytesList.AddRange(closingTag_bytes);
                    }
                    while (!AnotherFileWritingFinished)
                    {
                        try
                        {
                            // Same chunking as in the loop, but without a pause between failed
                            // tries; after eleven failures the rest is abandoned.
                            if (temp_bytesList.Count > writeChunkSize)
                            {
                                m_fileWriter.Write(temp_bytesList.GetRange(0, writeChunkSize).ToArray());
                                m_fileWriter.Flush();
                                temp_bytesList.RemoveRange(0, writeChunkSize);
                            }
                            else
                            {
                                m_fileWriter.Write(temp_bytesList.ToArray());
                                m_fileWriter.Flush();
                                temp_bytesList.Clear();
                                AnotherFileWritingFinished = true;
                            }
                            if (!previousFileWritten)
                            {
                                previousFileWritten = true;
                            }

                            if (LedBlinkWhenWritten)
                            {
                                LEDControl.BlinkLED(LED);
                            }
                            if (LedOnWhenDataToWrite)
                            {
                                LEDControl.TurnLEDoff(LED);
                                LEDControl.TurnLEDon(LED, TimeSpan.FromMilliseconds(50));
                            }
                        }
                        catch
                        {
                            currentRetryWriteAgainAttempt++;
                            if (currentRetryWriteAgainAttempt > maximumRetryWriteAgainAttempt)
                            {
                                break;
                            }
                        }
                    }
                }
                try
                {
                    // The writer is closed before the rename, which needs the file released.
                    m_fileWriter.Dispose();
                }
                catch
                { }
                // The final file is renamed if anything reached it, otherwise deleted.
                RenameCurrentFile(previousFileWritten, m_lastFile_PathAndName);
            }
            if (LedBlinkWhenWritten)
            {
                LEDControl.BlinkLED(LED, TimeSpan.FromMilliseconds(500));
            }
            if (LedOnWhenDataToWrite)
            {
                LEDControl.TurnLEDoff(LED);
            }

            // Raised last, after the file is closed and renamed and the LED is reset.
            LoggerDisposedEvent?.Invoke(this);
        }
        #endregion Private functions
    }
}
