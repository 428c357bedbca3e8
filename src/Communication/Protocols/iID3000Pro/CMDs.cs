/*
 * Builds iID3000Pro reader commands through get3000Command, which adds the parameter count, the
 * parameters, a CRC16 and, when the flag is set, a trailing 0x33. Single-value EEPROM overloads
 * taking an int use the one-byte-address command up to 0xff and the extended command above that.
 * Overloads taking a count or an array always use the extended form.
 */
using System.Collections.Generic;

namespace caltatra.UwpDevTools.Communication.Protocols.iID3000Pro
{
    public static class CMDs
    {
        #region Reader commands
        public static byte[] Reader_ReadReaderID(bool _addBTSeqNum)
        { return ProtocolCommands.get3000Command(CMDbytes.Reader_ReadReaderID, null, _addBTSeqNum); }
        public static byte[] Reader_SetAutoOff(byte _value, bool _addBTSeqNum)
        { return ProtocolCommands.get3000Command(CMDbytes.Reader_SetAutoOff, new byte[] { _value }, _addBTSeqNum); }

        public static byte[] Reader_ReadEEPROM(byte _addr, bool _addBTSeqNum)
        { return ProtocolCommands.get3000Command(CMDbytes.Reader_ReadEEPROM, new byte[] { _addr }, _addBTSeqNum); }
        public static byte[] Reader_ReadEEPROM(int _addr, bool _addBTSeqNum)
        {
            if (_addr <= 0xff)
                return ProtocolCommands.get3000Command(CMDbytes.Reader_ReadEEPROM, new byte[] { (byte)(_addr & 0xff) }, _addBTSeqNum);
            // Only bits 16–23, 8–15 and 0–7 are sent, so higher bits are dropped. For example,
            // 0x012345 gives parameters 01 23 45 01, where the final 1 fills the slot the other
            // overload uses for the count.
            return ProtocolCommands.get3000Command(CMDbytes.Reader_ReadEEPROM_Ext, new byte[] { (byte)((_addr & 0x00ff0000) >> 16), (byte)((_addr & 0x0000ff00) >> 8), (byte)((_addr & 0x000000ff) >> 0), 1 }, _addBTSeqNum);
        }
        /// <summary>
        /// Always uses the extended form, even for addresses up to 0xff.
        /// </summary>
        public static byte[] Reader_ReadEEPROM(int _addr, byte _numToRead, bool _addBTSeqNum)
        { return ProtocolCommands.get3000Command(CMDbytes.Reader_ReadEEPROM_Ext, new byte[] { (byte)((_addr & 0x00ff0000) >> 16), (byte)((_addr & 0x0000ff00) >> 8), (byte)((_addr & 0x000000ff) >> 0), _numToRead }, _addBTSeqNum); }
        public static byte[] Reader_WriteEEPROM(byte _addr, byte _value, bool _addBTSeqNum)
        { return ProtocolCommands.get3000Command(CMDbytes.Reader_WriteEEPROM, new byte[] { _addr, _value }, _addBTSeqNum); }
        public static byte[] Reader_WriteEEPROM(int _addr, byte _value, bool _addBTSeqNum)
        {
            if (_addr <= 0xff)
                return ProtocolCommands.get3000Command(CMDbytes.Reader_WriteEEPROM, new byte[] { (byte)(_addr & 0xff), _value }, _addBTSeqNum);
            // The value takes the slot that the extended read commands use for the count.
            return ProtocolCommands.get3000Command(CMDbytes.Reader_WriteEEPROM_Ext, new byte[] { (byte)((_addr & 0x00ff0000) >> 16), (byte)((_addr & 0x0000ff00) >> 8), (byte)((_addr & 0x000000ff) >> 0), _value }, _addBTSeqNum);
        }
        /// <summary>
        /// Always uses the extended form. The values follow the three address bytes, and a null
        /// array throws ArgumentNullException in AddRange.
        /// </summary>
        public static byte[] Reader_WriteEEPROM(int _addr, byte[] _values, bool _addBTSeqNum)
        {
            List<byte> param = new List<byte>();
            param.Add((byte)((_addr & 0x00ff0000) >> 16));
            param.Add((byte)((_addr & 0x0000ff00) >> 8));
            param.Add((byte)((_addr & 0x000000ff) >> 0));
            param.AddRange(_values);
            return ProtocolCommands.get3000Command(CMDbytes.Reader_WriteEEPROM_Ext, param.ToArray(), _addBTSeqNum);
        }
        #endregion
    }
}
