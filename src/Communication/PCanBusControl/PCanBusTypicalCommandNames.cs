/*
 * Holds the operation names that PCanBusController compares against in its command-result handler
 * to drive detect, restart, scan and stepping between devices. Changing a value changes which
 * commands the handler reacts to.
 */
namespace caltatra.UwpDevTools.Communication.PCanBusControl
{
    /// <summary>
    /// Typical command names for PCanBus Communication
    /// </summary>
    public struct PCanBusTypicalCommandNames
    {
        public const string DETECT_START = "START_DETECT";
        public const string DETECT_READER = "DETECT";

        public const string RESTART_READER = "RESTART";
        public const string RESTART_READERS_COMPLETED = "RESTART_READERS_COMPLETED";
        public const string RESTART_PBCs_COMPLETED = "RESTART_PBCs_COMPLETED";
        public const string RESTART_COMPLETED = "RESTART_COMPLETED";

        public const string SCAN_SCRIPT = "SCAN";
        public const string NOREADER_SENDHEARTBEAT = "NO READER - SEND HEARTBEAT";

        /// <summary>
        /// NEXT_DEVICE advances through detected readers, and NEXT_DEVICE_PBC advances through
        /// detected PBCs.
        /// </summary>
        public const string NEXT_DEVICE = "NEXT_DEVICE";
        public const string NEXT_DEVICE_PBC = "NEXT_DEVICE_PBC";
    }
}
