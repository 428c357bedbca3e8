// Stand-in for the Windows Runtime's Windows.Storage (StorageFolder, StorageFile, ApplicationData, KnownFolders,
// DownloadsFolder, FileProperties.BasicProperties) and System.IO.WindowsRuntimeStorageExtensions, over System.IO.
// Paths use '\' as the separator like the host; child paths are the parent's path, '\' and the name, which a
// folder matches ignoring case like the host's file system. The roots
// are real folders: ApplicationData.Current.LocalFolder is UWP_LOCALFOLDER, KnownFolders.DocumentsLibrary is
// UWP_DOCUMENTS, KnownFolders.RemovableDevices is UWP_REMOVABLE (each subfolder a drive) and DownloadsFolder is
// UWP_DOWNLOADS, each an environment variable with a folder below ~/.local/share/UwpDevTools as its default.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage.FileProperties;
using IO = global::System.IO;

namespace Windows.Storage
{
    public enum CreationCollisionOption
    {
        GenerateUniqueName,
        ReplaceExisting,
        FailIfExists,
        OpenIfExists
    }

    public abstract class StorageItem
    {
        protected StorageItem(string _path)
        {
            Path = _path;
        }

        public string Path { get; }

        public string Name
        {
            get { return Path.TrimEnd('\\', '/').Split('\\', '/').Last(); }
        }

        /// <summary>The path as this machine's file system takes it.</summary>
        internal string NativePath
        {
            get { return Path.Replace('\\', '/'); }
        }

        internal static string Child(string _parent, string _name)
        {
            return _parent.TrimEnd('\\') + "\\" + _name;
        }

        /// <summary>A root folder as the host gives it: its path ends with '\'.</summary>
        internal static StorageFolder Root(string _setting, string _default)
        {
            string path = global::System.Environment.GetEnvironmentVariable(_setting);
            if (string.IsNullOrEmpty(path))
                path = IO.Path.Combine(global::System.Environment.GetFolderPath(global::System.Environment.SpecialFolder.LocalApplicationData), "UwpDevTools", _default);
            IO.Directory.CreateDirectory(path);
            return new StorageFolder(path.TrimEnd('/', '\\') + "\\");
        }
    }

    public class StorageFolder : StorageItem
    {
        internal StorageFolder(string _path) : base(_path) { }

        /// <summary>
        /// Runs on the calling thread and returns a Task that is already complete; the host's
        /// StorageFolder.GetFolderFromPathAsync and the other storage methods return an
        /// IAsyncOperation that finishes later. Code that only awaits the result sees no
        /// difference.
        /// </summary>
        public static Task<StorageFolder> GetFolderFromPathAsync(string _path)
        {
            var folder = new StorageFolder(_path);
            if (!IO.Directory.Exists(folder.NativePath))
                throw new IO.FileNotFoundException("folder not found", _path);
            return Task.FromResult(folder);
        }

        public Task<StorageFolder> CreateFolderAsync(string _name, CreationCollisionOption _option)
        {
            if (string.IsNullOrEmpty(_name))
                throw new global::System.ArgumentException("a folder needs a name", nameof(_name));
            string path = Child(Path, Match(_name));
            var folder = new StorageFolder(path);
            if (IO.Directory.Exists(folder.NativePath))
            {
                if (_option == CreationCollisionOption.FailIfExists)
                    throw new IO.IOException("folder exists: " + path);
                if (_option == CreationCollisionOption.ReplaceExisting)
                    IO.Directory.Delete(folder.NativePath, true);
                if (_option == CreationCollisionOption.GenerateUniqueName)
                    return CreateFolderAsync(UniqueName(_name, p => IO.Directory.Exists(p)), _option);
            }
            IO.Directory.CreateDirectory(folder.NativePath);
            return Task.FromResult(folder);
        }

        /// <summary>
        /// Like the host, an existing file is kept under OpenIfExists and emptied under
        /// ReplaceExisting. Here that happens through File.WriteAllBytes, synchronously, before the
        /// completed Task is returned.
        /// </summary>
        public Task<StorageFile> CreateFileAsync(string _name, CreationCollisionOption _option)
        {
            var file = new StorageFile(Child(Path, Match(_name)));
            bool exists = IO.File.Exists(file.NativePath);
            if (exists && _option == CreationCollisionOption.FailIfExists)
                throw new IO.IOException("file exists: " + file.Path);
            if (exists && _option == CreationCollisionOption.GenerateUniqueName)
                return CreateFileAsync(UniqueName(_name, p => IO.File.Exists(p)), _option);
            if (!exists || _option == CreationCollisionOption.ReplaceExisting)
                IO.File.WriteAllBytes(file.NativePath, new byte[0]);
            return Task.FromResult(file);
        }

