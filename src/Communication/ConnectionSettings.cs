namespace caltatra.UwpDevTools.Communication
{
    /// <summary>
    /// Values of ReaderConnectionSettings.
    /// </summary>
    public static class ConnectionSettings
    {
        /// <summary>
        /// Port types (ReaderConnectionSettings.PortType): COM goes with the "COM" port prefix.
        /// </summary>
        public struct ConnectionTypes
        {
            public const short COM = 4;
        }
    }
}
