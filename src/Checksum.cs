using System.Collections.Generic;

namespace caltatra.UwpDevTools
{
    /// <summary>Provides Methods calculate 8 bit MOD256 Checksum and CRC16</summary>
    public static class Checksum
    {
        /// <summary>CRC: Common Polynomial 0x8408 (0x1021)</summary>
        private const int CRC_POLYNOMIAL = 0x8408;

        /// <summary>CRC: Preset Value</summary>
        private const int CRC_PRESET = 0xFFFF;

        /// <summary>Calculate the 8Bit Checksum MOD256 for a byte array through addition.</summary>
        /// <param name="_input">Byte array to calculate checksum for.</param>
        /// <param name="_crcWithData">true: add checksum bytes to returning byte array.</param>
        /// <returns>Returns the MOD256 Checksum for the requested byte array.</returns>
        public static byte[] GetMOD256(byte[] _input, bool _crcWithData)
        {
            // The sum wraps at 256, so the result is always one byte, e.g. 0xF0 + 0x20 gives 0x10.
            byte mod = 0;
            List<byte> bytesToReturn = new List<byte>();

            // With the flag set the output is the input followed by its checksum byte, otherwise
            // only the checksum byte.
            if (_crcWithData)
            {
                bytesToReturn.AddRange(_input);
            }

            for (int i = 0; i < _input.Length; i++)
            {
                // The mask keeps the running sum within 0..255, so Convert.ToByte cannot overflow
                // even though the addition is done in int.
                mod = System.Convert.ToByte((mod + _input[i]) & 0xff);
            }

            // An empty input yields a single 0x00 byte.
            bytesToReturn.Add(System.Convert.ToByte(mod & 0xff));

            return bytesToReturn.ToArray();
        }

        /// <summary>Calculate the 8Bit Checksum MOD256 for a byte array through addition.</summary>
        /// <param name="_input">Byte array to calculate checksum for.</param>
        /// <param name="_crcWithData">true: add checksum bytes to returning byte array.</param>
        /// <returns>Returns the MOD256 Checksum for the requested byte array.</returns>
        public static byte[] GetMOD256(List<byte> _input, bool _crcWithData)
        {
            // A null list throws here, before the array overload is reached.
            return GetMOD256(_input.ToArray(), _crcWithData);
        }

        /// <summary>Calculate the 8Bit Checksum MOD256 for a byte array through addition.</summary>
        /// <param name="_input">Byte array to calculate checksum for.</param>
        /// <returns>Returns the MOD256 Checksum for the requested byte array.</returns>
        public static byte[] GetMOD256(byte[] _input)
        {
            return GetMOD256(_input, false);
        }

        /// <summary>Calculate the 8Bit Checksum MOD256 for a byte array through addition.</summary>
        /// <param name="_input">Byte array to calculate checksum for.</param>
        /// <returns>Returns the MOD256 Checksum for the requested byte array.</returns>
        public static byte[] GetMOD256(List<byte> _input)
        {
            return GetMOD256(_input, false);
        }

        /// <summary>Calculate the 16Bit CRC for a byte array through CRC calculation.</summary>
        /// <param name="_input">Byte array to calculate checksum for.</param>
        /// <param name="_crcWithData">true: add checksum bytes to returning byte array.</param>
        /// <returns>Returns the 16 bit CRC value.</returns>
        public static byte[] GetCRC16(byte[] _input, bool _crcWithData)
        {
            // The register starts at 0xFFFF, so an empty input returns FF FF.
            int crc = CRC_PRESET;
            List<byte> bytesToReturn = new List<byte>();

            if (_crcWithData)
            {
                bytesToReturn.AddRange(_input);
            }

            for (int i = 0; i < _input.Length; i++)
            {
                // Each data byte is folded into the low byte of the register, and then eight
                // shifts follow. This is the bit-reflected form, which shifts right and uses the
                // reversed polynomial 0x8408.
                crc = crc ^ _input[i];

                for (int j = 0; j < 8; j++)
                {
                    if ((crc & 0x0001) > 0)
                    {
                        // The register never grows past 16 bits, because it only shifts right and
                        // 0x8408 fits in 16 bits.
                        crc = (crc >> 1) ^ CRC_POLYNOMIAL;
                    }
                    else
                    {
                        crc = crc >> 1;
                    }
                }
            }

            // The CRC goes out low byte first, so 0x1234 is appended as 34 12.
            bytesToReturn.AddRange(new byte[] { System.Convert.ToByte(crc & 0xff), System.Convert.ToByte((crc >> 8) & 0xff) });

            return bytesToReturn.ToArray();
        }

        /// <summary>Calculate the 16Bit CRC for a byte array through CRC calculation.</summary>
        /// <param name="_input">Byte array to calculate checksum for.</param>
        /// <param name="_crcWithData">true: add checksum bytes to returning byte array.</param>
        /// <returns>Returns the 16 bit CRC value.</returns>
        public static byte[] GetCRC16(List<byte> _input, bool _crcWithData)
        {
            return GetCRC16(_input.ToArray(), _crcWithData);
        }

        /// <summary>Calculate the 16Bit CRC for a byte array through CRC calculation.</summary>
        /// <param name="_input">Byte array to calculate checksum for.</param>
        /// <returns>Returns the 16 bit CRC value.</returns>
        public static byte[] GetCRC16(byte[] _input)
        {
            return GetCRC16(_input, false);
        }

        /// <summary>Calculate the 16Bit CRC for a byte array through CRC calculation.</summary>
        /// <param name="_input">Byte array to calculate checksum for.</param>
        /// <returns>Returns the 16 bit CRC value.</returns>
        public static byte[] GetCRC16(List<byte> _input)
        {
            return GetCRC16(_input, false);
        }

        /// <summary>Calculate the 16Bit CRC for a byte array through CRC calculation.</summary>
        /// <param name="_preset">CRC Value to preset CRC16 algo with.</param>
        /// <param name="_input">Byte array to calculate checksum for.</param>
        /// <param name="_crcWithData">true: add checksum bytes to returning byte array.</param>
        /// <returns>Returns the 16 bit CRC value.</returns>
        public static byte[] GetCRC16(int _preset, byte[] _input, bool _crcWithData)
        {
            // A caller can chain blocks by passing the earlier CRC back in, rebuilt from its two
            // bytes as low | (high << 8). A preset above 0xFFFF keeps its high bits through the
            // early shifts, and Convert.ToByte still gets masked values.
            int crc = _preset;
            List<byte> bytesToReturn = new List<byte>();

            if (_crcWithData)
            {
                bytesToReturn.AddRange(_input);
            }

            for (int i = 0; i < _input.Length; i++)
            {
                crc = crc ^ _input[i];

                for (int j = 0; j < 8; j++)
                {
                    if ((crc & 0x0001) > 0)
                    {
                        crc = (crc >> 1) ^ CRC_POLYNOMIAL;
                    }
                    else
                    {
                        crc = crc >> 1;
                    }
                }
            }

            bytesToReturn.AddRange(new byte[] { System.Convert.ToByte(crc & 0xff), System.Convert.ToByte((crc >> 8) & 0xff) });

            return bytesToReturn.ToArray();
        }
    }
}
