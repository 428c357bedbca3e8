/*
 * Before any test runs, a module initializer creates a unique temporary root with LocalState,
 * Removable, Documents and Downloads folders. It publishes those folders through UWP_* environment
 * variables and names "lo" as the network adapter. Tests then find their files through Root.
 * WaitFor polls a condition for up to ten seconds, treating IOException as not yet true.
 * FreeUdpPort returns a loopback UDP port the system picked.
 */
using System;
using System.IO;
using System.Threading;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// The compiler matches this attribute by its full name, so declaring it lets Initialize run as
    /// a module initializer when the framework does not supply the type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace caltatra.UwpDevTools.Tests
{
    /// <summary>Points the host's app folders (the stand-ins' settings) at a fresh temporary folder and its network at loopback before any test runs.</summary>
    internal static class TestSetup
    {
        /// <summary>
        /// Set once by Initialize; the GUID-based name keeps each run away from files left by
        /// earlier runs.
        /// </summary>
        internal static string Root;

        /// <summary>
        /// Runs when the test module loads, so the variables are set before any test code reads the
        /// folders.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Initialize()
        {
            Root = Path.Combine(Path.GetTempPath(), "UwpDevToolsTests_" + Guid.NewGuid().ToString("N"));
            foreach (string folder in new[] { "LocalState", "Removable", "Documents", "Downloads" })
                Directory.CreateDirectory(Path.Combine(Root, folder));
            Environment.SetEnvironmentVariable("UWP_LOCALFOLDER", Path.Combine(Root, "LocalState"));
            Environment.SetEnvironmentVariable("UWP_REMOVABLE", Path.Combine(Root, "Removable"));
            Environment.SetEnvironmentVariable("UWP_DOCUMENTS", Path.Combine(Root, "Documents"));
            Environment.SetEnvironmentVariable("UWP_DOWNLOADS", Path.Combine(Root, "Downloads"));
            Environment.SetEnvironmentVariable("UWP_NETWORK_ADAPTER", "lo");
        }

        /// <summary>Waits until the condition holds, at most 10 s.</summary>
        internal static bool WaitFor(Func<bool> _condition)
        {
            // The deadline is fixed once at the start, and the condition is checked every 20 ms
            // until it holds or the deadline passes.
            DateTime end = DateTime.Now.AddSeconds(10);
            while (!Holds(_condition))
            {
                if (DateTime.Now > end)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }

        /// <summary>A UDP port that is free on 127.0.0.1 now.</summary>
        internal static int FreeUdpPort()
        {
            // Binding to port 0 lets the system choose a free port. The socket is closed on
            // return, so the port is only free at that moment.
            using (var client = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0)))
                return ((System.Net.IPEndPoint)client.Client.LocalEndPoint).Port;
        }

        private static bool Holds(Func<bool> _condition)
        {
            // An IOException, such as a file still held open by a logger, counts as the condition
            // not holding yet.
            try { return _condition(); }
            catch (IOException) { return false; }
        }
    }
}
