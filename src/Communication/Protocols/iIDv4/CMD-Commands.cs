/*
 * Builds v4 reader frames and holds the two-byte command codes and the get/set parameter bytes
 * they use. CMDs passes a group byte, a code array from these structs and a parameter array to
 * getv4Command. getv4Command frames them with 0x02 0x44, a two-byte length and a CRC16. Members of
 * Reader_CMDs and StdParams are used unqualified through the using static lines.
 */
using System.Collections.Generic;
using static caltatra.UwpDevTools.Communication.Protocols.iIDv4.Reader_CMDs;
using static caltatra.UwpDevTools.Communication.Protocols.iIDv4.StdParams;

namespace caltatra.UwpDevTools.Communication.Protocols.iIDv4
{
    public class CMDs
    {
        #region Reader commands
        /// <summary>
        /// Worked frame: the length is 1 group byte + 2 code bytes + 1 parameter byte + 2 CRC bytes
        /// = 6. The frame is therefore 02 44 00 06, the group byte, 10 FF, 01, and then the CRC
        /// over all the preceding bytes.
        /// </summary>
        public static byte[] Reader_ReadReaderID()
        { return ProtocolCommands.getv4Command(CMDGroups.Reader, GetReaderInformation, GET); }
        /// <summary>
        /// Parameters are GET_byte, the controller byte, a three-byte address with the most
        /// significant byte first, then the count; bits of _addr above 23 are dropped. For example,
        /// controller 0, address 0x000100 and count 4 give 01 00 00 01 00 04 and a length field of
        /// 00 0B (1 + 2 + 6 + 2).
        /// </summary>
        public static byte[] Reader_ReadEEPROM(byte _controller, int _addr, byte _numToRead)
        { return ProtocolCommands.getv4Command(CMDGroups.Reader, ReadWriteConfigEEPROM, new byte[] { GET_byte, _controller, (byte)((_addr & 0x00ff0000) >> 16), (byte)((_addr & 0x0000ff00) >> 8), (byte)((_addr & 0x000000ff) >> 0), _numToRead }); }
        /// <summary>
        /// Starts with SET_byte (0x00) where a read starts with GET_byte (0x01). The bytes to write
        /// follow the address with no count byte, and a null _toWrite throws ArgumentNullException.
        /// </summary>
        public static byte[] Reader_WriteEEPROM(byte _controller, int _addr, byte[] _toWrite)
        {
            List<byte> param = new List<byte>();
            param.Add(SET_byte);
            param.Add(_controller);
            param.Add((byte)((_addr & 0x00ff0000) >> 16));
            param.Add((byte)((_addr & 0x0000ff00) >> 8));
            param.Add((byte)((_addr & 0x000000ff) >> 0));
            param.AddRange(_toWrite);
            return ProtocolCommands.getv4Command(CMDGroups.Reader, ReadWriteConfigEEPROM, param.ToArray());
        }
        #endregion
    }
    /// <summary>
    /// Reader-group codes. In each entry the first byte is the code and the second is 0xff, and
    /// getv4Command copies the whole array into the frame, so both bytes are sent.
    /// </summary>
    public struct Reader_CMDs
    {
        #region v3101
        /// <summary>
        /// static readonly fixes only the array reference. These arrays are shared by every frame
        /// built from them, so their bytes must not be written.
        /// </summary>
        public static readonly byte[] GetReaderInformation = new byte[] { 0x10, 0xff };
        public static readonly byte[] GetSetBaudrate = new byte[] { 0x12, 0xff };
        public static readonly byte[] GetSetRFState = new byte[] { 0x14, 0xff };
        public static readonly byte[] GetSetPower = new byte[] { 0x16, 0xff };
        public static readonly byte[] GetSetRFFrequency = new byte[] { 0x18, 0xff };
        public static readonly byte[] GetSetQ = new byte[] { 0x1a, 0xff };
        public static readonly byte[] GetStartStopAutoHop = new byte[] { 0x1c, 0xff };
        /// <summary>
        /// Most codes step by two; this one and Separator in SCRIPT_CMDs are odd values that sit
        /// between their neighbours.
        /// </summary>
        public static readonly byte[] GetSetHoppingStep = new byte[] { 0x1d, 0xff };
        public static readonly byte[] GetSetFilterProfile = new byte[] { 0x1e, 0xff };
        public static readonly byte[] GetSetOptionflag = new byte[] { 0x20, 0xff };
        public static readonly byte[] SelectAntenna = new byte[] { 0x22, 0xff };
        public static readonly byte[] ReadWriteConfigEEPROM = new byte[] { 0x24, 0xff };
        public static readonly byte[] SoftReset = new byte[] { 0x26, 0xff };
        public static readonly byte[] GetHardwareInformation = new byte[] { 0x28, 0xff };
        public static readonly byte[] DeviceOff = new byte[] { 0x2a, 0xff };
        public static readonly byte[] ReadWriteDataMemory = new byte[] { 0x2c, 0xff };
        public static readonly byte[] SetOutput = new byte[] { 0x2e, 0xff };
        public static readonly byte[] SetBuzzer = new byte[] { 0x30, 0xff };
        public static readonly byte[] SetLED = new byte[] { 0x32, 0xff };
        public static readonly byte[] Display = new byte[] { 0x34, 0xff };
        public static readonly byte[] ReadWriteTimeDate = new byte[] { 0x36, 0xff };
        public static readonly byte[] StopScript = new byte[] { 0x38, 0xff };
        #endregion
        #region v3102
        public static readonly byte[] Bluetooth = new byte[] { 0x3A, 0xff };
        #endregion
        #region v3103
        public static readonly byte[] GetBattery = new byte[] { 0x3c, 0xff };
        public static readonly byte[] GetTrigger = new byte[] { 0x3e, 0xff };
        public static readonly byte[] AutoOffUhf = new byte[] { 0x40, 0xff };
        public static readonly byte[] GetInternalSensor = new byte[] { 0x42, 0xff };
        #endregion
        #region v3109
        public static readonly byte[] SpcTrigger = new byte[] { 0x44, 0xff };
        #endregion
    }
    /// <summary>
    /// UHF codes in the same two-byte layout. Values such as 0x10 also appear in Reader_CMDs,
    /// LEGIC_CMDs, SCRIPT_CMDs and Service_CMDs, so a code is only distinct together with the group
    /// byte that getv4Command writes before it.
    /// </summary>
    public struct UHF_CMDs
    {
        public static readonly byte[] ReadEPCCode = new byte[] { 0x10, 0xff };
        public static readonly byte[] ReadWords = new byte[] { 0x12, 0xff };
        public static readonly byte[] WriteWord = new byte[] { 0x14, 0xff };
        public static readonly byte[] Kill = new byte[] { 0x16, 0xff };
        public static readonly byte[] Lock = new byte[] { 0x18, 0xff };
        public static readonly byte[] Access = new byte[] { 0x1a, 0xff };
        public static readonly byte[] BlockWrite = new byte[] { 0x1c, 0xff };
        public static readonly byte[] BlockErase = new byte[] { 0x1e, 0xff };
        public static readonly byte[] DirectCustomCommands = new byte[] { 0xd0, 0xff };
        public static readonly byte[] ExtendedDirectCustomCommands = new byte[] { 0xd2, 0xff };
        public static readonly byte[] ReadTemperature = new byte[] { 0xb0, 0xff };
        #region v3103 SENSORGROUP
        public static readonly byte[] GetSensorUHF = new byte[] { 0xc0, 0xff };
        #endregion
    }
    /// <summary>
    /// HF codes in the same two-byte layout; they start at 0x20 rather than 0x10.
    /// </summary>
    public struct HF_CMDs
    {
        #region v3101
        public static readonly byte[] ReadUID_ISO15693 = new byte[] { 0x20, 0xff };
        public static readonly byte[] ReadUID_iIDG = new byte[] { 0x22, 0xff };
        public static readonly byte[] ReadUID_ISO14443A = new byte[] { 0x24, 0xff };
        public static readonly byte[] ReadUID_ISO14443B = new byte[] { 0x26, 0xff };
        public static readonly byte[] ReadROC_iIDL = new byte[] { 0x30, 0xff };
        public static readonly byte[] ReadROC_iIDG = new byte[] { 0x32, 0xff };
        public static readonly byte[] WriteBlock_ISO15693 = new byte[] { 0x40, 0xff };
        public static readonly byte[] ReadBlock_ISO15693 = new byte[] { 0x42, 0xff };
        public static readonly byte[] LockBlock_ISO15693 = new byte[] { 0x44, 0xff };
        public static readonly byte[] Transparent_ISO15693 = new byte[] { 0x46, 0xff };
        public static readonly byte[] ReadBlock_iIDG = new byte[] { 0x50, 0xff };
        public static readonly byte[] WriteBlock_iIDG = new byte[] { 0x52, 0xff };
        public static readonly byte[] ReadBlock16_iIDG = new byte[] { 0x54, 0xff };
        public static readonly byte[] WriteBlock16_iIDG = new byte[] { 0x56, 0xff };
        public static readonly byte[] SetLockBit_iIDG = new byte[] { 0x58, 0xff };
        public static readonly byte[] ReadBlock_iIDL = new byte[] { 0x60, 0xff };
        public static readonly byte[] WriteBlock_iIDL = new byte[] { 0x62, 0xff };
        public static readonly byte[] WriteConfig_iIDL = new byte[] { 0x64, 0xff };
        public static readonly byte[] ReadBlockI2C_iIDL = new byte[] { 0x66, 0xff };
        public static readonly byte[] WriteBlockI2C_iIDL = new byte[] { 0x68, 0xff };
        public static readonly byte[] ReadI2C_1_iIDL = new byte[] { 0x6a, 0xff };
        public static readonly byte[] WriteI2C_1_iIDL = new byte[] { 0x6c, 0xff };
        #endregion
    }
    /// <summary>
    /// Two-entry LEGIC table in the same layout.
    /// </summary>
    public struct LEGIC_CMDs
    {
        public static readonly byte[] ReadUID_LEGIC_RF = new byte[] { 0x10, 0xff };
        public static readonly byte[] Transparent = new byte[] { 0xd0, 0xff };
    }
    /// <summary>
    /// Script codes in the same layout. Separator (0x2F) is the only odd value here and sits in its
    /// own region.
    /// </summary>
    public struct SCRIPT_CMDs
    {
        public static readonly byte[] GetTrigger_OLD = new byte[] { 0x10, 0xff };
        public static readonly byte[] Wait = new byte[] { 0x12, 0xff };
        public static readonly byte[] Sleep = new byte[] { 0x14, 0xff };
        public static readonly byte[] Branch = new byte[] { 0x16, 0xff };
        public static readonly byte[] ifBranch = new byte[] { 0x18, 0xff };
        public static readonly byte[] GetSetWorkingRegister = new byte[] { 0x1a, 0xff };
        public static readonly byte[] IncDecWorkingRegister = new byte[] { 0x1c, 0xff };
        public static readonly byte[] HostOutput = new byte[] { 0x1e, 0xff };
        public static readonly byte[] HostInput = new byte[] { 0x20, 0xff };
        public static readonly byte[] ExecuteHostInput = new byte[] { 0x22, 0xff };
        public static readonly byte[] DisplayMenu = new byte[] { 0x24, 0xff };
        public static readonly byte[] SetSelectedMenu = new byte[] { 0x26, 0xff };
        public static readonly byte[] WriteMPCDataset = new byte[] { 0x28, 0xff };
        public static readonly byte[] Stack = new byte[] { 0x2A, 0xff };
        public static readonly byte[] Convert = new byte[] { 0x2c, 0xff };
        public static readonly byte[] Replace = new byte[] { 0x2e, 0xff };
        #region v3108
        public static readonly byte[] Separator = new byte[] { 0x2F, 0xff };
        #endregion
        public static readonly byte[] BtEject = new byte[] { 0x30, 0xff };
        public static readonly byte[] FindAndReplace = new byte[] { 0x32, 0xff };
    }
    /// <summary>
    /// Service codes, spaced further apart (0x10, 0x30, 0x50, 0x80) than in the other tables.
    /// </summary>
    public struct Service_CMDs
    {
        public static readonly byte[] ServiceReader = new byte[] { 0x10, 0xff };
        public static readonly byte[] ServiceAS3993 = new byte[] { 0x30, 0xff };
        public static readonly byte[] ServiceCLRC663 = new byte[] { 0x50, 0xff };
        public static readonly byte[] ServiceLEGIC = new byte[] { 0x80, 0xff };
    }
    /// <summary>
    /// Single-byte selectors that v4 get/set commands send as their first parameter: GET is 0x01
    /// and SET is 0x00.
    /// </summary>
    public struct StdParams
    {
        public static readonly byte GET_byte = 0x01;
        public static readonly byte SET_byte = 0x00;
        /// <summary>
        /// Static field initializers run in textual order, so GET_byte and SET_byte must stay above
        /// these lines. If they were moved below, GET would capture the default 0 instead of 0x01.
        /// </summary>
        public static readonly byte[] GET = new byte[] { GET_byte };
        public static readonly byte[] SET = new byte[] { SET_byte };
    }
}
