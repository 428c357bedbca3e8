// Stand-in for the Windows Runtime's Windows.ApplicationModel.Package: the app's installed location is the
// folder the program runs from.
using Windows.Storage;

namespace Windows.ApplicationModel
{
    public class Package
    {
        public static Package Current { get; } = new Package();

        public StorageFolder InstalledLocation
        {
            get { return new StorageFolder(global::System.AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\')); }
        }
    }
}

namespace Windows.ApplicationModel.Core
{
    /// <summary>Imported by the library, nothing of it is used.</summary>
    internal static class CoreApplication
    {
    }
}
