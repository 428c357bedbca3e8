/*
 * Checks NFC tag handling: NFC_TLV_Manager fed block by block from a tag image, TLV length forms,
 * and NDEF message and record parsing. It also covers truncated and oversized data, and a lookup
 * in the display font table. Expected values are traced from small hex images that start with a
 * capability container (CC) block: E1 10, then a size byte (times 8 gives the data area in bytes),
 * then 00.
 */
using System;
using System.Linq;
using caltatra.UwpDevTools.Converter;
using caltatra.UwpDevTools.DataStructures.NFC;
using caltatra.UwpDevTools.DataStructures.NFC.TLV_Blocks;
using caltatra.UwpDevTools.HostControl.Visualization.Display.Parameters.Fonts;
using Xunit;

namespace caltatra.UwpDevTools.Tests
{
    public class NfcTests
    {
        /// <summary>
        /// The CC declares 0x12 × 8 = 144 bytes. Next comes an NDEF TLV 03 0B carrying 11 bytes:
        /// record header D1, type length 1, payload length 7, type 'T', payload 02 'en' 'Hi!!'. An
        /// FE terminator and two padding bytes follow, 20 bytes in all.
        /// </summary>
        private static readonly byte[] TagImage = HEXString.ToByteArray("E1 10 12 00 03 0B D1 01 07 54 02 65 6E 48 69 21 21 FE 00 00");

        [Fact]
        public void TagIsReadBlockByBlockIntoItsNdefMessage()
        {
            var manager = new NFC_TLV_Manager(true);
            // Reading starts at block 3, where the CC block sits.
            Assert.Equal(3, manager.NextBlockToRead);
            // Blocks 3 and 4 hold the CC plus the first four TLV bytes 03 0B D1 01.
            manager.AddReadBytes(TagImage.Take(8).ToArray());
            Assert.Equal(0x12 * 8, manager.CC_Block.MemoryInBytes);
            Assert.Empty(manager.NfcTlvList);
            // The TLV totals 2 + 11 = 13 bytes, and 4 are read. The remaining 9 are rounded up to
            // whole 4-byte blocks, giving 12; the same rule gives 8 and then 4 below.
            Assert.Equal(12, manager.StillToRead);
            manager.AddReadBytes(TagImage.Skip(8).Take(4).ToArray());
            Assert.Equal(8, manager.StillToRead);
            manager.AddReadBytes(TagImage.Skip(12).Take(4).ToArray());
            Assert.Equal(4, manager.StillToRead);
            manager.AddReadBytes(TagImage.Skip(16).ToArray());
            Assert.Equal(0, manager.StillToRead);
            // Five 4-byte blocks have been read from block 3, so the next block is 8.
            Assert.Equal(8, manager.NextBlockToRead);

            NDEF_Message.NDEF_Record record = manager.GetNdefRecordsOfFirstNdefMessage().Single();
            Assert.True(record.MB && record.ME && record.SR);
            Assert.Equal(1, record.TNF);
            Assert.Equal("T", ASCII.FromByteArray(record.Type));
            Assert.Equal("\u0002enHi!!", ASCII.FromByteArray(record.Payload));
            Assert.Single(manager.GetNdefMessages());
            // The bytes to write are the 13-byte NDEF TLV plus the FE terminator, taken from the
            // image starting after the CC block.
            Assert.Equal(TagImage.Skip(4).Take(14), manager.GetTlvBytesToWrite());

            NDEF_Message message = NFC_TLV.GetNdefMessages(TagImage.Skip(4).ToArray()).Single();
            // ToByteArray yields the message with its 03 0B TLV header but without the terminator.
            Assert.Equal(TagImage.Skip(4).Take(13), message.ToByteArray());
            Assert.Equal(record.Payload, message.GetRecords()[0].Payload);
            // Terminator and Null TLVs serialize as the type byte alone, with no length byte.
            Assert.Equal(new byte[] { 0xFE }, new NFC_TLV(new TerminatorTlv()).ToByteArray());
            Assert.Equal(new byte[] { 0x00 }, new NFC_TLV(new NullTlv()).ToByteArray());

            // a TLV that starts in the last block of the data area is read too
            byte[] fullTag = HEXString.ToByteArray("E1 10 02 00 03 0A D1 01 06 54 02 65 6E 48 69 21 03 02 D0 00");
            var lastBlock = new NFC_TLV_Manager(true);
            var blocksRead = new System.Collections.Generic.List<int>();
            // Each pass reads StillToRead bytes at NextBlockToRead; the offset subtracts 3 because
            // the image begins at block 3.
            for (int toRead = 4; toRead > 0; toRead = lastBlock.StillToRead)
            {
                blocksRead.Add(lastBlock.NextBlockToRead);
                lastBlock.AddReadBytes(fullTag.Skip((lastBlock.NextBlockToRead - 3) * 4).Take(toRead).ToArray());
            }
            // The CC size 02 gives 16 data bytes in blocks 4 to 7. The first TLV fills 12 bytes,
            // so block 5 is read together with block 6. A second TLV 03 02 starting in block 7
            // still makes a third read.
            Assert.Equal(new[] { 3, 4, 5, 7 }, blocksRead);
            Assert.Equal(2, lastBlock.GetNdefMessages().Length);
        }

