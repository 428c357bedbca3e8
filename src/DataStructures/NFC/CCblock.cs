/*
 * Decodes a four-byte tag capability block: a fixed first byte, a version byte, a memory size byte
 * and an access byte. Each nibble or scaled value is exposed through read-only properties.
 */
using System;

namespace caltatra.UwpDevTools.DataStructures.NFC
{
    public class CCblock
    {
        private byte VersionNumber;
        private byte MemSize;
        private byte RWAccess;

        /// <summary>
        /// Version 0x12 gives major 1, minor 2 and "1.2".
        /// </summary>
        public int VersionMajor { get { return ((VersionNumber & 0xF0) >> 4); } }
        public int VersionMinor { get { return (VersionNumber & 0x0F); } }
        public string VersionSupported { get { return string.Format("{0}.{1}", VersionMajor, VersionMinor); } }

        /// <summary>
        /// The size byte counts 8-byte units, so 0x12 (18) means 144 bytes.
        /// </summary>
        public int MemoryInBytes { get { return MemSize * 8; } }

        /// <summary>
        /// A nibble of 0 grants access. A write nibble of 0xF marks writing disabled; any other
        /// write value is neither granted nor disabled.
        /// </summary>
        public int ReadAccess { get { return ((RWAccess & 0xF0) >> 4); } }
        public bool IsReadGranted { get { return ReadAccess == 0x00; } }
        public int WriteAccess { get { return (RWAccess & 0x0F); } }
        public bool IsWriteGranted { get { return WriteAccess == 0x00; } }
        public bool IsWriteDisabled { get { return WriteAccess == 0xF; } }

        /// <summary>
        /// Only the first four bytes are read; extra bytes are ignored.
        /// </summary>
        public CCblock(byte[] _ccBlockBytes)
        {
            if(_ccBlockBytes.Length < 4)
            {
                throw new ArgumentException("Not enough bytes for a CC Block");
            }

            if(_ccBlockBytes[0] != 0xE1)
            {
                throw new ArgumentException("Magic number not present!");
            }

            VersionNumber = _ccBlockBytes[1];
            MemSize = _ccBlockBytes[2];
            RWAccess = _ccBlockBytes[3];
        }
    }
}
