/*
 * Reads the installed package's AppxManifest.XML and extracts capability names or file type values
 * from it. Each reader runs two thread-pool tasks in sequence, one to find the file and one to
 * open it, waits up to one second for each, and then parses the stream with XDocument. A timeout
 * or any exception gives null rather than an empty list. The Capability_ properties call
 * GetCapabilities on every read, so each access reads and parses the file again, and they report
 * false when it returns null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Windows.ApplicationModel;

namespace caltatra.UwpDevTools
{
    #region UwpManifestTools

    /// <summary>
    /// Provides static classes to handle UWP Manifesto XML of running application.
    /// </summary>
    public static class UwpManifestTools
    {
        /// <summary>
        /// Get List of all (string) Capabilties defined in the running UWP App Manifest (AppManifest.XML)
        /// </summary>
        /// <returns>List of <see cref="string"/> of all defined Capabilities in AppManifest.XML</returns>
        public static List<string> GetCapabilities()
        {
            // The await runs inside a thread-pool task, so the synchronous Wait below does not
            // rely on the calling thread to resume it.
            Task<Windows.Storage.StorageFile> t = Task.Run(async () =>
            {
                return await Package.Current.InstalledLocation.GetFileAsync("AppxManifest.XML");
            });

            try
            {
                // On timeout Wait returns false and the method returns null while the lookup may
                // still finish in the background; a faulted lookup makes Wait throw, which the
                // outer catch absorbs.
                if (t.Wait(TimeSpan.FromMilliseconds(1000)))
                {
                    Task<Stream> tt = Task.Run(async () =>
                    {
                        return await t.Result.OpenStreamForReadAsync();
                    });

                    try
                    {
                        // A second one-second budget, so a call can block for about two seconds in
                        // the worst case.
                        if (tt.Wait(TimeSpan.FromMilliseconds(1000)))
                        {
                            using (Stream xmlManifestStream = tt.Result)
                            {
                                var doc = XDocument.Load(xmlManifestStream);

                                List<string> theList = new List<string>();

                                // First throws when the manifest has no Capabilities element in
                                // this namespace; the catch turns that into a null result.
                                foreach (XElement xel in doc.Root.Descendants(XName.Get("Capabilities", @"http://schemas.microsoft.com/appx/manifest/foundation/windows10")).First().Descendants())
                                {
                                    // The local name ignores namespace prefixes, so elements such
                                    // as Capability and DeviceCapability from any namespace are
                                    // all collected.
                                    if (xel.Name.LocalName.Contains("Capability"))
                                    {
                                        string s;
                                        // A missing Name attribute makes Attribute return null and
                                        // Value throw; the catch skips that element instead of
                                        // failing the whole list.
                                        try { s = xel.Attribute("Name").Value; }
                                        catch { s = null; }

                                        if (!string.IsNullOrEmpty(s))
                                        {
                                            theList.Add(s);
                                        }
                                    }
                                }

                                // An empty list here means the section was read but held no named
                                // entries; duplicates are kept.
                                return theList;
                            }
                        }
                        else
                        {
                            // A stream that opens after the wait is closed then.
                            tt.ContinueWith(_t => _t.Result.Dispose(), TaskContinuationOptions.OnlyOnRanToCompletion);
                        }
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }

            return null;
        }

        /// <summary>
        /// Is Capability <b>serialcommunication</b> defined?
        /// </summary>
        public static bool Capability_SerialCommunicationDefined
        {
            get
            {
                List<string> capabilities = GetCapabilities();
                // The comparison is case-insensitive, so "SerialCommunication" also counts.
                return (capabilities != null) && capabilities.Any(x => x.Equals("serialcommunication", StringComparison.InvariantCultureIgnoreCase));
            }
        }

        /// <summary>
        /// Is Capability <b>removableStorage</b> defined?
        /// </summary>
        public static bool Capability_StorageRemovableDefined
        {
            get
            {
                List<string> capabilities = GetCapabilities();
                return (capabilities != null) && capabilities.Any(x => x.Equals("removableStorage", StringComparison.InvariantCultureIgnoreCase));
            }
        }

        /// <summary>
        /// Is Capability <b>documentsLibrary</b> defined?
        /// </summary>
        public static bool Capability_StorageDocumentsDefined
        {
            get
            {
                List<string> capabilities = GetCapabilities();
                return (capabilities != null) && capabilities.Any(x => x.Equals("documentsLibrary", StringComparison.InvariantCultureIgnoreCase));
            }
        }


        /// <summary>
        /// Get List of all (string) FileTypeAssociations defined in the running UWP App Manifest (AppManifest.XML)
        /// </summary>
        /// <returns>List of <see cref="string"/> of all defined FileTypeAssociations in AppManifest.XML</returns>
        public static List<string> GetFileTypeAssociations()
        {
            Task<Windows.Storage.StorageFile> t = Task.Run(async () =>
            {
                return await Package.Current.InstalledLocation.GetFileAsync("AppxManifest.XML");
            });

            try
            {
                if (t.Wait(TimeSpan.FromMilliseconds(1000)))
                {
                    Task<Stream> tt = Task.Run(async () =>
                    {
                        return await t.Result.OpenStreamForReadAsync();
                    });

                    try
                    {
                        if (tt.Wait(TimeSpan.FromMilliseconds(1000)))
                        {
                            using (Stream xmlManifestStream = tt.Result)
                            {
                                var doc = XDocument.Load(xmlManifestStream);

                                List<string> theList = new List<string>();

                                // Collects every FileType element in the uap namespace anywhere in
                                // the document; without First, a manifest with none yields an
                                // empty list rather than null.
                                foreach (XElement xel in doc.Root.Descendants(XName.Get("FileType", @"http://schemas.microsoft.com/appx/manifest/uap/windows10")))
                                {
                                    string s;
                                    // Value joins all text inside the element, for example ".txt".
                                    try { s = xel.Value; }
                                    catch { s = null; }

                                    if (!string.IsNullOrEmpty(s))
                                    {
                                        theList.Add(s);
                                    }
                                }

                                return theList;
                            }
                        }
                        else
                        {
                            // A stream that opens after the wait is closed then.
                            tt.ContinueWith(_t => _t.Result.Dispose(), TaskContinuationOptions.OnlyOnRanToCompletion);
                        }
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }

            // Null signals that the manifest could not be found, opened or parsed within the time
            // limits.
            return null;
        }
    }

    #endregion UwpManifestTools
}
