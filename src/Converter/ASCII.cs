using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace caltatra.UwpDevTools.Converter
{
    /// <summary>
    /// Converts between text and its ASCII bytes (one byte a character).
    /// </summary>
    public static class ASCII
    {
        public static string FromByteArray(IEnumerable<byte> _bytes)
        {
            return Encoding.ASCII.GetString(_bytes.ToArray());
        }

        public static byte[] ToByteArray(string _text)
        {
            return Encoding.ASCII.GetBytes(_text);
        }
    }
}
