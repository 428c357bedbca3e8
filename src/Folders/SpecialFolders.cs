/*
 * Exposes the app's local folder, the Documents library, removable-device roots and
 * Downloads-folder creation as static members. Each blocking member runs a WinRT async call on a
 * thread-pool task and waits with a fixed timeout: 500 ms for folder queries and 1000 ms for
 * creation. On timeout or any exception it returns null instead of throwing. RemovableRoot calls
 * RemovableRootList and takes its first entry, and every call queries again without caching.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Windows.Storage;

namespace caltatra.UwpDevTools.Folders
{
    public static class SpecialFolders
    {

        public static StorageFolder ApplicationData
        {
            // Reads the current application data object on each access and returns its local
            // folder.
            get { return Windows.Storage.ApplicationData.Current.LocalFolder; }
        }

        public static StorageFolder Personal
        {
            get
            {
                try
                {
                    var documentsLibrary = KnownFolders.DocumentsLibrary;
                    // The query runs on the thread pool, so its continuation does not need the
                    // calling thread that Wait blocks.
                    var t = Task.Run(async () =>
                    {
                        var r = await documentsLibrary.GetFoldersAsync();
                        return r;
                    });
                    // A failed query makes Wait throw, and a slow one throws the timeout below;
                    // both are caught, so the property yields null. The folders that were listed
                    // are not used.
                    if (!t.Wait(TimeSpan.FromMilliseconds(500)))
                    {
                        throw new TimeoutException("Removable folder cannot be retreived");
                    }
                    // The library itself, once its folder query has answered.
                    return documentsLibrary;

                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        public static StorageFolder RemovableRoot
        {
            get
            {
                try
                {
                    var list = RemovableRootList;
                    // A null or empty list falls through to null; otherwise the first removable
                    // device folder is returned.
                    if ((list != null) && (list.Count > 0))
                        return list[0];
                }
                catch (Exception)
                {

                }
                return null;
            }
        }


        public static List<StorageFolder> RemovableRootList
        {
            get
            {
                try
                {
                    var removableDevices = KnownFolders.RemovableDevices;
                    var t = Task.Run(async () =>
                    {
                        var r = await removableDevices.GetFoldersAsync();
                        return r;
                    });
                    if (!t.Wait(TimeSpan.FromMilliseconds(500)))
                    {
                        throw new TimeoutException("Removable folder cannot be retreived");
                    }
                    // An empty device set gives null rather than an empty list, so callers only
                    // need to check for null.
                    if (t.Result.Count > 0) return t.Result.ToList(); else return null;
                }
                catch (Exception)
                {
                    return null;

                }
            }
        }

        public static async Task<StorageFile> DownloadsFolder_CreateFileAsync(
            string _fileName,
            CreationCollisionOption _creationCollisionOption
            )
        {
            // Unlike the Sync variant, this lets exceptions from DownloadsFolder reach the caller.
            return await DownloadsFolder.CreateFileAsync(_fileName, _creationCollisionOption);
        }

        public static StorageFile DownloadsFolder_CreateFileSync(
            string _fileName,
            CreationCollisionOption _creationCollisionOption
            )
        {
            // The task is started before the try and is not cancelled on timeout, so creation can
            // still finish after null is returned.
            var t = Task.Run(async () => await DownloadsFolder.CreateFileAsync(_fileName, _creationCollisionOption));
            try
            {
                // A faulted task makes Wait throw, which is caught, so the method returns null.
                if (t.Wait(TimeSpan.FromMilliseconds(1000)))
                {
                    return t.Result;
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        public static async Task<StorageFolder> DownloadsFolder_CreateFolderAsync(
            string _folderName,
            CreationCollisionOption _creationCollisionOption
            )
        {
            // Exceptions from DownloadsFolder propagate here, as in the file variant.
            return await DownloadsFolder.CreateFolderAsync(_folderName, _creationCollisionOption);
        }

        public static StorageFolder DownloadsFolder_CreateFolderSync(
            string _folderName,
            CreationCollisionOption _creationCollisionOption
)
        {
            // Uses the same pattern as the file variant: a 1000 ms wait, and null on timeout or
            // failure.
            var t = Task.Run(async () => await DownloadsFolder.CreateFolderAsync(_folderName, _creationCollisionOption));
            try
            {
                if (t.Wait(TimeSpan.FromMilliseconds(1000)))
                {
                    return t.Result;
                }
            }
            catch (Exception)
            {
            }
            return null;
        }
    }
}
