using System;
using System.Collections.Generic;
using System.IO;
using Windows.Storage;
using System.Threading.Tasks;
using Windows.Storage.FileProperties;
using caltatra.UwpDevTools.Folders;

namespace caltatra.UwpDevTools.Files
{
    /// <summary>
    /// Useful functions to manage Windows 10 files.
    /// </summary>
    public static class FilesFunctions
    {
        /// <summary>
        /// True only when the file is found within one second. Any failure, including a timeout,
        /// counts as absent.
        /// </summary>
        public static bool Exists(string _filePath)
        {
            try { return GetFileSync(_filePath) != null; }
            catch { return false; }
        }
        /// <summary>
        /// Gets a file asynchronously.
        /// </summary>
        /// <param name="_filePath">Path of the file to get</param>
        /// <returns>The StorageFile</returns>
        public static async Task<StorageFile> GetFileAsync(string _filePath)
        {
            // Unlike the sync version, errors such as a missing file or a denied access are not
            // caught and reach the caller through the task.
            return await StorageFile.GetFileFromPathAsync(_filePath);
        }
        /// <summary>
        /// Gets a file synchronously.
        /// </summary>
        /// <param name="_filePath">The path of the file to get</param>
        /// <returns>The StorageFile</returns>
        public static StorageFile GetFileSync(string _filePath)
        {
            // A null or empty path returns null at once and starts no task.
            if (string.IsNullOrEmpty(_filePath))
                return null;

            // The lookup runs on a thread-pool thread so the caller can block on it with a time
            // limit. If the limit passes, the lookup keeps running in the background and its
            // result is dropped.
            Task<StorageFile> task_to_return = Task.Run(async () => await StorageFile.GetFileFromPathAsync(_filePath));
            try
            {
                // Wait returns false after 1000 ms and the method returns null. A failed lookup
                // rethrows here as an AggregateException, which is swallowed, so a missing file
                // and a slow file both give null.
                if (task_to_return.Wait(TimeSpan.FromMilliseconds(1000)))
                    return task_to_return.Result;
            }
            catch (Exception) { }
            return null;
        }
        /// <summary>
        /// Creates a file asynchronously.
        /// </summary>
        /// <param name="_folder">The folder where the file has to be created</param>
        /// <param name="_fileName">The file name of the file to create</param>
        /// <param name="_creationCollisionOption">A CreationCollisionOption, useful to know what to do when collision</param>
        /// <returns>The StorageFile</returns>
        public static async Task<StorageFile> CreateFileAsync(StorageFolder _folder, string _fileName, CreationCollisionOption _creationCollisionOption)
        {
            return await _folder.CreateFileAsync(_fileName, _creationCollisionOption);
        }
        /// <summary>
        /// Creates a file synchronously.
        /// </summary>
        /// <param name="_folder">The folder where the file has to be created</param>
        /// <param name="_fileName">The file name of the file to create</param>
        /// <param name="_creationCollisionOption">A CreationCollisionOption, useful to know what to do when collision</param>
        /// <returns>The StorageFile</returns>
        public static StorageFile CreateFileSync(StorageFolder _folder, string _fileName, CreationCollisionOption _creationCollisionOption)
        {
            if (_folder != null)
            {
                // Same pattern as GetFileSync. A create that finishes after the one-second limit
                // may still leave the file on disk even though null is returned.
                Task<StorageFile> task_to_return = Task.Run(async () => await _folder.CreateFileAsync(_fileName, _creationCollisionOption));
                try
                {
                    if (task_to_return.Wait(TimeSpan.FromMilliseconds(1000)))
                        return task_to_return.Result;
                }
                catch (Exception) { }
            }
            return null;
        }
        /// <summary>
        /// Gets the files in a given folder, asynchronously
        /// </summary>
        /// <param name="_folder">The folder</param>
        /// <returns>A list of StorageFile</returns>
        public static async Task<IReadOnlyList<StorageFile>> GetFilesAsync(StorageFolder _folder)
        {
            return await _folder.GetFilesAsync();
        }
        /// <summary>
        /// Gets the files in a given folder, synchronously
        /// </summary>
        /// <param name="_folder">The folder</param>
        /// <returns>A list of StorageFile</returns>
        public static List<StorageFile> GetFilesSync(StorageFolder _folder)
        {
            if (_folder != null)
            {
                Task<IReadOnlyList<StorageFile>> task_to_return = Task.Run(async () => await _folder.GetFilesAsync());
                try
                {
                    if (task_to_return.Wait(TimeSpan.FromMilliseconds(1000)))
                    {
                        // The results are copied into a new List so the caller gets a list it can
                        // change.
                        List<StorageFile> files = new List<StorageFile>();
                        foreach (StorageFile file in task_to_return.Result)
                            files.Add(file);
                        return files;
                    }
                }
                catch (Exception) { }
            }
            return null;
        }
        /// <summary>
        /// Gets basic informations on a file, asynchronously
        /// </summary>
        /// <param name="_file">The file</param>
        /// <returns>A BasicProperties object</returns>
        public static async Task<BasicProperties> GetFileBasicPropertiesAsync(StorageFile _file)
        {
            return await _file.GetBasicPropertiesAsync();
        }
        /// <summary>
        /// Gets basic informations on a file, synchronously
        /// </summary>
        /// <param name="_file">The file</param>
        /// <returns>A BasicProperties object</returns>
        public static BasicProperties GetFileBasicPropertiesSync(StorageFile _file)
        {
            if (_file != null)
            {
                Task<BasicProperties> task_to_return = Task.Run(async () => await _file.GetBasicPropertiesAsync());
                try
                {
                    if (task_to_return.Wait(TimeSpan.FromMilliseconds(1000)))
                        return task_to_return.Result;
                }
                catch (Exception) { }
            }
            return null;
        }
        /// <summary>
        /// Gets the number of files in a given folder, asynchronously.
        /// </summary>
        /// <param name="_folder">The folder where number of files has to be calculated</param>
        /// <returns>The number of files</returns>
        public static async Task<int> CountFilesAsync(StorageFolder _folder)
        {
            // The sync overload returns -1 here instead of throwing.
            if (_folder == null)
                throw new ArgumentNullException();

            return (await GetFilesAsync(_folder)).Count;
        }
        /// <summary>
        /// Gets the number of files in a given folder, asynchronously.
        /// </summary>
        /// <param name="_path">The path of the folder where number of files has to be calculated</param>
        /// <returns>The number of files</returns>
        public static async Task<int> CountFilesAsync(string _path)
        {
            // The folder lookup is awaited through .Result, so this call blocks until the folder
            // is found before counting starts.
            return await CountFilesAsync(FoldersFunctions.GetFolderAsync(_path).Result);
        }
        /// <summary>
        /// Gets the number of files in a given folder, synchronously.
        /// </summary>
        /// <param name="_folder">The folder where number of files has to be calculated</param>
        /// <returns>The number of files</returns>
        public static int CountFilesSync(StorageFolder _folder)
        {
            if (_folder != null)
            {
                Task<IReadOnlyList<StorageFile>> task_to_return = Task.Run(async () => await GetFilesAsync(_folder));
                try
                {
                    if (task_to_return.Wait(TimeSpan.FromMilliseconds(1000)))
                        return task_to_return.Result.Count;
                }
                catch (Exception) { }
            }
            // -1 means the count could not be read (null folder, error or timeout). This keeps it
            // apart from 0, which is a real empty folder.
            return -1;
        }
        /// <summary>
        /// Gets the number of files in a given folder, synchronously.
        /// </summary>
        /// <param name="_path">The path of the folder where number of files has to be calculated</param>
        /// <returns>The number of files</returns>
        public static int CountFilesSync(string _path)
        {
            // The folder lookup and the count each have their own one-second limit, so this can
            // block for about two seconds.
            return CountFilesSync(FoldersFunctions.GetFolderSync(_path));
        }
        /// <summary>
        /// Deletes a file, asynchronously.
        /// </summary>
        /// <param name="_toDelete">The StorageFile</param>
        /// <returns>True if delete is OK, false otherwise</returns>
        public static async Task<bool> DeleteFileAsync(StorageFile _toDelete)
        {
            await _toDelete.DeleteAsync();

            // This returns true only when DeleteAsync finishes. A failure throws instead of
            // returning false.
            return true;
        }
        /// <summary>
        /// Deletes a file, synchronously;
        /// </summary>
        /// <param name="_toDelete">The StorageFile</param>
        /// <returns>True if delete is OK, false otherwise</returns>
        public static bool DeleteFileSync(StorageFile _toDelete)
        {
            // Unlike the other sync methods, this one does not check for null first.
            Task task_to_return = Task.Run(async () => await _toDelete.DeleteAsync());
            try
            {
                // Returns false on timeout or failure. After a timeout the delete can still
                // complete, so false does not prove the file is still there.
                if (task_to_return.Wait(TimeSpan.FromMilliseconds(1000)))
                    return true;
            }
            catch (Exception) { }
            return false;
        }
        /// <summary>
        /// Gets the names of the files in a folder, synchronously.
        /// </summary>
        /// <param name="_folder">Folder where files are in</param>
        /// <param name="_extension">Extension used to find the file; "*.*" or ".*" for everyone</param>
        /// <param name="_withOutExtension">If true, the extension is removed in the string result</param>
        /// <returns>List of strings for the files. Return an empty list if no file found</returns>
        public static List<string> GetFileNames(StorageFolder _folder, string _extension, bool _withOutExtension)
        {
            List<string> file_names = new List<string>();
            // A null folder, an error or a timeout all give null here, which becomes an empty list
            // below.
            List<StorageFile> files = FilesFunctions.GetFilesSync(_folder);

            if (files == null)
                return file_names;

            // The pattern "*.txt" becomes ".txt", and "*.*" becomes ".*", which is treated as "all
            // files" below.
            if (_extension != null && _extension.StartsWith("*."))
                _extension = _extension.Substring(1);

            foreach (StorageFile file in files)
            {
                bool valid_extension = false;

                if (_extension != null)
                {
                    // A null extension also accepts every file, but names are then kept whole even
                    // when _withOutExtension is true.
                    if (_extension.CompareTo(".*") == 0)
                        valid_extension = true;
                    else
                        valid_extension = file.Name.EndsWith(_extension, StringComparison.OrdinalIgnoreCase);
                }
                else
                    valid_extension = true;

                if (valid_extension)
                {
                    // With ".txt", "report.txt" becomes "report"; with ".*", each file loses its own
                    // extension. Only the end of the name is cut.
                    if (_withOutExtension && _extension != null)
                        file_names.Add(_extension.CompareTo(".*") == 0 ? Path.GetFileNameWithoutExtension(file.Name) : file.Name.Substring(0, file.Name.Length - _extension.Length));
                    else
                        file_names.Add(file.Name);
                }
            }
            return file_names;
        }
        /// <summary>
        /// Gets the names of the files in a folder, synchronously, from its path.
        /// </summary>
        /// <param name="_path">Path of the folder where files are in</param>
        /// <param name="_extension">Extension used to find the file; "*.*" or ".*" for everyone</param>
        /// <param name="_withOutExtension">If true, the extension is removed in the string result</param>
        /// <returns>List of strings for the files. Return an empty list if no file found</returns>
        public static List<string> GetFileNames(string _path, string _extension, bool _withOutExtension)
        {
            // If the folder cannot be found, GetFolderSync's result reaches GetFilesSync, which
            // gives an empty list when the folder is null.
            return GetFileNames(FoldersFunctions.GetFolderSync(_path), _extension, _withOutExtension);
        }
    }
}
