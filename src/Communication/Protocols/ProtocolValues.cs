namespace caltatra.UwpDevTools.Communication.Protocols
{
    /// <summary>
    /// Identifiers of the supported protocols
    /// </summary>
    public struct ProtocolValues
    {
        public const int iID2000 = 2;
        public const int iID3000 = 3;
        public const int v4 = 4;
        /// <summary>
        /// CAEN and LEGIC use values from 0x1001 up, clear of the iID numbers 2 to 4.
        /// </summary>
        public const int CAEN = 0x1001;
        public const int LEGIC = 0x1002;
    }
}
