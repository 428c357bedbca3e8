/*
 * Collects text lines from any thread and writes them to log files using two background tasks.
 * AddLine appends to a temp list under its own spin lock and starts the tasks on first use. A copy
 * task moves those lines into a result list, and a writer task pulls the result list into a
 * private list and writes it out through a UTF-8 StreamWriter. Each file is created with an
 * "_inUse" suffix, which is removed when the writer moves to a new file or finishes; a file that
 * got no lines is deleted instead. Dispose only raises a flag: both tasks notice it, the writer
 * drains what is left, and then LoggerDisposedEvent is raised from the writer task.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using caltatra.UwpDevTools.HostControl.Visualization;
using caltatra.UwpDevTools.Files;
using caltatra.UwpDevTools.Folders;
using caltatra.UwpDevTools.DataStructures;

using Windows.Storage;

namespace caltatra.UwpDevTools.Logging
{
    /// <summary>
    /// Public settings are plain fields that the writer task reads as it loops, so a change made
    /// after logging has started takes effect at that task's next check or with the next file.
    /// </summary>
    public class TextFileLogger
    {        
        /// <summary>
        /// Set once by StartThreads; a non-null value blocks a second start.
        /// </summary>
        Task m_WritingTask = null;
        /// <summary>
        /// Waited on by the writer after disposal, so the copy task's last pass finishes before the
        /// writer's last pull.
        /// </summary>
        Task m_CopyingTask = null;
        bool m_started = false;

        /// <summary>
        /// Set by Dispose and polled by both tasks; volatile so their loops see the change without
        /// a lock. It is never reset, so an instance cannot log again once disposed.
        /// </summary>
        internal volatile bool m_dispose = false;

        /// <summary>
        /// Stream of the file that is open now. Its Length drives size rotation, and its Name is
        /// used to delete a file that got no lines.
        /// </summary>
        FileStream m_fileStream = null;
        StreamWriter m_fileWriter = null;

        /// <summary>
        /// Holds the result of the last SetNewWriter call; the writer task writes lines only while
        /// it is true.
        /// </summary>
        bool m_writeActive = false;

        DateTime m_fileStartTime_UTC;

        /// <summary>
        /// Full path of the open file, including its "_inUse" suffix; cleared once that file has
        /// been renamed or deleted.
        /// </summary>
        string m_lastFile_PathAndName;

        /// <summary>
        /// Resolved log folder, rebuilt on every SetNewWriter call; file and folder names are
        /// appended straight onto it.
        /// </summary>
        string m_currentLoggingPath = null;

        /// <summary>
        /// Day of month when the current file was opened. It starts at 0, which no date matches, so
        /// with FolderNewEachDay the writer opens a file on its first pass even before any line
        /// arrives.
        /// </summary>
        int m_currentDay;

        public delegate void LoggerDispossed(object source);
        /// <summary>
        /// Raised once from the writer task after its final drain, so handlers run on that task's
        /// thread; it is not raised if the tasks were never started.
        /// </summary>
        public event LoggerDispossed LoggerDisposedEvent;

        /// <summary>
        /// Lines handed over by the copy task and waiting for the writer task; guarded by
        /// m_SpinLock_ResultList.
        /// </summary>
        List<string> m_resultList = new List<string>();
        /// <summary>
        /// Lines added by AddLine and not yet copied; guarded by m_SpinLock_TempList.
        /// </summary>
        List<string> m_tempList = new List<string>();

        /// <summary>
        /// Each instance has its own two locks, for its own two lists.
        /// </summary>
        SpinLock m_SpinLock_TempList;
        SpinLock m_SpinLock_ResultList;

        //******************************************************************
        // C'tor
        //******************************************************************

        public TextFileLogger() 
        {
            // SpinLock is a struct, so these fields must not be copied; Enter and Exit act on the
            // fields themselves.
            m_SpinLock_TempList = new SpinLock();
            m_SpinLock_ResultList = new SpinLock();

            // The trailing backslash matters because file names and day folders are appended to
            // the resolved path without a separator.
            SelectedPath = @"\log\";
            IsLocalRelativePath = true;
            LogToExternalDrive = false;

            ThreadIdleTime_ms = 1000;

            // Zero turns off both the file size limit and the folder size limit.
            File_MAXLENGTH = 0;
            Folder_MAXSIZE = 0;

            Folder_OverwriteWhenFull = false;

            // A zero duration turns off time-based file changes.
            FileMaxTimeDuration = TimeSpan.FromSeconds(0);
            FolderNewEachDay = false;

            // {0} receives the time formatted with FileDateTimeStrFormat and FileExtension follows
            // it, so a file is named log_, then the time, then .txt, with _inUse added while it is
            // open.
            FileNameStrFormat = "log_{0}";
            FileDateTimeStrFormat = "yyyy_MM_dd__HH_mm_ss";
            FileExtension = ".txt";

            HeaderOfEachFile = string.Empty;

            BufferOverwriteWhenFull = false;

            LedBlinkWhenWritten = false;
            LedOnWhenDataToWrite = false;
            LED = LEDControl.LEDs.LEDRed;
        }

        /// <summary>
        /// Uses _path as it stands rather than below the app data folder; the folder is created on
        /// the first file if missing and needs a trailing backslash, as the default does.
        /// </summary>
        public TextFileLogger(string _path, string _fileNameStrFormat, string _fileExtension) : this()
        {
            this.SelectedPath = _path;
            this.IsLocalRelativePath = false;
            FileNameStrFormat = _fileNameStrFormat;
            FileExtension = _fileExtension;
        }

        //******************************************************************
        // Methods
        //******************************************************************

        public void Dispose() 
        {
            // Only raises the flag. The tasks finish on their own, so lines may still be written
            // after this returns; LoggerDisposedEvent marks the point where the last file is
            // closed.
            m_dispose = true;
        }

        public void StartLogging()
        {
            if (m_dispose == false && m_started == false) 
            {
                StartThreads();
            }
        }

        public void AddLine(string _text)
        {
            // Lines added after Dispose are dropped without notice.
            if (m_dispose == false)
            {
                // The first line starts both tasks, so calling StartLogging beforehand is
                // optional.
                if (m_started == false) 
                {
                    StartLogging();
                }

                // lockTkr tells the finally block whether Enter really took the lock, so Exit is
                // never called on a lock that is not held.
                bool lockTkr = false;

                try 
                {
                    m_SpinLock_TempList.Enter(ref lockTkr);
                    m_tempList.Add(_text);
                }
                finally 
                {
                    if (lockTkr) 
                    {
                        m_SpinLock_TempList.Exit();
                    }
                }
            }
        }

        /// <summary>
        /// Drops the ten oldest lines from each list, but only when that list holds more than ten;
        /// a list of exactly ten is left whole. The two locks are taken one after the other, never
        /// together.
        /// </summary>
        internal void TryToFreeSpace() 
        {
            bool lockTkr = false;

            try 
            {
                m_SpinLock_TempList.Enter(ref lockTkr);

                if (m_tempList.Count > 10) 
                {
                    m_tempList.RemoveRange(0, 10);
                    m_tempList.TrimExcess();
                }
            }
            finally 
            {
                if (lockTkr) 
                {
                    m_SpinLock_TempList.Exit();
                }
            }

            lockTkr = false;

            try
            {
                m_SpinLock_ResultList.Enter(ref lockTkr);

                if (m_resultList.Count > 10) 
                {
                    m_resultList.RemoveRange(0, 10);
                    m_resultList.TrimExcess();
                }
            }
            finally 
            {
                if (lockTkr) 
                {
                    m_SpinLock_ResultList.Exit();
                }
            }
        }

        /// <summary>
        /// Closes the previous writer, drops or renames its file, resolves the target folder,
        /// prunes old logs if the folder is over its size limit, and opens a new "_inUse" file with
        /// the optional info block and header. Returns false, leaving the caller to retry, when any
        /// step fails or disposal cuts the folder clean-up short. The final drain also uses it
        /// after Dispose.
        /// </summary>
        bool SetNewWriter(bool _previousFileWritten) 
        {
            try
            {
                // 1. Dispose old writer

                try 
                {
                    // Disposing the writer also closes its stream, so the old file is no longer
                    // held open when it is renamed or deleted below.
                    m_fileWriter?.Dispose();
                }
                catch { }
                    
                // 2. Rename old file, if written -> remove ending _inUse

                if (RenameCurrentFile(_previousFileWritten, m_lastFile_PathAndName))
                {
                    // Cleared only when the rename or delete succeeded; otherwise the old path is
                    // kept until a new file replaces it.
                    m_lastFile_PathAndName = null;
                }

                // 3. Set Log Path

                if (this.LogToExternalDrive)
                {
                    StorageFolder removableStorage = caltatra.UwpDevTools.Folders.SpecialFolders.RemovableRoot;
                    // A null root ends this attempt with false, and the writer task retries later.
                    if (removableStorage is null)
                    {
                        return false;
                    }

                    if (!(FoldersFunctions.Exists(SelectedPath, removableStorage)))
                    {
                        if (!FoldersFunctions.Create(SelectedPath, removableStorage))
                        {
                            return false;
                        }
                    }

                    m_currentLoggingPath = removableStorage.Path;

                    // The root path gets a trailing backslash before SelectedPath is appended.
                    if (!m_currentLoggingPath.EndsWith(@"\")) m_currentLoggingPath += @"\";
                    m_currentLoggingPath += SelectedPath;
                }
                else if (!IsLocalRelativePath)                        
                {
                    if (!(FoldersFunctions.Exists(SelectedPath)))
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
                    StorageFolder appFolder = caltatra.UwpDevTools.Folders.SpecialFolders.ApplicationData;
                    if (appFolder is null)
                    {
                        return false;
                    }

                    if (!(FoldersFunctions.Exists(SelectedPath, appFolder)))
                    {
                        if (!FoldersFunctions.Create(SelectedPath, appFolder))
                        {
                            return false;
                        }
                    }

                    m_currentLoggingPath = appFolder.Path;

                    if (!m_currentLoggingPath.EndsWith(@"\")) m_currentLoggingPath += @"\";
                    m_currentLoggingPath += SelectedPath;
                }

                // 4. Check for Max Size of Folder -> Delete the oldest file

                if (Folder_MAXSIZE > 0 && FoldersFunctions.GetDirectorySizeSync(m_currentLoggingPath) >= Folder_MAXSIZE)
                {
                    // Without overwrite, a full folder just fails the attempt. No new file is
                    // opened, and the writer task keeps retrying every 500 ms while lines pile up
                    // in its list.
                    if (Folder_OverwriteWhenFull)
                    {
                        // Deletes one oldest item per pass and measures the folder again, so
                        // it stops as soon as the size is at or below Folder_MAXSIZE. The
                        // outer check uses ">=" while this loop uses ">", so a folder exactly
                        // at the limit passes without deleting anything. If nothing deletable
                        // is left, the folder counts as full and false is returned.
                        while (FoldersFunctions.GetDirectorySizeSync(m_currentLoggingPath) > Folder_MAXSIZE)
                        {
                            if (m_dispose) return false;

                            List<string> filesToCheck = new List<string>();

                            // With daily subfolders the oldest day is emptied first: its first
                            // matching file by name goes, and a day folder with no matching file
                            // left is removed whole.
                            if (FolderNewEachDay)
                            {
                                List<string> folders = FoldersFunctions.GetDirectoryNamesSync(m_currentLoggingPath);
                                // Sorting by name finds the oldest entry because the day folders
                                // and the default time format put the largest unit first, so text
                                // order matches time order.
                                folders.Sort();

                                if (folders.Count > 0)
                                {
                                    string folderStr = folders[0];
                                    filesToCheck.AddRange(FilesFunctions.GetFileNames(m_currentLoggingPath + folderStr, @"*" + FileExtension, false));
                                    filesToCheck.Sort();

                                    if (filesToCheck.Count > 0)
                                    {
                                        File.Delete(m_currentLoggingPath + folderStr + @"\" + filesToCheck[0]);
                                    }
                                    else
                                    {
                                        Directory.Delete(m_currentLoggingPath + folderStr, true);
                                    }
                                }
                                else
                                {
                                    // With no subfolder at all, any file in the root is a
                                    // candidate, whatever its extension.
                                    filesToCheck.AddRange(FilesFunctions.GetFileNames(m_currentLoggingPath, @"*.*", false));
                                    filesToCheck.Sort();

                                    if (filesToCheck.Count > 0)
                                    {
                                        File.Delete(m_currentLoggingPath + filesToCheck[0]);
                                    }
                                    else
                                    {
                                        return false;
                                    }
                                }
                            }
                            else
                            {
                                filesToCheck.AddRange(FilesFunctions.GetFileNames(m_currentLoggingPath, @"*" + FileExtension, false));
                                filesToCheck.Sort();

                                if (filesToCheck.Count > 0)
                                {
                                    File.Delete(m_currentLoggingPath + filesToCheck[0]);
                                }
                                else
                                {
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

                // Local time names the files and folders, while the age check for
                // FileMaxTimeDuration uses UTC.
                DateTime now = DateTime.Now;
                // Recorded so the writer task can compare it with today and start a new file when
                // the day changes.
                m_currentDay = now.Day;

                // 5. Create Sub-Folder (Each new day)

                string filePath;

                if (FolderNewEachDay)
                {                     
                    string subFolder = m_currentLoggingPath + string.Format(@"{0}\", now.ToString("yyyy_MM_dd"));
                    if (!FoldersFunctions.Exists(subFolder))
                    {
                        // If the folder still does not exist after this, creating the stream below
                        // throws and the attempt returns false.
                        FoldersFunctions.Create(subFolder);
                    }

                    // "_inUse" goes after the extension, so an open file never carries the
                    // finished file's name.
                    filePath = subFolder + string.Format(FileNameStrFormat + FileExtension, now.ToString(FileDateTimeStrFormat)) + @"_inUse";
                }
                else
                {
                    filePath = m_currentLoggingPath + string.Format(FileNameStrFormat + FileExtension, now.ToString(FileDateTimeStrFormat))  + @"_inUse";
                }

                // A name already taken (two new files within one step of the time format) gets
                // a number before its extension.
                string takenPath = filePath;
                // Both the open name and the finished name are checked. If log_X.txt_inUse or
                // log_X.txt exists, log_X_1.txt_inUse is tried, then log_X_2.txt_inUse; each is
                // built from the first name, not the previous try.
                for (int n = 1; File.Exists(filePath) || File.Exists(filePath.Substring(0, filePath.LastIndexOf("_inUse"))); n++)
                    filePath = takenPath.Insert(takenPath.LastIndexOf(FileExtension + "_inUse"), "_" + n);

                // 6. Create File

                try
                {
                    // FileMode.Create would truncate an existing file, which the name loop above
                    // avoids.
                    m_fileStream = new FileStream(filePath, FileMode.Create);
                }
                catch (Exception)
                {
                    // Any file left behind by the failed open is removed before giving up.
                    if (FilesFunctions.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }

                    return false;
                }

                // Recorded only after the stream exists, so no rename or delete is attempted for a
                // file that was never opened.
                m_lastFile_PathAndName = filePath;

                // 7. Create Writer

                m_fileWriter = new StreamWriter(m_fileStream, Encoding.UTF8) 
                {
                    AutoFlush = true
                };

                // The info block goes first, one name;value line per item, then a blank line; the
                // header follows it.
                if (GeneralInfo != null)
                {
                    foreach (string generalInfoLine in GeneralInfoLines)
                    {
                        m_fileWriter.WriteLine(generalInfoLine);
                    }

                    m_fileWriter.WriteLine(string.Empty);
                }

                // A null header throws here and fails the whole attempt through the outer catch;
                // an empty one writes nothing.
                if (HeaderOfEachFile.Length > 0)
                {
                    m_fileWriter.WriteLine(HeaderOfEachFile);
                }

                m_fileWriter.Flush();

                return true;
            }
            catch (Exception)
            {
                // Any exception, including one from a delete in the clean-up loop, becomes false,
                // and the writer task retries.
                return false;
            }
        }

        /// <summary>
        /// If lines were written, strips the trailing "_inUse" from the given path; if not, deletes
        /// the current stream's file. True means done. False means there was no path, the file was
        /// missing, or an exception occurred, and the caller then keeps the old path.
        /// </summary>
        bool RenameCurrentFile(bool _previousFileWritten, string _fileNameToRename)
        {
            if (_fileNameToRename != null)
            {
                try
                {
                    if (_previousFileWritten)
                    {
                        if (!FilesFunctions.Exists(_fileNameToRename))
                        {
                            return false;
                        }

                        // The part before the last "_inUse" is the finished name, so
                        // log_X.txt_inUse becomes log_X.txt.
                        File.Move(_fileNameToRename, _fileNameToRename.Substring(0, _fileNameToRename.LastIndexOf(@"_inUse")));
                    }
                    else if (FilesFunctions.Exists(m_fileStream.Name))
                    {
                        File.Delete(m_fileStream.Name);
                    }

                    return true;
                }
                catch { }
            }

            return false;
        }

        /// <summary>
        /// Builds the info lines afresh on each read, as semicolon-separated name;value pairs, and
        /// gives an empty list when GeneralInfo is null.
        /// </summary>
        List<string> GeneralInfoLines 
        {
            get 
            {
                List<string> generalInfoLines = new List<string>();

                if (GeneralInfo != null)
                {
                    // The creation time uses a fixed format, independent of FileDateTimeStrFormat.
                    generalInfoLines.Add(string.Format("File Creation Time UTC;{0}", GeneralInfo.CreationTime_UTC.ToString(@"yyyy-MM-dd HH:mm:ss")));
                    generalInfoLines.Add(string.Format("SW Name;{0}", GeneralInfo.SW_Name));
                    generalInfoLines.Add(string.Format("SW Version;{0}", GeneralInfo.SW_Version));
                    generalInfoLines.Add(string.Format("SW BuildDate;{0}", GeneralInfo.SW_BuildDate));
                    generalInfoLines.Add(string.Format("SW StartTime;{0}", GeneralInfo.SW_StartTime));

                    generalInfoLines.Add(string.Format("Lib Version;{0}", GeneralInfo.Lib_Version));

                    generalInfoLines.Add(string.Format("Company;{0}", GeneralInfo.Company));
                    generalInfoLines.Add(string.Format("OS Version;{0}", GeneralInfo.OS_Version));
                }

                return generalInfoLines;
            }
        }
        /// <summary>
        /// Starts the writer and copy tasks as LongRunning, since both loop until disposal. Returns
        /// false when disposed, already started, or when starting throws.
        /// </summary>
        bool StartThreads() 
        {
            if (m_dispose == false) 
            {
                if (!(m_WritingTask is null)) 
                {
                    return false;
                }

                try
                {
                    m_WritingTask = Task.Factory.StartNew(
                        () =>
                        {
                            Thread_SaveTextFileLogging();
                        }, TaskCreationOptions.LongRunning);

                    m_CopyingTask = Task.Factory.StartNew(
                        () =>
                        {
                            Thread_CopyLists();
                        }, TaskCreationOptions.LongRunning);

                    m_started = true;
                }
                catch 
                {
                    return false;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Moves lines from the producer list to the writer's list. TryEnter is used so this thread
        /// never spins against AddLine; when it misses the lock it just retries after 10 ms. The
        /// lock order is always temp list, then result list. After Dispose it copies once more, so
        /// the lines added before it reach the writer, and ends.
        /// </summary>
        void Thread_CopyLists()
        {
            // dispose latches the flag at the top of a pass, so the pass that sees it still tries
            // one copy before leaving.
            bool dispose = false;
            bool copied = false;
            
            while (!dispose) 
            {
                if (m_dispose) 
                {
                    dispose = true;
                }
                copied = false;

                bool lockTkr = false;

                try 
                {
                    // TryEnter does not wait; a missed lock means no copy on this pass.
                    m_SpinLock_TempList.TryEnter(ref lockTkr);

                    if (lockTkr) 
                    {
                        if (m_tempList.Count > 0) 
                        {
                            bool _lockTkr = false;

                            try 
                            {
                                // Only this thread ever holds both locks at once, so no other code
                                // can wait on them in the reverse order.
                                m_SpinLock_ResultList.Enter(ref _lockTkr);

                                m_resultList.AddRange(m_tempList.ToArray());
                                m_tempList.Clear();
                                // TrimExcess releases the capacity left after a burst.
                                m_tempList.TrimExcess();

                                copied = true;
                            }
                            finally 
                            {
                                if (_lockTkr) 
                                {
                                    m_SpinLock_ResultList.Exit();
                                }
                            }
                        }
                    }
                }
                finally 
                {
                    if (lockTkr) 
                    {
                        m_SpinLock_TempList.Exit();
                    }
                }

                if (dispose) 
                {
                    break;
                }

                // After a copy it waits 50 ms so more lines can gather; an empty or missed pass
                // retries after 10 ms.
                if (copied)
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
        /// Opens, rotates and closes the files. After start it is the only code that touches
        /// localList, m_fileStream and m_fileWriter.
        /// </summary>
        void Thread_SaveTextFileLogging() // Writer Thread
        {
            DateTime _lastSave;

            List<string> localList = new List<string>();

            // counter counts the lines in the current block; maxBlockLines caps a block and grows
            // while a backlog lasts.
            int counter = 0;
            int maxBlockLines = 1000;
            int maxBlockLinesLimit = 8000;

            bool updateFile = false;
            bool writeFlag = false;

            // Set at thread start, so FileMaxTimeDuration also counts from here before the first
            // file exists.
            m_fileStartTime_UTC = DateTime.UtcNow;

            if (LedBlinkWhenWritten)
            {
                LEDControl.BlinkLED(LED);
            }

            bool dispose = false;

            while (!dispose) 
            {
                // A pending file change is handled before anything else. writeFlag tells
                // SetNewWriter whether the old file got lines and so is renamed rather than
                // deleted.
                if (updateFile)
                {
                    m_writeActive = SetNewWriter(writeFlag);

                    if (m_writeActive)
                    {
                        updateFile = false;
                        writeFlag = false;

                        m_fileStartTime_UTC = DateTime.UtcNow;

                        ThreadFunctions.Sleep(100);
                    }
                    else
                    {
                        // A failed open is retried every 500 ms for as long as updateFile stays
                        // set; once disposed the loop ends and the final drain goes to the
                        // current file.
                        if (m_dispose) dispose = true;
                        ThreadFunctions.Sleep(500);
                    }

                    continue;
                }

                if (FolderNewEachDay)
                {
                    // A change of local day starts a new file, in a new day folder. The backlog
                    // stays in localList and goes to the new file.
                    if (m_currentDay != DateTime.Now.Day)
                    {
                        updateFile = true;
                        continue;
                    }
                }

                // With lines waiting and no file open yet, a file is requested; this is how the
                // first file opens once the first lines arrive.
                if (!m_writeActive && !m_dispose && localList.Count > 0)
                {
                    updateFile = true;
                    ThreadFunctions.Sleep(500);
                }
                else if ((FileMaxTimeDuration.TotalSeconds > 0) && (DateTime.UtcNow - m_fileStartTime_UTC > FileMaxTimeDuration))
                {
                    // Fires whether or not lines are waiting. With 60 s set, a file opened at t=0
                    // is replaced on the first pass after t=60 s, and if it got no lines it is
                    // deleted rather than renamed.
                    updateFile = true;
                }
                else
                {
                    bool lockTkr = false;

                    // Once disposed, the copy thread's last copy is waited for, so this pull is
                    // the last one.
                    bool disposing = m_dispose;
                    if (disposing) m_CopyingTask?.Wait();

                    try 
                    {
                        // The whole result list is taken in one step, so the lock is held only for
                        // the copy.
                        m_SpinLock_ResultList.Enter(ref lockTkr);
                        
                        if (m_resultList.Count > 0) 
                        {
                            localList.AddRange(m_resultList.ToArray());

                            m_resultList.Clear();
                            m_resultList.TrimExcess();
                        }
                    }
                    catch { }
                    finally 
                    {
                        if (lockTkr) 
                        {
                            m_SpinLock_ResultList.Exit();
                        }
                    }

                    // On disposal the loop leaves here, after this last pull, and everything
                    // gathered goes to the final drain.
                    if (disposing)
                    {
                        dispose = true;
                        continue;
                    }
                    else
                    {
                        if (LedOnWhenDataToWrite && localList.Count > 0)
                        {
                            LEDControl.TurnLEDon(LED);
                        }

                        if (m_writeActive && localList.Count > 0)
                        {
                            // Each block that starts with more than 4096 lines waiting raises the
                            // cap by 2048: 1000, 3048, 5096, 7144, 9192. The check is made before
                            // adding, so the last step passes 8000.
                            if (localList.Count > 4096)
                            {
                                if (maxBlockLines < maxBlockLinesLimit)
                                {
                                    maxBlockLines += 2048;
                                }
                            }

                            try
                            {
                                counter = 0;

                                while (localList.Count > 0)
                                {
                                    // Disposal leaves the unwritten lines in localList for the
                                    // final drain.
                                    if (m_dispose) break;

                                    m_fileWriter.WriteLine(localList[0]);
                                    // A line is removed only after WriteLine returns, so a line
                                    // that throws stays first and is written again to the next
                                    // file.
                                    localList.RemoveAt(0);
                                    counter++;
                                    if (!writeFlag) writeFlag = true;

                                    // With AutoFlush the length already includes the line just
                                    // written. The line that crosses the limit stays in the old
                                    // file, so a file can pass File_MAXLENGTH by one line.
                                    if (File_MAXLENGTH > 0 && m_fileStream.Length > File_MAXLENGTH)
                                    {
                                        updateFile = true;
                                        break;
                                    }

                                    // counter is raised before this check, so a block holds
                                    // maxBlockLines + 1 lines, e.g. 1001 with the starting cap.
                                    // The loop then returns to check rotation and pull new lines.
                                    if (counter > maxBlockLines)
                                    {
                                        break;
                                    }

                                    // Every 100 lines each LED option pauses 200 ms, so with one
                                    // option on, writing reaches at most about 500 lines per
                                    // second, and with both on about 250.
                                    if (counter % 100 == 0)
                                    {
                                        if (LedBlinkWhenWritten) { LEDControl.BlinkLED(LED); ThreadFunctions.Sleep(200); }
                                        if (LedOnWhenDataToWrite) { LEDControl.TurnLEDoff(LED); ThreadFunctions.Sleep(50); LEDControl.TurnLEDon(LED); ThreadFunctions.Sleep(150); }
                                    }
                                }

                                localList.TrimExcess();
                                if (LedBlinkWhenWritten) LEDControl.BlinkLED(LED);
                                ThreadFunctions.Sleep(10);
                            }
                            catch (Exception)
                            {
                                // A write error asks for a new file; the failed line is still at
                                // the head of localList.
                                if (!m_dispose) updateFile = true;
                            }
                        }
                        else 
                        {
                            // With nothing to write or no file open, the LED goes off and the task
                            // idles for ThreadIdleTime_ms.
                            _lastSave = DateTime.Now;
                            
                            if (LedOnWhenDataToWrite)
                            {
                                LEDControl.TurnLEDoff(LED);
                            }

                            if (m_dispose)
                            {
                                continue;
                            }

                            // Sleeps in 100 ms steps while at least 500 ms remain, then in 10 ms
                            // steps, checking for disposal after each. With 1000 ms that is six
                            // 100 ms steps, then about forty 10 ms steps.
                            while ((DateTime.Now - _lastSave).TotalMilliseconds < ThreadIdleTime_ms) 
                            {
                                if (this.ThreadIdleTime_ms - (DateTime.Now - _lastSave).TotalMilliseconds >= 500)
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

                            // After an idle pass a grown cap drops back to 2048, not to the
                            // starting 1000.
                            if (maxBlockLines > 2048)
                            {
                                maxBlockLines = 2048;
                            }
                        }
                    }
                }
            }

            // Final drain after disposal, into a new file when none is open yet. Lines that fail
            // to write are retried, and after ten failures draining stops. If the size limit is
            // hit, the rest goes to a new file.
            if (!(m_fileStream is null) || (localList.Count > 0 && SetNewWriter(false))) 
            {
                // badCounter counts failed writes over the whole drain, not failures in a row.
                int badCounter = 0;
                int badMax = 10;
                while (localList.Count > 0) 
                {
                    try 
                    {
                        m_fileWriter.WriteLine(localList[0]);
                        localList.RemoveAt(0);
                        writeFlag = true;

                        // Checked on the lines still left, so it also fires when the last line has
                        // been written and the count is 0.
                        if (localList.Count % 100 == 0)
                        {
                            if (LedBlinkWhenWritten) { LEDControl.BlinkLED(LED); }
                            if (LedOnWhenDataToWrite) 
                            { 
                                LEDControl.TurnLEDoff(LED); 
                                LEDControl.TurnLEDon(LED, TimeSpan.FromMilliseconds(50)); 
                            }
                        }

                    }
                    catch 
                    {
                        badCounter++;
                        if (badCounter < badMax) 
                        {
                            continue;
                        }
                        else 
                        {
                            break;
                        }
                    }

                    // The drain rotates by size as the main loop does, and marks the new file as
                    // empty until a line goes into it.
                    if (File_MAXLENGTH > 0 && m_fileStream.Length > File_MAXLENGTH) 
                    {
                        m_writeActive = SetNewWriter(writeFlag);
                        ThreadFunctions.Sleep(100);
                        m_fileStartTime_UTC = DateTime.UtcNow;
                        writeFlag = false;
                    }
                }

                // The last file is closed, then loses its "_inUse" suffix, or is deleted when it
                // holds nothing.
                m_fileWriter?.Dispose();
                RenameCurrentFile(writeFlag, m_lastFile_PathAndName);
                m_lastFile_PathAndName = null;
            }

            if (LedBlinkWhenWritten) { LEDControl.BlinkLED(LED, TimeSpan.FromMilliseconds(500)); }
            if (LedOnWhenDataToWrite) { LEDControl.TurnLEDoff(LED); }

            // Raised after the last file is closed and the LEDs are reset.
            LoggerDisposedEvent?.Invoke(this);
        }

        //******************************************************************
        // Props
        //******************************************************************

        public int File_MAXLENGTH;
        public ulong Folder_MAXSIZE;
        public bool Folder_OverwriteWhenFull;

        public TimeSpan FileMaxTimeDuration;
        /// <summary>
        /// Its meaning depends on LogToExternalDrive and IsLocalRelativePath: it is placed below
        /// the removable root, below the app data folder, or used as given.
        /// </summary>
        public string SelectedPath;
        public bool IsLocalRelativePath;
        public bool LogToExternalDrive;

        /// <summary>
        /// How long the writer waits when it has nothing to write; the copy task does not use it.
        /// </summary>
        public int ThreadIdleTime_ms;

        /// <summary>
        /// Puts each file in a subfolder for its local day and lets the folder clean-up delete
        /// whole days.
        /// </summary>
        public bool FolderNewEachDay;
        public string FileNameStrFormat;
        /// <summary>
        /// Also sets the order of the folder clean-up, which deletes the first name in text order.
        /// </summary>
        public string FileDateTimeStrFormat;
        public string FileExtension;

        public bool BufferOverwriteWhenFull;
        public string HeaderOfEachFile;

        public bool LedBlinkWhenWritten;
        public bool LedOnWhenDataToWrite;
        public LEDControl.LEDs LED;

        /// <summary>
        /// When set, each new file starts with its info block, read again for every file.
        /// </summary>
        public GeneralProgramInformation GeneralInfo;
    }
}
