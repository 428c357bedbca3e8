/*
 * Exercises the storage code against real files under the per-run folder that TestSetup.Initialize
 * creates. Settings profiles and each settings class are saved as XML and loaded back. The folder
 * and file helpers create, find, list, count and size folders. The trace, text and XML loggers
 * write, roll and close their files. All tests share that one folder, so a file one test leaves
 * behind is visible to the others. Logger tests poll with TestSetup.WaitFor rather than reading
 * right after adding data, and they wait for LoggerDisposedEvent before checking what was kept.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using caltatra.UwpDevTools.Communication;
using caltatra.UwpDevTools.DataStructures;
using caltatra.UwpDevTools.Files;
using caltatra.UwpDevTools.Folders;
using caltatra.UwpDevTools.HostControl.Settings;
using Xunit;

namespace caltatra.UwpDevTools.Tests
{
    public class StorageTests
    {
        /// <summary>
        /// Evaluated on every access, and joined to relative paths with plain string concatenation
        /// throughout the tests.
        /// </summary>
        private static string LocalFolder
        {
            get { return SpecialFolders.ApplicationData.Path; }
        }

        [Fact]
        public void ProfilesAreSavedListedLoadedAndDeleted()
        {
            // Needs the profiles folder to hold no profile when the test starts; any other test
            // that saves a profile would make this fail.
            Assert.Empty(ReaderConnectionSettings.GetProfileNames());
            var settings = new ReaderConnectionSettings { ProfileName = "bench", Baudrate = 115200, RemoteIpAddr = "127.0.0.1" };
            // Save reports its error through message, which is passed as the assertion text so a
            // failure shows the reason.
            Assert.True(settings.Save(out string message), message);
            Assert.True(ReaderConnectionSettings.ExistReaderConnectionSettings());
            // Load with no name returns the settings that Save just stored, checked field by field
            // through Equal.
            Assert.True(ReaderConnectionSettings.Equal(settings, ReaderConnectionSettings.Load()));
            Assert.Contains("bench", ReaderConnectionSettings.GetProfileNames());
            Assert.True(ReaderConnectionSettings.Equal(settings, ReaderConnectionSettings.LoadProfile("bench")));
            // DeleteProfile returns true when it removed the profile and false on the second call
            // below, so a duplicate delete only reports false.
            Assert.True(ReaderConnectionSettings.DeleteProfile("bench"));
            Assert.DoesNotContain("bench", ReaderConnectionSettings.GetProfileNames());
            Assert.False(ReaderConnectionSettings.DeleteProfile("bench"));

            // A profile that does not exist yields a default-constructed object, not null.
            ReaderConnectionSettings missing = ReaderConnectionSettings.LoadProfile("missing", out message);
            Assert.True(ReaderConnectionSettings.Equal(new ReaderConnectionSettings(), missing));
            // Truncated XML is written where LoadProfile looks for "broken"; loading must fall
            // back to defaults and put the parse error into message.
            File.WriteAllText(LocalFolder + "CALTATRA\\ReaderConnectionTool_Profiles\\broken.xml", "<ReaderConnectionSettings><Baudrate>x");
            ReaderConnectionSettings broken = ReaderConnectionSettings.LoadProfile("broken", out message);
            Assert.True(ReaderConnectionSettings.Equal(new ReaderConnectionSettings(), broken));
            Assert.NotEmpty(message);
            // Comparing with null gives false instead of throwing.
            Assert.False(ReaderConnectionSettings.Equal(settings, null));
        }

        [Fact]
        public void EachSettingsClassSavesAndLoadsBack()
        {
            // One XML file is expected per settings class, seven in all. The backslashes in
            // SETTINGS_PATH are turned into slashes so Directory.GetFiles can resolve the path on
            // a host that separates with '/'.
            Definitions.SaveDefaultSettings();
            Assert.Equal(7, Directory.GetFiles(Definitions.SETTINGS_PATH.Replace('\\', '/'), "*.xml").Length);
            // The default PCan skip list starts with an entry whose first address reads "50".
            Assert.Equal("50", PCanSettings.Load().DetectSkip.AddressSkipList[0].FirstToSkip_HEX);

            var pcan = new PCanSettings { HostAddress_HEX = "01100200" };
            // An entry added as (0x10, 0x20) survives the round trip, so GetLastToSkip reads back
            // 0x20 on the last entry.
            pcan.DetectSkip.AddressSkipList.Add(new PCanSettings.AddressSkip(0x10, 0x20));
            Assert.True(pcan.Save());
            Assert.Equal("01100200", PCanSettings.Load().HostAddress_HEX);
            Assert.Equal(0x20, PCanSettings.Load().DetectSkip.AddressSkipList.Last().GetLastToSkip());

            var text = new TextFileLoggingSettings { FileExtension = "log" };
            Assert.True(text.Save());
            // The extension is saved as "log" and read back as ".log", so the class adds the
            // leading dot.
            Assert.Equal(".log", TextFileLoggingSettings.Load().FileExtension);

            var udp = new UdpLoggingSettings { LocalPort = 40001 };
            Assert.True(udp.Save());
            Assert.Equal(40001, UdpLoggingSettings.Load().LocalPort);
            Assert.True(new UdpListenerSettings { LocalPort = 40002 }.Save());
            Assert.Equal(40002, UdpListenerSettings.Load().LocalPort);
            // Loading while another reader holds the file open with FileShare.Read must still
            // work, so Load only needs shared read access.
            using (new FileStream(Definitions.SETTINGS_PATH + Definitions.SettingsUDPListenerFileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                Assert.Equal(40002, UdpListenerSettings.Load().LocalPort);
            Assert.True(new ScreenLoggingSettings { MaxTextLength = 123 }.Save());
            Assert.Equal(123, ScreenLoggingSettings.Load().MaxTextLength);
            Assert.True(new XmlLoggingSettings { DocumentName = "Doc" }.Save());
            Assert.Equal("Doc", XmlLoggingSettings.Load().DocumentName);
            var logging = new PCanLoggingSettings();
            logging.LoggingLED = HostControl.Visualization.LEDControl.LEDs.LEDGreen;
            Assert.True(logging.Save());
            // An enum value from another namespace round-trips through the XML file unchanged.
            Assert.Equal(HostControl.Visualization.LEDControl.LEDs.LEDGreen, PCanLoggingSettings.Load().LoggingLED);

            // A corrupt listener file makes Load return default values and a non-empty error
            // message.
            File.WriteAllText(Definitions.SETTINGS_PATH + Definitions.SettingsUDPListenerFileName, "<UdpListenerSettings><LocalPort>x");
            UdpListenerSettings fallback = UdpListenerSettings.Load(out string message);
            Assert.Equal(new UdpListenerSettings().LocalPort, fallback.LocalPort);
            Assert.NotEmpty(message);
        }

        [Fact]
        public void FoldersAndFilesAreCreatedFoundAndListed()
        {
            string nested = LocalFolder + "A\\B\\C";
            Assert.False(FoldersFunctions.Exists(nested));
            // Create makes every missing level of A\B\C in one call and returns true; the second
            // call returns false because the folder already exists.
            Assert.True(FoldersFunctions.Create(nested));
            Assert.True(FoldersFunctions.Exists(nested));
            Assert.False(FoldersFunctions.Create(nested));
            // This overload resolves the relative path against the given base folder.
            Assert.True(FoldersFunctions.Exists("A\\B", SpecialFolders.ApplicationData));
            Assert.False(FoldersFunctions.Exists("A\\X", SpecialFolders.ApplicationData));
            Assert.True(FoldersFunctions.Create("D\\E", SpecialFolders.ApplicationData));
            Assert.True(FoldersFunctions.Exists(LocalFolder + "D\\E"));
            // Only direct subfolders are listed: B holds C and nothing else.
            Assert.Equal(new[] { "C" }, FoldersFunctions.GetDirectoryNamesSync(LocalFolder + "A\\B"));

            File.WriteAllText(nested + "\\one.xml", "12345");
            File.WriteAllText(nested + "\\two.txt", "678");
            // With the last argument true, names lose their extension. "*.xml" matches only
            // one.xml, so the result is { "one" }, which is the first element of the array.
            Assert.Equal(new[] { "one", "two.txt" }.Take(1), FilesFunctions.GetFileNames(nested, "*.xml", true));
            // With false the extensions are kept; a null pattern on the next line lists every
            // file.
            Assert.Equal(new[] { "one.xml", "two.txt" }, FilesFunctions.GetFileNames(nested, "*.*", false));
            Assert.Equal(new[] { "one.xml", "two.txt" }, FilesFunctions.GetFileNames(nested, null, true));
            Assert.Equal(2, FilesFunctions.CountFilesSync(nested));
            // A missing folder gives an empty name list, but CountFilesSync returns -1 so a
            // missing folder can be told apart from an empty one.
            Assert.Empty(FilesFunctions.GetFileNames(LocalFolder + "missing", "*.*", false));
            Assert.Equal(-1, FilesFunctions.CountFilesSync(LocalFolder + "missing"));
            // 8 bytes = 5 in one.xml + 3 in two.txt, both two levels below A, so the size sums
            // files in nested folders.
            Assert.Equal(8UL, FoldersFunctions.GetDirectorySizeSync(LocalFolder + "A"));
            Assert.True(FilesFunctions.Exists(nested + "\\one.xml"));
            // The path is first turned into a file object, which DeleteFileSync then removes.
            Assert.True(FilesFunctions.DeleteFileSync(FilesFunctions.GetFileSync(nested + "\\one.xml")));
            Assert.False(FilesFunctions.Exists(nested + "\\one.xml"));
            // The downloads folder resolves to Root/Downloads, as the next line checks on disk.
            Assert.NotNull(SpecialFolders.DownloadsFolder_CreateFileSync("file.txt", Windows.Storage.CreationCollisionOption.OpenIfExists));
            Assert.True(File.Exists(Path.Combine(TestSetup.Root, "Downloads", "file.txt")));
            Assert.Equal(Windows.Storage.KnownFolders.DocumentsLibrary.Path, SpecialFolders.Personal?.Path);

            // below a folder whose path has no trailing backslash
            Windows.Storage.StorageFolder a = FoldersFunctions.GetFolderSync(LocalFolder + "A");
            // a.Path has no trailing backslash, so these calls check that names below it are
            // joined with a separator.
            Assert.NotNull(FoldersFunctions.GetFolderSync(a, "B"));
            Assert.True(FoldersFunctions.Exists(a.Path + "\\B\\C", a));
            Assert.True(FoldersFunctions.Create(a.Path + "\\N\\M", a));
            Assert.True(FoldersFunctions.Exists(LocalFolder + "A\\N\\M"));
            // a file in the way; a folder that is not there
            File.WriteAllText(LocalFolder + "F", "");
            // A plain file named F sits where a folder is needed, so Create returns false instead
            // of throwing.
            Assert.False(FoldersFunctions.Create(LocalFolder + "F\\G"));
            Assert.Empty(FoldersFunctions.GetDirectoryNamesSync(LocalFolder + "missing"));
            // Unlike CountFilesSync, a missing folder has size 0.
            Assert.Equal(0UL, FoldersFunctions.GetDirectorySizeSync(LocalFolder + "missing"));
        }

        [Fact]
        public void TracerWritesItsHeaderAndLines()
        {
            Assert.True(Tracer.Initialize("trace\\unit"));
            Tracer.WriteCMD_Result(0x05, "GetID", new byte[] { 0xAB, 0xCD });
            Tracer.Dispose();
            string[] lines = File.ReadAllLines(Path.Combine(TestSetup.Root, "LocalState", "Logging", "trace", "unit.log"));
            // Five lines of preamble come before the column header. The first record then holds
            // the result code as two hex digits, the text, and the bytes as space-separated hex:
            // 0x05 and {0xAB, 0xCD} give "05;GetID;AB CD".
            Assert.Equal("Timestamp;ResultCode(HEX);Text", lines[5]);
            Assert.EndsWith(";05;GetID;AB CD", lines[6]);
            // Dispose adds a final record with an empty result code and the text "Closed".
            Assert.EndsWith(";;Closed", lines.Last());
        }

        [Fact]
        public void TextLoggerWritesLinesAndRollsPastMaxLength()
        {
            string folder = TestSetup.Root + "\\text\\";
            // A 250-character limit is small enough that four lines plus the preamble and header
            // force a second file. Seven fraction digits keep file names distinct within one
            // second, and the 50 ms idle time keeps the waits short.
            var logger = new Logging.TextFileLogger(folder, "unit_{0}", ".txt")
            {
                FileDateTimeStrFormat = "HH_mm_ss_fffffff",
                File_MAXLENGTH = 250,
                ThreadIdleTime_ms = 50,
                HeaderOfEachFile = "HEADER",
                GeneralInfo = new GeneralProgramInformation("caltatra", "tests", "1.0", DateTime.Now, "today")
            };
            bool disposed = false;
            logger.LoggerDisposedEvent += _ => disposed = true;
            for (int i = 0; i < 4; i++)
                logger.AddLine("line number " + i + " of the test");
            // Waits for the last line to reach disk; an IOException from a file still being
            // written counts as "not yet".
            Assert.True(TestSetup.WaitFor(() => Directory.GetFiles(TestSetup.Root + "/text").Select(File.ReadAllText).Any(t => t.Contains("line number 3"))));
            // This line is added just before Dispose and must still be drained into a file.
            logger.AddLine("line added just before Dispose");
            logger.Dispose();
            Assert.True(TestSetup.WaitFor(() => disposed));

            string[] files = Directory.GetFiles(TestSetup.Root + "/text").OrderBy(f => f).ToArray();
            // Two or more files show that the logger rolled past File_MAXLENGTH.
            Assert.True(files.Length >= 2);
            Assert.All(files, f => Assert.Matches("unit_[0-9_]+\\.txt$", f));
            string all = string.Join("\n", files.Select(File.ReadAllText));
            // Only the first file starts with the creation-time line, while the header line is
            // repeated in the rolled file.
            Assert.StartsWith("File Creation Time UTC;", File.ReadAllText(files[0]));
            Assert.Contains("HEADER", File.ReadAllText(files[1]));
            for (int i = 0; i < 4; i++)
                Assert.Contains("line number " + i + " of the test", all);
            Assert.Contains("line added just before Dispose", all);

            // disposed before its first file was due: the lines still reach a kept file
            var early = new Logging.TextFileLogger(TestSetup.Root + "\\early\\", "unit_{0}", ".txt") { HeaderOfEachFile = "HEADER", GeneralInfo = logger.GeneralInfo };
            bool earlyDisposed = false;
            early.LoggerDisposedEvent += _ => earlyDisposed = true;
            early.AddLine("one");
            early.AddLine("two");
            Thread.Sleep(200);
            early.Dispose();
            Assert.True(TestSetup.WaitFor(() => earlyDisposed));
            string[] earlyLines = File.ReadAllLines(Directory.GetFiles(TestSetup.Root + "/early").Single());
            Assert.StartsWith("File Creation Time UTC;", earlyLines[0]);
            Assert.Equal(new[] { "HEADER", "one", "two" }, earlyLines.Skip(earlyLines.Length - 3));
            // and the file is closed
            new FileStream(Directory.GetFiles(TestSetup.Root + "/early").Single(), FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();

            // loggers made meanwhile leave this one's locks alone
            var busy = new Logging.TextFileLogger(TestSetup.Root + "\\busy\\", "unit_{0}", ".txt") { ThreadIdleTime_ms = 50 };
            bool busyDisposed = false;
            busy.LoggerDisposedEvent += _ => busyDisposed = true;
            AddWhileOthersAreMade(20000, () => new Logging.TextFileLogger(), () => busy.AddLine("x"));
            busy.AddLine("last");
            busy.Dispose();
            Assert.True(TestSetup.WaitFor(() => busyDisposed));
            Assert.EndsWith("x\nlast", File.ReadAllText(Directory.GetFiles(TestSetup.Root + "/busy").Single()).Replace("\r", "").Trim());

            // a day-folder file that only the final drain wrote to is kept
            var daily = new Logging.TextFileLogger(TestSetup.Root + "\\daily\\", "unit_{0}", ".txt") { FolderNewEachDay = true };
            bool dailyDisposed = false;
            daily.LoggerDisposedEvent += _ => dailyDisposed = true;
            daily.AddLine("only line");
            Thread.Sleep(300);
            daily.Dispose();
            Assert.True(TestSetup.WaitFor(() => dailyDisposed));
            Assert.Equal("only line", File.ReadAllText(Directory.GetFiles(TestSetup.Root + "/daily", "*.txt", SearchOption.AllDirectories).Single()).Trim('\uFEFF', '\r', '\n'));
        }

        [Fact]
        public void HostTextLoggerKeepsItsFolderUnderTheLimitAndRollsByDuration()
        {
            // LogToExternalDrive makes this logger write under Removable/USB, which must exist
            // first; its output goes to the folder built below.
            Directory.CreateDirectory(Path.Combine(TestSetup.Root, "Removable", "USB"));
            // Each line is about 32 bytes, so File_MAXLENGTH 100 fits two or three lines per file.
            // Thirty lines, about 1000 bytes, exceed Folder_MAXSIZE 400, so with overwrite on, the
            // oldest files are removed.
            var settings = new TextFileLoggingSettings
            {
                Enabled = true, LogToExternalDrive = true, SelectedPath = "limited\\", ThreadIdleTime_ms = 50, File_MAXLENGTH = 100,
                Folder_MAXSIZE = 400, Folder_OverwriteWhenFull = true, FileNameDateTimeStringFormat = "HH_mm_ss_fffffff", FileMaxDuration = TimeSpan.Zero
            };
            string folder = Path.Combine(TestSetup.Root, "Removable", "USB", "limited");
            var logger = new HostControl.TextFileLogger(settings, true);
            for (int i = 0; i < 30; i++)
                logger.AddLine(string.Format("line {0:D2} of the folder limit test", i));
            // The test waits until the newest line is on disk before disposing.
            Assert.True(TestSetup.WaitFor(() => Directory.GetFiles(folder).Select(File.ReadAllText).Any(t => t.Contains("line 29"))));
            logger.Dispose();
            // A file being written carries an "_inUse" suffix; once none is left, all files have
            // been closed.
            Assert.True(TestSetup.WaitFor(() => !Directory.GetFiles(folder).Any(f => f.EndsWith("_inUse"))));
            string[] files = Directory.GetFiles(folder);
            // The 400-byte cap leaves only a few small files, and the first line must be gone with
            // the oldest file.
            Assert.InRange(files.Length, 2, 6);
            Assert.DoesNotContain(files, f => File.ReadAllText(f).Contains("line 00"));

            // Without the external drive the files go under the application data folder; a
            // one-second FileMaxDuration is the roll trigger here.
            settings = new TextFileLoggingSettings { Enabled = true, SelectedPath = "timed\\", ThreadIdleTime_ms = 50, FileMaxDuration = TimeSpan.FromSeconds(1), FileNameDateTimeStringFormat = "HH_mm_ss_fffffff" };
            logger = new HostControl.TextFileLogger(settings, true);
            logger.AddLine("first");
            string timed = LocalFolder.Replace('\\', '/') + "/timed";
            Assert.True(TestSetup.WaitFor(() => Directory.GetFiles(timed).Length == 1));
            // Sleeping 1.5 s passes the one-second duration, so "second" has to open a new file,
            // giving two files at the end.
            System.Threading.Thread.Sleep(1500);
            logger.AddLine("second");
            Assert.True(TestSetup.WaitFor(() => Directory.GetFiles(timed).Select(File.ReadAllText).Any(t => t.Contains("second"))));
            logger.Dispose();
            Assert.True(TestSetup.WaitFor(() => Directory.GetFiles(timed).Length == 2 && !Directory.GetFiles(timed).Any(f => f.EndsWith("_inUse"))));
        }

        [Fact]
        public void XmlLoggerWritesObjectsAndRollsPastMaxLength()
        {
            // "Results" is the root element. A 300-character limit makes six serialized
            // PCanSettings objects span several files.
            var logger = new Logging.XmlFileLogger(TestSetup.Root + "\\xml\\", "unit_{0}", ".xml", "Results")
            {
                FileDateTimeStrFormat = "HH_mm_ss_fffffff",
                File_MAXLENGTH = 300,
                ThreadIdleTime_ms = 50
            };
            bool disposed = false;
            logger.LoggerDisposedEvent += _ => disposed = true;
            for (int i = 0; i < 6; i++)
                logger.AddObject(new PCanSettings { HostAddress_HEX = "0110010" + i });
            Assert.True(TestSetup.WaitFor(() => Directory.GetFiles(TestSetup.Root + "/xml").Select(File.ReadAllText).Any(t => t.Contains("01100105"))));
            logger.Dispose();
            Assert.True(TestSetup.WaitFor(() => disposed));

            string[] files = Directory.GetFiles(TestSetup.Root + "/xml").OrderBy(f => f).ToArray();
            Assert.True(files.Length >= 2);
            string all = string.Join("\n", files.Select(File.ReadAllText));
            for (int i = 0; i < 6; i++)
                Assert.Contains("<HostAddress_HEX>0110010" + i + "</HostAddress_HEX>", all);
            // XDocument.Load throws on malformed XML, so every rolled file must have been closed
            // with its root end tag.
            Assert.All(files, f => System.Xml.Linq.XDocument.Load(f));

            // a document ended with an element open: the next one starts with none open
            var next = new Logging.XmlFileLogger(TestSetup.Root + "\\xmlnext\\", "unit_{0}", ".xml", "First") { ThreadIdleTime_ms = 50 };
            bool nextDisposed = false;
            next.LoggerDisposedEvent += _ => nextDisposed = true;
            next.StartElement("Session");
            next.AddObject(new PCanSettings());
            next.EndDocument();
            Thread.Sleep(300);
            next.StartDocument("Second");
            next.AddObject(new ScreenLoggingSettings());
            next.Dispose();
            Assert.True(TestSetup.WaitFor(() => nextDisposed));
            Assert.Contains("\n\t<ScreenLoggingSettings ", File.ReadAllText(Directory.GetFiles(TestSetup.Root + "/xmlnext").Single()));

            // the default time format names files to the second: several new files in one second keep their data
            var sameSecond = new Logging.XmlFileLogger(TestSetup.Root + "\\xmlsecond\\", "unit_{0}", ".xml", "Results") { File_MAXLENGTH = 300, ThreadIdleTime_ms = 50 };
            bool sameSecondDisposed = false;
            sameSecond.LoggerDisposedEvent += _ => sameSecondDisposed = true;
            for (int i = 0; i < 10; i++)
            {
                sameSecond.AddObject(new PCanSettings { HostAddress_HEX = "0220020" + i });
                Thread.Sleep(80);
            }
            sameSecond.Dispose();
            Assert.True(TestSetup.WaitFor(() => sameSecondDisposed));
            files = Directory.GetFiles(TestSetup.Root + "/xmlsecond");
            Assert.DoesNotContain(files, f => f.EndsWith("_inUse"));
            all = string.Join("\n", files.Select(File.ReadAllText));
            for (int i = 0; i < 10; i++)
                Assert.Contains("<HostAddress_HEX>0220020" + i + "</HostAddress_HEX>", all);

            // loggers made meanwhile leave this one's locks alone
            var busy = new Logging.XmlFileLogger(TestSetup.Root + "\\xmlbusy\\", "unit_{0}", ".xml", "Busy") { ThreadIdleTime_ms = 50 };
            bool busyDisposed = false;
            busy.LoggerDisposedEvent += _ => busyDisposed = true;
            busy.AddObject(new PCanSettings());
            // 5000 empty E elements are added while other loggers are constructed; the single file
            // must still parse with Busy as its root.
            AddWhileOthersAreMade(5000, () => new Logging.XmlFileLogger(), () => { busy.StartElement("E"); busy.CloseElement(); });
            busy.Dispose();
            Assert.True(TestSetup.WaitFor(() => busyDisposed));
            Assert.Equal("Busy", System.Xml.Linq.XDocument.Load(Directory.GetFiles(TestSetup.Root + "/xmlbusy").Single()).Root.Name.LocalName);

            // one well-formed file, whether disposed once written or at once; a document closed by
            // EndDocument gets no second closing tag
            Assert.Equal("Scans Session /Session Session /Session /Scans", XmlSessionTags("sessions", false));
            Assert.Equal("Scans Session /Session Session /Session /Scans", XmlSessionTags("ended", true));
        }

        /// <summary>Calls _add _count times while other loggers are made.</summary>
        internal static void AddWhileOthersAreMade(int _count, Action _makeOther, Action _add)
        {
            // The background task reads this flag on each pass; after it is cleared, Wait lets the
            // last construction finish before the caller disposes its logger.
            bool adding = true;
            var others = System.Threading.Tasks.Task.Run(() => { while (adding) _makeOther(); });
            for (int i = 0; i < _count; i++)
                _add();
            adding = false;
            others.Wait();
        }

        /// <summary>Two sessions, the document then closed and the logger disposed at once, or left open and disposed once its file is written.</summary>
        private static string XmlSessionTags(string _folder, bool _endDocument)
        {
            // With _endDocument false, the test waits for the file to exceed 1000 bytes so the
            // data is written before Dispose; otherwise EndDocument is followed at once by
            // Dispose.
            var logger = new Logging.XmlFileLogger(TestSetup.Root + "\\" + _folder + "\\", "unit_{0}", ".xml", "Scans") { ThreadIdleTime_ms = 50 };
            bool disposed = false;
            logger.LoggerDisposedEvent += _ => disposed = true;
            logger.StartElement("Session");
            logger.AddObject(new PCanSettings());
            logger.AddObject(new PCanSettings());
            logger.CloseElement();
            logger.StartElement("Session");
            logger.AddObject(new PCanSettings());
            if (_endDocument)
                logger.EndDocument();
            else
                Assert.True(TestSetup.WaitFor(() => Directory.GetFiles(TestSetup.Root + "/" + _folder).Any(f => new FileInfo(f).Length > 1000)));
            logger.Dispose();
            Assert.True(TestSetup.WaitFor(() => disposed));
            string text = File.ReadAllText(Directory.GetFiles(TestSetup.Root + "/" + _folder).Single());
            // Parse throws if the file is not well formed; the BOM is trimmed first.
            System.Xml.Linq.XDocument.Parse(text.TrimStart('\uFEFF'));
            // Collects the tag names of Scans and Session, closing ones with a leading '/', joined
            // by spaces. The \b keeps longer names that start with these words from matching.
            return string.Join(" ", System.Text.RegularExpressions.Regex.Matches(text, "<(/?(Scans|Session))\\b").Cast<System.Text.RegularExpressions.Match>().Select(m => m.Groups[1].Value));
        }
    }
}
