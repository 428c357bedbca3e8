using System.Text;

namespace caltatra.UwpDevTools.Converter
{
    /// <summary>
    /// 6-bit packed text as UHF UID tags carry it (ISO/IEC 15962): each 6-bit value v stands for the
    /// character v + 0x40 when below 0x20, else for v itself; the value 0x20 (space) ends the text.
    /// </summary>
    public static class ASCII_6bit
    {
        public static string ToASCIIString(byte[] _bytes, int _startIndex)
        {
            StringBuilder text = new StringBuilder();
            int bitCount = (_bytes.Length - _startIndex) * 8;
            for (int bit = 0; bit + 6 <= bitCount; bit += 6)
            {
                int value = 0;
                for (int index = 0; index < 6; index++)
                {
                    int pos = bit + index;
                    value = (value << 1) | ((_bytes[_startIndex + pos / 8] >> (7 - pos % 8)) & 1);
                }
                if (value == 0x20)
                    break;
                text.Append((char)(value < 0x20 ? value + 0x40 : value));
            }
            return text.ToString();
        }
    }
}
