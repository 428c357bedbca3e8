/*
 * Builds iID2000 reader commands through get2000Command, which appends a MOD256 checksum and, when
 * the flag is set, a trailing 0x22.
 */
namespace caltatra.UwpDevTools.Communication.Protocols.iID2000
{
    public class CMDs
    {
        #region Reader commands
        public static byte[] Reader_ReadReaderID(bool _addBTSeqNum)
        { return ProtocolCommands.get2000Command(CMDbytes.Reader_ReadReaderID, null, _addBTSeqNum); }
        public static byte[] Reader_SetAutoOff(byte _value, bool _addBTSeqNum)
        { return ProtocolCommands.get2000Command(CMDbytes.Reader_SetAutoOff, new byte[] { _value }, _addBTSeqNum); }
        #endregion
    }
}
