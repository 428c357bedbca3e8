/*
 * Holds single-byte iID2000 reader command codes as named constants.
 */
namespace caltatra.UwpDevTools.Communication.Protocols.iID2000
{
    /// <summary>
    /// iID2000 command bytes
    /// </summary>
    public struct CMDbytes
    {
        public const byte Reader_SendTest = 0x8B;
        public const byte Reader_SleepOn = 0x8A;
        public const byte Reader_LedControl = 0xA6;
        public const byte Reader_SetAutoOff = 0xA5;
        public const byte Reader_ReadReaderID = 0x99;
    }
}
