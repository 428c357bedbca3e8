namespace caltatra.UwpDevTools.Communication.Protocols.iID3000
{
    /// <summary>
    /// iID3000 reader commands, by the command bytes of iID3000Pro.CMDbytes.
    /// </summary>
    public enum Reader_CMDs : byte
    {
        GetRdID = iID3000Pro.CMDbytes.Reader_GetID,
        GetSerialNumber = iID3000Pro.CMDbytes.Reader_ReadReaderID
    }

    public static class iID3000Values
    {
        /// <summary>
        /// Answer code of a command that succeeded (97, 0x61).
        /// </summary>
        public const byte ANSWER_OK = 97;

        public static string getAnswerCodeString(byte _answerCode)
        {
            return _answerCode == ANSWER_OK ? "OK" : string.Format("Error {0:X2}", _answerCode);
        }
    }
}

namespace caltatra.UwpDevTools.Communication.Protocols._3000Commands
{
    public static class Reader_Data
    {
        /// <summary>
        /// A GetRdID answer carries this in its answer code byte (byte 6), which must also be the success code.
        /// </summary>
        public const byte GetRdIDResponseLength = iID3000.iID3000Values.ANSWER_OK;
    }
}
