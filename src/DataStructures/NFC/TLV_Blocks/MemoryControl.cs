using System;

namespace caltatra.UwpDevTools.DataStructures.NFC.TLV_Blocks
{
    /// <summary>
    /// Memory Control is used to describe Chunk of memory not readable as T/L/V
    /// </summary>
    public class MemoryControl
    {
        // Tag of Memory Control TLV is 2
        // Length is 3  Byte[0]==3
        private byte Position;
        /// <summary>
        /// A size byte of 0 stands for 256 bytes, so values run from 1 to 256.
        /// </summary>
        private byte Size;
        private byte PartialPageControl;

        /// <summary>
        /// Actual Page Address, which is indicated by this TLV
        /// </summary>
        public int PageAddress
        {
            get
            {
                // The high nibble of the position byte is the page and the low nibble is the byte
                // offset.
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
        /// Number of Bytes, which are reserved by this TLV
        /// </summary>
        public int NumberOfBytes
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
                // Only the low nibble is used, as an exponent giving 2^n bytes per page. The high
                // nibble is kept but not read.
                return (PartialPageControl & 0x0F);
            }
        }
        /// <summary>
        /// Creates a Memory Control Object from TLV Bytes
        /// </summary>
        /// <param name="_memControlTlvBytes">The Memory Control TLV Bytes (From NFC Tag)</param>
        public MemoryControl(byte[] _memControlTlvBytes)
        {
            // The array has to hold the whole TLV: tag 2, length 3 and three value bytes.
            if (_memControlTlvBytes.Length != 5)
            {
                throw new ArgumentException("Not enough bytes to contain a Memory Control TLV");
            }
            if (_memControlTlvBytes[0] != NFC_TLV.T_MemoryControlTLV)
            {
                throw new ArgumentException("Bytes do not represent a Memory Control TLV");
            }
            if (_memControlTlvBytes[1] != 0x03)
            {
                throw new ArgumentException("Bytes do not represent a Memory Control TLV (Wrong L value)");
            }
            this.Position = _memControlTlvBytes[2];
            this.Size = _memControlTlvBytes[3];
            this.PartialPageControl = _memControlTlvBytes[4];
        }
        /// <summary>
        /// Gets Byte Address Which the TLV is refering to
        /// </summary>
        public int GetByteAddr()
        {
            // Page times 2^BytesPerPage plus offset. For example, position 0x21 with control 0x02
            // gives 2*4+1 = 9.
            return (int)(PageAddress * Math.Pow(2, BytesPerPage) + ByteOffset);
        }
        public byte[] ToByteArray()
        {
            // The three value bytes are written back exactly as read, so a parsed TLV round-trips
            // unchanged.
            return new byte[] { NFC_TLV.T_MemoryControlTLV, 0x03, Position, Size, PartialPageControl };
        }
    }
}
