using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Storage;

namespace caltatra.UwpDevTools.Folders
{
    /// <summary>
    /// Synchronous wrappers around the Windows.Storage folder API. Each wrapper waits at most 1000
    /// ms and returns null on a timeout or an error.
    /// </summary>
    public static class FoldersFunctions
    {
        //erstellt den Ordner und verschachtelte Unterordner
        //Syntax: @"C:\Users\User\ABaseFolder\SubFolder1\SubFolder2\SubFolder3"
        public static Boolean Create(String _pathAndFolderName)
        {
            // Returns false when the target already exists, so true means at least one folder was
            // created.
            if (Exists(_pathAndFolderName))
            {
                return false;
            }
            List <string> folders = new List <string>();
            if (_pathAndFolderName.EndsWith("\\")) {
                _pathAndFolderName = _pathAndFolderName.Remove(_pathAndFolderName.Length - 1);
            }
            StorageFolder folder = null;

            // Strips one trailing segment at a time until an existing ancestor is found. For
            // example, with C:\A\B\C where only C:\A exists, this collects C and then B.
            while (folder == null)
            {
                //aus dem Ordnernamen die SuperFolder-Struktur auslesen
                if (_pathAndFolderName.Length == 0)
                {
                    return false;
                }
                // Stops once no separator is left past position 0, which means the root was
                // reached and no existing ancestor was found.
                if (_pathAndFolderName.LastIndexOf("\\") <= 0)
                {
                    return false;
                }
                folders.Add(_pathAndFolderName.Substring(_pathAndFolderName.LastIndexOf("\\") + 1));
                _pathAndFolderName = _pathAndFolderName.Remove(_pathAndFolderName.LastIndexOf("\\"));
                //ist der Anfang des Pfades existent, dann ist der ganze Pfad nach dem Abschneiden bis hierher existent
                if (Exists(_pathAndFolderName))
                {
                    // If this call times out, folder stays null and the loop strips a further
                    // segment.
                    folder = GetFolderSync(_pathAndFolderName);
                }
            }
            // Segments were collected from the deepest one upward, so they are created from the
            // end of the list, parent first.
            while (folders.Count != 0)
            {
                folder = CreateFolderSync(folder, folders[folders.Count - 1], CreationCollisionOption.OpenIfExists);
                folders.RemoveAt(folders.Count - 1);
                if (folder == null)
                {
                    return false;
                }
            }
            return true;
        }

        //erstellt den subFolder und verschachtelte Unterordner
        //Syntax: @"SubFolder1\SubFolder2\SubFolder3"
        public static Boolean Create(String _pathAndFolderName, StorageFolder _rootFolder)
        {
            if (Exists(_pathAndFolderName, _rootFolder))
            {
                return false;
            }
            List<string> folders = new List<string>();
            if (_pathAndFolderName.EndsWith("\\"))
            {
                _pathAndFolderName = _pathAndFolderName.Remove(_pathAndFolderName.Length - 1);
            }
            // A full path under the root is reduced to a relative one, without the backslash that
            // follows a root path that has none at its end.
            if (_pathAndFolderName.StartsWith(_rootFolder.Path))
            {
                _pathAndFolderName = _pathAndFolderName.Substring(_rootFolder.Path.Length).TrimStart('\\');
            }
            //aus dem Ordnernamen die SubFolderStruktur auslesen
            folders.AddRange(_pathAndFolderName.Split(new char[] {'\\'}));
            StorageFolder folder = _rootFolder;

            //das neue SubFolder erstellen
            while (folders.Count != 0)
            {
                folder = CreateFolderSync(folder, folders[0], CreationCollisionOption.OpenIfExists);
                folders.RemoveAt(0);
                if (folder == null)
                {
                    return false;
                }
            }
            //es wurde mindestens ein neuer SubFolder erstellt
            return true;
        }

        public static async Task<StorageFolder> GetFolderAsync(string _path)
        {
            StorageFolder folder = await StorageFolder.GetFolderFromPathAsync(_path);
            return folder;
        }

