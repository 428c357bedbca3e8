/*
 * Obscures ASCII text by XOR-ing every byte with one byte value and carrying the result as hex
 * text; Decrypt reverses Encrypt because XOR with the same value restores each byte. The overloads
 * without a value use the fixed default below.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using caltatra.UwpDevTools.Converter;

namespace caltatra.UwpDevTools.Cryptography
{
    public static class XOR
    {
        /// <summary>
        /// Default XOR byte; for example 'A' is 0x41, and 0x41 ^ 0xEF gives 0xAE.
        /// </summary>
        const byte XORVALUE = 0xEF;

        public static string Encrypt(string _input, byte _XORValue)
        {
            if (string.IsNullOrEmpty(_input))
                return string.Empty;

            List<byte> inputBytes = new List<byte>();

            List<byte> outputBytes = new List<byte>();

            inputBytes.AddRange(System.Text.Encoding.ASCII.GetBytes(_input));

            for (int x = 0; x < inputBytes.Count; x++)
            {
                outputBytes.Add((byte)(inputBytes[x] ^ _XORValue));
            }

            return UwpDevTools.Converter.HEXString.FromByteArray(outputBytes.ToArray());
        }

        public static string Encrypt(string _input)
        {
            return Encrypt(_input, XORVALUE);
        }

        public static string Decrypt(string _input, byte _XORValue)
        {
            if (string.IsNullOrEmpty(_input))
                return string.Empty;

            byte[] inputBytes = HEXString.ToByteArray(_input);

            for (int x = 0; x < inputBytes.Length; x++)
            {
                // XOR-ing again with the same byte undoes Encrypt in place, so the input must be
                // hex produced with the same value to return the original text.
                inputBytes[x] ^= _XORValue;
            }

            return ASCII.FromByteArray(inputBytes);
        }

        public static string Decrypt(string _input)
        {
            return Decrypt(_input, XORVALUE);
        }
    }
}
