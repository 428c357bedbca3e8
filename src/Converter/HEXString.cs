using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace caltatra.UwpDevTools.Converter
{
    /// <summary>
    /// Bytes as hex text, two upper-case digits a byte, with an optional separator between them.
    /// </summary>
    public static class HEXString
    {
        public static string FromByteArray(byte[] _bytes)
        {
            return FromByteArray(_bytes, string.Empty);
        }

        public static string FromByteArray(byte[] _bytes, string _separator)
        {
            return string.Join(_separator, _bytes.Select(b => b.ToString("X2")));
        }

        public static string FromByte(byte _byte)
        {
            return _byte.ToString("X2");
        }

        /// <summary>
        /// Reads hex digits in pairs; any character that is not a hex digit (a separator) is skipped.
        /// An odd number of digits throws a FormatException.
        /// </summary>
        public static byte[] ToByteArray(string _hex)
        {
            string digits = new string(_hex.Where(Uri.IsHexDigit).ToArray());
            if (digits.Length % 2 != 0)
                throw new FormatException("odd number of hex digits: " + _hex);
            List<byte> bytes = new List<byte>();
            for (int index = 0; index < digits.Length; index += 2)
                bytes.Add(byte.Parse(digits.Substring(index, 2), NumberStyles.HexNumber));
            return bytes.ToArray();
        }

        public static byte ToByte(string _hex)
        {
            return byte.Parse(_hex.Trim(), NumberStyles.HexNumber);
        }
    }
}