        public static StorageFolder GetFolderSync(string _path)
        {
            // A drive root such as C:\ keeps its backslash.
            if (_path.EndsWith("\\") && !_path.EndsWith(":\\")) {
                _path = _path.Remove(_path.Length - 1);
            }
            // The call runs on the thread pool so that waiting on it doesn't deadlock a UI-thread
            // context.
            Task<StorageFolder> task = Task.Run(async () => await StorageFolder.GetFolderFromPathAsync(_path));
            try
            {
                if (task.Wait(TimeSpan.FromMilliseconds(1000)))
                {
                    return task.Result;
                }
            }
            catch (AggregateException ex)
            {
                // Access-denied and not-found errors are swallowed and end in null. Any other inner
                // exception is rethrown by Handle to the caller.
                ex.Handle(x =>
                {
                    if (x is UnauthorizedAccessException || x is System.IO.FileNotFoundException) // This we know how to handle.
                    {
                        return true;
                    }
                    return false; // Let anything else stop the application.
                });
            }
            catch (Exception)
            {
            }
            return null;
        }

        public static StorageFolder GetFolderSync(StorageFolder _rootFolder, string _folderName)
        {
            // The names are joined with one backslash, whether _rootFolder.Path ends with one or not.
            return GetFolderSync(_rootFolder.Path.TrimEnd('\\') + "\\" + _folderName);
        }

        public static async Task<StorageFolder> CreateFolderAsync(StorageFolder _rootFolder, string _folderName, CreationCollisionOption _creationCollisionOption)
        {
            StorageFolder newFolder = await _rootFolder.CreateFolderAsync(_folderName, _creationCollisionOption);
            return newFolder;
        }