        [Fact]
        public void LongLengthsUseTheThreeByteForm()
        {
            // 254 and 300 lie on either side of the FF marker that introduces the three-byte
            // length form.
            foreach (int length in new[] { 254, 300 })
            {
                var tlv = new NFC_TLV(NFC_TLV.T_ProprietaryTLV, Enumerable.Repeat((byte)0x5A, length).ToArray());
                byte[] bytes = tlv.ToByteArray();
                Assert.Equal(tlv.TotalByteLength, bytes.Length);
                var parsed = new NFC_TLV(bytes);
                Assert.Equal(length, parsed.L);
                Assert.Equal(tlv.V, parsed.V);
                Assert.Equal(bytes.Length, NFC_TLV.GetTlvTotalLength(bytes));
            }
            // The 300-byte value is written as type FD, then FF, then the length 0x012C
            // big-endian.
            Assert.Equal(new byte[] { 0xFD, 0xFF, 0x01, 0x2C }, new NFC_TLV(NFC_TLV.T_ProprietaryTLV, new byte[300]).ToByteArray().Take(4));
        }

        [Fact]
        public void TruncatedTlvStaysPendingAndOversizedImageThrows()
        {
            var manager = new NFC_TLV_Manager(false);
            // With false, the first bytes are parsed as a TLV, not a CC block. The long length 01
            // 00 asks for 256 more bytes, and no TLV is listed until they arrive.
            manager.AddReadBytes(new byte[] { 0x03, 0xFF, 0x01, 0x00 });
            Assert.Empty(manager.NfcTlvList);
            Assert.Equal(256, manager.StillToRead);
            // A Null TLV followed by a truncated 03 05 TLV yields only the Null TLV.
            Assert.Single(NFC_TLV.GetTlvList(new byte[] { 0x00, 0x03, 0x05, 0xD1 }));
            // The record claims a 7-byte payload, but the TLV holds only 3 bytes, so reading its
            // records throws.
            Assert.Throws<ArgumentException>(() => new NDEF_Message(new byte[] { 0x03, 0x03, 0xD1, 0x01, 0x07 }).GetRecords());

            var small = new NFC_TLV_Manager(true);
            // The CC allows 8 bytes, but the TLV takes 10 and the terminator one more, so building
            // the write image throws.
            small.AddReadBytes(HEXString.ToByteArray("E1 10 01 00 03 08 D1 01 04 54 02 65 6E 48 FE 00"));
            Assert.Throws<Exception>(() => small.GetTlvBytesToWrite());
            var full = new NFC_TLV_Manager(true);
            // Here the 8-byte TLV fills the 8-byte area exactly, and the write image is just those
            // 8 bytes with no terminator.
            full.AddReadBytes(HEXString.ToByteArray("E1 10 01 00 03 06 D1 01 02 54 02 65"));
            Assert.Equal(0, full.StillToRead);
            Assert.Equal(8, full.GetTlvBytesToWrite().Length);
        }

        [Fact]
        public void FontTableFindsGlyphsBySize()
        {
            Assert.Equal('A', DisplayFontTable.GetCharacterDescriptor('A', FONT_SIZE.BIG).Character);
            Assert.Equal(2u, DisplayFontTable.GetCharacterDescriptor('A', FONT_SIZE.BIG).HeightPxBytes);
            Assert.Equal(new byte[] { 248, 38, 38, 248, 0 }, DisplayFontTable.GetCharacterDescriptor('A', FONT_SIZE.SMALL).Data);
            // '^' is found in the small font only; the big table returns null for it.
            Assert.Null(DisplayFontTable.GetCharacterDescriptor('^', FONT_SIZE.BIG));
            Assert.NotNull(DisplayFontTable.GetCharacterDescriptor('^', FONT_SIZE.SMALL));
        }
    }
}
