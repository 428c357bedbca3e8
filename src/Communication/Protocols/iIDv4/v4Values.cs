namespace caltatra.UwpDevTools.Communication.Protocols.iIDv4
{
    public static class v4Values
    {
        /// <summary>
        /// Byte 1 of a v4 frame (ProtocolCommands.getv4Command writes 02 44).
        /// </summary>
        public enum DataElementType : byte
        {
            SOD = 0x44
        }

        public static string getAnswerCodeString(byte _answerCode)
        {
            return _answerCode == 0 ? "OK" : string.Format("Error {0:X2}", _answerCode);
        }
    }
}