        public static StorageFolder CreateFolderSync(StorageFolder _rootFolder, string _folderName, CreationCollisionOption _creationCollisionOption)
        {
            Task<StorageFolder> task = Task.Run(async () => await _rootFolder.CreateFolderAsync(_folderName, _creationCollisionOption));
            try
            {
                if (task.Wait(TimeSpan.FromMilliseconds(1000)))
                {
                    return task.Result;
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        //liefert alle Ordner die sich direkt in dem übergebenen Ordner befinden
        public static async Task<IReadOnlyList<StorageFolder>> GetFoldersAsync(StorageFolder _folder)
        {
            IReadOnlyList<StorageFolder> folderList = await _folder.GetFoldersAsync();
            return folderList;
        }

        //liefert alle Ordner die sich direkt in dem übergebenen Ordner befinden
        public static List<StorageFolder> GetFoldersSync(StorageFolder _folder)
        {
            // Returns null rather than an empty list on timeout or error. Callers that iterate the
            // result must check for that.
            Task<IReadOnlyList<StorageFolder>> task = Task.Run(async () => await _folder.GetFoldersAsync());
            try
            {
                if (task.Wait(TimeSpan.FromMilliseconds(1000)))
                {
                    List<StorageFolder> folderList = new List<StorageFolder>();
                    foreach (var folder in task.Result)
                    {
                        folderList.Add(folder);
                    }
                    return folderList;
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        //liefert die Namen aller Ordner die sich direkt in dem übergebenen Ordner befinden
        public static List<String> GetDirectoryNamesSync(StorageFolder _folder)
        {
            // A null from GetFoldersSync (failure or timeout) gives an empty list.
            List<StorageFolder> folderList = GetFoldersSync(_folder);
            var dirs = new List<String>();
            foreach (var folder in folderList ?? new List<StorageFolder>())
            {
                dirs.Add(folder.Name);
            }
            return dirs;
        }

        //liefert die Namen aller Ordner die sich direkt in dem übergebenen Ordner befinden
        public static List<String> GetDirectoryNamesSync(String _path)
        {
            return GetDirectoryNamesSync(GetFolderSync(_path));
        }

        //liefert die Größe des Ordners in Bytes inklusive aller Subfolder und der Dateien (Basic Properties)
        public static ulong GetDirectorySizeSync(StorageFolder _folder)
        {
            var files = caltatra.UwpDevTools.Files.FilesFunctions.GetFilesSync(_folder);
            ulong size = 0;
            foreach (StorageFile file in files ?? new List<StorageFile>()) {
                size += caltatra.UwpDevTools.Files.FilesFunctions.GetFileBasicPropertiesSync(file).Size;
            }
            // The recursion makes one timed call per folder. A file or subfolder list that fails or
            // times out is null here and counts as empty.
            var folders = GetFoldersSync(_folder);
            foreach (StorageFolder folder in folders ?? new List<StorageFolder>())
            {
                size += GetDirectorySizeSync(folder);
            }
            return size;
        }

        //liefert die Größe des Ordners in Bytes inklusive aller Subfolder und der Dateien
        public static ulong GetDirectorySizeSync(String _path)
        {
            return GetDirectorySizeSync(GetFolderSync(_path));
        }

        //liefert true falls der Ordner existiert (nur 1 Unterverzeichnis)
        //Syntax: "c:\\subFolder"
        public static Boolean Exists(String _path)
        {
            // GetFolderSync already catches its errors and returns null, so these handlers only
            // cover exceptions thrown outside its task.
            try
            {
                if (GetFolderSync(_path) != null)
                {
                    return true;
                }
            }
            catch (System.IO.FileNotFoundException)
            {
                // Not found
            }
            catch (Exception)
            {
            }
            return false;
        }

        //liefert true falls der Ordner existiert (es können mehrere Unterverzeichnisse getestet werden)
        //Syntax: @"C:\Users\User\Music"
        public static Boolean Exists2(String _path)
        {
            if (_path.EndsWith("\\"))
            {
                _path = _path.Remove(_path.Length - 1);
            }
            // Checks each level in turn, starting from the drive. For C:\Users\Music that is
            // "C:\", then "C:\Users", then "C:\Users\Music", and it stops at the first one
            // missing.
            string[] folderArray = _path.Split(new char[] { '\\' });
            Boolean folderExists = false;
            string tempFolder = "";
            
            for (int i = 0; i < folderArray.Length; i++)
            {
                if (i == 0)
                {
                    folderExists = Exists(folderArray[i] + "\\");
                }
                else
                {
                    if (!folderExists)
                    {
                        break;
                    }
                    folderExists = Exists(tempFolder + folderArray[i]);
                }
                tempFolder = tempFolder + folderArray[i] + "\\";
            }
            return folderExists;
        }

        //liefert true falls der Ordner existiert (es können mehrere Unterverzeichnisse getestet werden)
        public static Boolean Exists(String _path, StorageFolder _rootFolder)
        {
            if (_path.EndsWith("\\")) {
                _path = _path.Remove(_path.Length - 1);
            }
            // An exact match with the root counts as existing without any lookup.
            if (_path.CompareTo(_rootFolder.Path) == 0)
            {
                return true;
            }
            string fullPathName;
            List<string> folders = new List<string>();
            if (_path.StartsWith(_rootFolder.Path))
            {
                fullPathName = _path;
                // Only the leading root path is removed, with the backslash that follows a root
                // path that has none at its end.
                folders.AddRange(_path.Substring(_rootFolder.Path.Length).TrimStart('\\').Split(new char[] { '\\' }));
            }
            else
            {
                fullPathName = _rootFolder.Path;
                if (!fullPathName.EndsWith(@"\"))
                {
                    fullPathName = fullPathName + @"\";
                }
                fullPathName = fullPathName + _path;
                folders.AddRange(_path.Split(new char[] { '\\' }));
            }
            if (folders.Count > 0)
            {
                StorageFolder actualFolder = _rootFolder;
                // Walks down one name per level by matching the names returned by GetFoldersSync.
                // Comparison is ordinal and case-sensitive, even though the file system is
                // case-insensitive.
                while (actualFolder.Path.CompareTo(fullPathName) != 0)
                {
                    if (folders.Count <= 0)
                    {
                        break;
                    }
                    List<StorageFolder> subFolderList = GetFoldersSync(actualFolder);
                    if (subFolderList == null)
                    {
                        break;
                    }
                    Boolean subFolderFound = false;
                    foreach (StorageFolder subFolder in subFolderList)
                    {
                        if (subFolder.Name.CompareTo(folders[0]) == 0)
                        {
                            actualFolder = subFolder;
                            folders.RemoveAt(0);
                            subFolderFound = true;
                            break;
                        }
                    }
                    if (!subFolderFound)
                    {
                        break;
                    }
                }
                if (actualFolder.Path.CompareTo(fullPathName) == 0)
                {
                    return true;
                }
            }
            return false;
        }

        //liefert die Anzahl der Unterordner von _folder
        public static int CountSubFolders(StorageFolder _folder)
        {
            // A failed or timed-out listing counts as 0, so the result can't tell an error from an
            // empty folder.
            StorageFolder[] folders = GetFoldersSync(_folder)?.ToArray();
            if (folders != null)
            {
                return folders.Length;
            }
            return 0;
        }
    }
}
