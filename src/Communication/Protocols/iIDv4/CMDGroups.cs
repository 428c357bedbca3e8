/*
 * Byte constants naming command groups; every value is a multiple of 16, so its low four bits are
 * zero.
 */
namespace caltatra.UwpDevTools.Communication.Protocols.iIDv4
{
    public struct CMDGroups
    {
        public const byte Reader = 16;
        public const byte UHF = 48;
        public const byte HF = 80;
        public const byte LEGIC = 112;
        public const byte SCRIPT = 208;
        public const byte SERVICE = 240;
    }

}