        public Task<StorageFile> GetFileAsync(string _name)
        {
            return StorageFile.GetFileFromPathAsync(Child(Path, Match(_name)));
        }

        /// <summary>The name of this folder's entry that _name names ignoring case, as the host matches it; else _name.</summary>
        private string Match(string _name)
        {
            string[] names = IO.Directory.Exists(NativePath) ? IO.Directory.GetFileSystemEntries(NativePath).Select(IO.Path.GetFileName).ToArray() : new string[0];
            return names.Contains(_name) ? _name : names.FirstOrDefault(n => string.Equals(n, _name, global::System.StringComparison.OrdinalIgnoreCase)) ?? _name;
        }

        public Task<IReadOnlyList<StorageFolder>> GetFoldersAsync()
        {
            IReadOnlyList<StorageFolder> folders = IO.Directory.GetDirectories(NativePath).OrderBy(p => p)
                .Select(p => new StorageFolder(Child(Path, IO.Path.GetFileName(p)))).ToList();
            return Task.FromResult(folders);
        }

        public Task<IReadOnlyList<StorageFile>> GetFilesAsync()
        {
            IReadOnlyList<StorageFile> files = IO.Directory.GetFiles(NativePath).OrderBy(p => p)
                .Select(p => new StorageFile(Child(Path, IO.Path.GetFileName(p)))).ToList();
            return Task.FromResult(files);
        }

        private string UniqueName(string _name, global::System.Func<string, bool> _exists)
        {
            string stem = IO.Path.GetFileNameWithoutExtension(_name), extension = IO.Path.GetExtension(_name);
            int number = 2;
            while (_exists(new StorageFolder(Child(Path, $"{stem} ({number}){extension}")).NativePath))
                number++;
            return $"{stem} ({number}){extension}";
        }
    }

    public class StorageFile : StorageItem
    {
        internal StorageFile(string _path) : base(_path) { }

        public static Task<StorageFile> GetFileFromPathAsync(string _path)
        {
            var file = new StorageFile(_path);
            if (!IO.File.Exists(file.NativePath))
                throw new IO.FileNotFoundException("file not found", _path);
            return Task.FromResult(file);
        }

        public Task<BasicProperties> GetBasicPropertiesAsync()
        {
            return Task.FromResult(new BasicProperties((ulong)new IO.FileInfo(NativePath).Length));
        }

        /// <summary>
        /// Deleting a file that is already gone does nothing here, because File.Delete ignores a
        /// missing file. The host's StorageFile.DeleteAsync throws FileNotFoundException for an
        /// item that no longer exists.
        /// </summary>
        public Task DeleteAsync()
        {
            IO.File.Delete(NativePath);
            return Task.CompletedTask;
        }
    }

    public class ApplicationData
    {
        public static ApplicationData Current { get; } = new ApplicationData();

        public StorageFolder LocalFolder
        {
            get { return StorageItem.Root("UWP_LOCALFOLDER", "LocalState"); }
        }
    }

    public static class KnownFolders
    {
        public static StorageFolder DocumentsLibrary
        {
            get { return StorageItem.Root("UWP_DOCUMENTS", "Documents"); }
        }

        public static StorageFolder RemovableDevices
        {
            get { return StorageItem.Root("UWP_REMOVABLE", "RemovableDevices"); }
        }
    }

    public static class DownloadsFolder
    {
        public static Task<StorageFile> CreateFileAsync(string _name, CreationCollisionOption _option)
        {
            return StorageItem.Root("UWP_DOWNLOADS", "Downloads").CreateFileAsync(_name, _option);
        }

        public static Task<StorageFolder> CreateFolderAsync(string _name, CreationCollisionOption _option)
        {
            return StorageItem.Root("UWP_DOWNLOADS", "Downloads").CreateFolderAsync(_name, _option);
        }
    }
}

namespace Windows.Storage.FileProperties
{
    public class BasicProperties
    {
        internal BasicProperties(ulong _size)
        {
            Size = _size;
        }

        public ulong Size { get; }
    }
}

namespace Windows.Storage.Pickers
{
    /// <summary>Imported by the library, nothing of it is used.</summary>
    internal static class FileOpenPicker
    {
    }
}

namespace System.IO
{
    /// <summary>Stand-in for the Windows Runtime's stream extensions of a storage file.</summary>
    public static class WindowsRuntimeStorageExtensions
    {
        public static global::System.Threading.Tasks.Task<Stream> OpenStreamForReadAsync(this global::Windows.Storage.StorageFile _file)
        {
            return global::System.Threading.Tasks.Task.FromResult<Stream>(File.OpenRead(_file.NativePath));
        }
    }
}
