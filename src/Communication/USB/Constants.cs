using caltatra.UwpDevTools.Communication.Protocols;

namespace caltatra.UwpDevTools.Communication.USB
{
    /// <summary>
    /// Protocol, frequency and port type values of a reader, as ReaderConnectionSettings holds them (ProtocolType,
    /// InterfaceType, PortType).
    /// </summary>
    public static class Constants
    {
        public const short PROT_2000 = ProtocolValues.iID2000;
        public const short PROT_3000 = ProtocolValues.iID3000;
        public const short PROT_V4 = ProtocolValues.v4;
        public const short PROT_CAEN = ProtocolValues.CAEN;
        public const short PROT_LEGIC = ProtocolValues.LEGIC;

        public const short wFREQU_125k = 125;
        public const short wFREQU_1356 = 1356;
        public const short wFREQU_868 = 868;

        public const short wPT_BLUETOOTH = 2;
        public const short wPT_USB = 3;
        public const short wPT_RS232 = 4;
    }
}
