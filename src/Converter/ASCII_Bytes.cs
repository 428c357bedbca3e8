namespace caltatra.UwpDevTools.Converter
{
    /// <summary>
    /// Bytes carried as their hex text in ASCII bytes, two characters a byte: { 0x02, 0xAB } is "02AB" as bytes.
    /// </summary>
    public static class ASCII_Bytes
    {
        public static byte[] FromByteArray(byte[] _bytes)
        {
            return ASCII.ToByteArray(HEXString.FromByteArray(_bytes));
        }

        public static byte[] ToByteArray(byte[] _asciiBytes)
        {
            return HEXString.ToByteArray(ASCII.FromByteArray(_asciiBytes));
        }
    }
}
