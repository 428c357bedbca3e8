using System;

namespace caltatra.UwpDevTools.DataStructures.NFC.TLV_Blocks
{
    /// <summary>
    /// Defines locking shemantics. Byte address on Tag Architecture
    /// </summary>
    public class LockControl
    {
        // Tag of Lock  Control TLV is 1
        // Lenght is 3 (Byte[0] ==3)
        private byte Position;
        /// <summary>
        /// A size byte of 0 stands for 256 bits, so values run from 1 to 256.
        /// </summary>
        private byte Size;
        private byte PageControl;

        /// <summary>
        /// Actual Page Address, which is indicated by this TLV
        /// </summary>
        public int PageAddress
        {
            get
            {
                // The high nibble of the position byte is the page and the low nibble is the byte
                // offset within it.
                return (Position & 0xF0) >> 4;
            }
        }
        /// <summary>
        /// Byte Offset, which is indicated by this TLV
        /// </summary>
        public int ByteOffset
        {
            get
            {
                return (Position & 0x0F);
            }
        }
        /// <summary>
        /// Number of Bits, which are locked by this TLV
        /// </summary>
        public int NumberOfBits
        {
            get
            {
                if (Size == 0)
                {
                    return 256;
                }
                else
                {
                    return (Size);
                }
            }
        }
        /// <summary>
        /// Bytes per Page, which are addressed byte by this TLV
        /// </summary>
        public int BytesPerPage
        {
            get
            {
                // Stored as an exponent, so the page size is 2 to the power of this value.
                return (PageControl & 0x0F);
            }
        }
        /// <summary>
        /// Number of Bytes which are locked per lock bit
        /// </summary>
        public int BytesLockedPerLockBit
        {
            get
            {
                // The high nibble is also an exponent, and GetNumBytesLockedPerLockBit turns it
                // into a byte count.
                return ((PageControl & 0xF0) >> 4);
            }
        }
        /// <summary>
        /// Create Lock Control TLV Object From TLV Bytes
        /// </summary>
        /// <param name="_lockControlTlvBytes">The Lock Control TLV Bytes (From NFC Tag)</param>
        public LockControl(byte[] _lockControlTlvBytes)
        {
            // The array has to hold the whole TLV: tag 1, length 3 and three value bytes.
            if (_lockControlTlvBytes.Length != 5)
            {
                throw new ArgumentException("Not enough bytes to contain a Lock Control TLV");
            }
            if (_lockControlTlvBytes[0] != NFC_TLV.T_LockControlTLV)
            {
                throw new ArgumentException("Bytes do not represent a Lock Control TLV");
            }
            if (_lockControlTlvBytes[1] != 0x03)
            {
                throw new ArgumentException("Bytes do not represent a Lock Control TLV (Wrong L value)");
            }
            this.Position = _lockControlTlvBytes[2];
            this.Size = _lockControlTlvBytes[3];
            this.PageControl = _lockControlTlvBytes[4];
        }
        /// <summary>
        /// Gets Byte Address Which the TLV is refering to
        /// </summary>
        public int GetByteAddr()
        {
            // Page times 2^BytesPerPage plus offset. For example, position 0x42 with page control
            // 0x03 gives 4*8+2 = 34.
            return (int)(PageAddress * Math.Pow(2, BytesPerPage) + ByteOffset);
        }
        /// <summary>
        /// Gets number of locked bytes per lock bit (two to the power of value)
        /// </summary>
        public int GetNumBytesLockedPerLockBit()
        {
            // A nibble of 4 means 16 bytes are locked per bit.
            return (int)Math.Pow(2, BytesLockedPerLockBit);
        }
        public byte[] ToByteArray()
        {
            // The three value bytes are written back exactly as read, so a parsed TLV round-trips
            // unchanged.
            return new byte[] { NFC_TLV.T_LockControlTLV, 0x03, Position, Size, PageControl };
        }
    }
}
