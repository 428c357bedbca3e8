/*
 * Tests the data structures, converters and hashing helpers: UHF tag decoding with XPC words and
 * RSSI, reader information and heartbeat battery ratings, PCAN detect and scan records, script
 * saves, MD5 and XOR, and hex and ASCII conversion. Pack6bit and DetectRecord build the byte input
 * the decoders expect. DetectRecord is internal so other test classes can build the same records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using caltatra.UwpDevTools.Communication.InterfaceControl;
using caltatra.UwpDevTools.Communication.PCanBusControl;
using caltatra.UwpDevTools.Communication.SpcInterfaceControl;
using caltatra.UwpDevTools.Converter;
using caltatra.UwpDevTools.Cryptography;
using caltatra.UwpDevTools.DataStructures;
using Xunit;

namespace caltatra.UwpDevTools.Tests
{
    public class DataStructureTests
    {
        /// <summary>Packs text into 6-bit values (ISO/IEC 15962) ended by 0x20, as a UID tag holds it.</summary>
        private static byte[] Pack6bit(string _text)
        {
            // Characters at 0x40 and above lose 0x40 ('A' becomes 1); digits and space keep their
            // value, which already fits in six bits. A final 0x20 ends the text.
            var bits = new List<bool>();
            foreach (int value in _text.Select(c => c >= 0x40 ? c - 0x40 : c).Concat(new[] { 0x20 }))
                for (int bit = 5; bit >= 0; bit--) bits.Add(((value >> bit) & 1) != 0);
            while (bits.Count % 16 != 0) bits.Add(false);
            // Packs the bits eight to a byte, highest bit first, after padding to whole 16-bit
            // words. For "A": 000001 100000 then four zero bits gives 0x06 0x00.
            return Enumerable.Range(0, bits.Count / 8).Select(i => (byte)Enumerable.Range(0, 8).Sum(b => bits[i * 8 + b] ? 0x80 >> b : 0)).ToArray();
        }

        [Fact]
        public void UhfTagsDecodeEpcAndUidWithXpcAndRssi()
        {
            // Two PC bytes (0x30 0x00), then "ABCD" as the EPC.
            byte[] epc = { 0x30, 0x00, 0x41, 0x42, 0x43, 0x44 };
            byte[] xpc2 = { 0x32, 0x26, 0x80, 0x01, 0x00, 0x02, 0xDE, 0xAD };
            // 0x09 then the AFI 0xA5, then the packed UID text.
            byte[] uid = new byte[] { 0x09, 0xA5 }.Concat(Pack6bit("37SLHMICSLA1234")).ToArray();
            var read = new List<byte> { 3, (byte)epc.Length };
            read.AddRange(epc);
            // For the second and third tags the length covers three extra bytes ahead of the tag.
            // The expected RSSI values match 0x8064 read as signed 16-bit (-32668) and 0x01F4
            // (500), each divided by ten.
            read.AddRange(new byte[] { (byte)(xpc2.Length + 3), 0x00, 0x80, 0x64 });
            read.AddRange(xpc2);
            read.AddRange(new byte[] { (byte)(uid.Length + 3), 0x00, 0x01, 0xF4 });
            read.AddRange(uid);

            UHF_TagUII[] tags = UHF_TagUII.DecodeFromReadEPC(read.ToArray(), false, out double[] rssi);
            Assert.Equal(new[] { -3266.8, 50.0 }, rssi);
            Assert.True(tags[0].IsEPC);
            Assert.Equal("ABCD", tags[0].GetASCII());
            Assert.Equal("41 42 43 44", tags[0].GetStringHEX());
            Assert.Null(tags[0].XPC_W1);
            Assert.Equal(new byte[] { 0x80, 0x01 }, tags[1].XPC_W1);
            Assert.Equal(new byte[] { 0x00, 0x02 }, tags[1].XPC_W2);
            Assert.Equal(new byte[] { 0xDE, 0xAD }, tags[1].UII);
            Assert.Equal(0x13, tags[1].GetEPCAttributeBits());
            Assert.True(tags[2].IsUID);
            Assert.Equal(0xA5, tags[2].GetAFI());
            Assert.True(tags[2].IsMssUID);
            // The MSS form splits the text into more groups than the generic UID form on the next
            // line.
            Assert.Equal("37S-LH-MICS-L A 1 234", tags[2].Get_UHF_TagUID_MSS().UIDString);
            Assert.Equal("37S-LH-MICS-LA1234", tags[2].Get_UHF_TagUID().UIDString);

            // With the antenna flag set, the frame starts with two more bytes (1, 2); one tag is
            // decoded and no RSSI array is given.
            UHF_TagUII[] byAntenna = UHF_TagUII.DecodeFromReadEPC(new byte[] { 1, 2, 1, (byte)epc.Length }.Concat(epc).ToArray(), true, out rssi);
            Assert.Single(byAntenna);
            Assert.Null(rssi);
            // A PC word marking an XPC, with no XPC bytes after it, is rejected.
            Assert.Throws<Exception>(() => new UHF_TagUII(new byte[] { 0x32, 0x00, 0x80 }));
            Assert.Throws<Exception>(() => new UHF_TagUID_MSS("37SLHACMEL12"));
        }

        [Fact]
        public void BatteryRatingsFollowTheThresholds()
        {
            byte[] readerData = { 0x01, 0x02, 0x03, 0x10, 0x11, 0x20, 0x21, 0x80 };
            var info = new ReaderInformationEventArgs(ReaderState.READER_CONNECTED, readerData, new byte[] { 0, 0x03, 0xE8, 0x03, 0x20 });
            // The ID bytes 01 02 03 are read low byte first: 0x030201 = 197121.
            Assert.Equal(197121, info.readerIDAsInteger);
            Assert.Equal(BatStatus.PERFECT, info.batStatus);
            readerData[7] = 0x00;
            info = new ReaderInformationEventArgs(ReaderState.READER_CONNECTED, readerData, new byte[] { 0, 0x03, 0xE8, 0x03, 0xE8 });
            // With the last reader byte cleared, the test expects only two ID bytes to be used
            // (0x0201).
            Assert.Equal(0x0201, info.readerIDAsInteger);
            Assert.Equal(BatStatus.MEDIUM, info.batStatus);
            // Seven bytes of reader data are one too few.
            Assert.Throws<Exception>(() => new ReaderInformationEventArgs(ReaderState.READER_CONNECTED, new byte[7]));

            Assert.Equal(197121, new ReaderHeartbeatEventArgs(new byte[] { 1, 2, 3 }).ReaderId);
            // Voltage words 0x041A (1050) against 0x03E8 (1000) rate GOOD; 0x0100 (256) rates LOW.
            Assert.Equal(BatStatus.GOOD, new ReaderHeartbeatEventArgs(new byte[] { 1, 2, 3 }, new byte[] { 0x04, 0x1A, 0x03, 0xE8 }).BatStatus);
            Assert.Equal(BatStatus.LOW, new ReaderHeartbeatEventArgs(new byte[] { 1, 2, 3 }, new byte[] { 0x01, 0x00, 0x03, 0xE8 }).BatStatus);
            Assert.Throws<ArgumentException>(() => new ReaderHeartbeatEventArgs(new byte[] { 1, 2 }));
        }

        /// <summary>A detect record: version 0 1, type, ID 01 02 03, HW, FW, mode, type char, count, extra byte, names.</summary>
        internal static byte[] DetectRecord(byte _type, byte _count, byte _extra, string _names)
        {
            // Version 0 1, the type, ID 01 02 03, HW 10 02 (read "10.02"), FW 01 02 03 (read
            // "01.02.03"), mode 00, 'B', the count, the extra byte, then the names.
            return new byte[] { 0, 1, _type, 1, 2, 3, 0x10, 0x02, 0x01, 0x02, 0x03, 0x00, (byte)'B', _count, _extra }
                .Concat(ASCII.ToByteArray(_names)).ToArray();
        }

        [Fact]
        public void PCanDetectAndScanInformationIsParsed()
        {
            // The 32 name characters split into two 16-character fields, friendly name then
            // location. The screen string shows the address's high byte, 1A.
            var reader = new PCanBusReaderInformationEventArgs(0x1A00, DetectRecord(2, 4, 0, "FRIENDLY NAME 16LOCATION NAME 16"));
            Assert.True(reader.IsValid);
            Assert.Equal(197121, reader.ReaderId);
            Assert.Equal("10.02", reader.HwInfo);
            Assert.Equal("01.02.03", reader.FwInfo);
            Assert.Equal("LOCATION NAME 16", reader.LocationName);
            Assert.Equal("1A\tReader", reader.GetScreenString());
            Assert.False(new PCanBusReaderInformationEventArgs(0x1A00, null).IsValid);

            byte[] module = DetectRecord(3, 1, 5, "MODULE NAME 16..LOCATION 16.....");
            // Take(14) keeps a type-1 header through its count byte (1). The count limits the list
            // to one of the two module records. The module's extra byte 5 becomes the low byte of
            // its address: 0x2B00 + 5 = 0x2B05.
            var pbc = new PCanBusPbcInformationEventArgs(0x2B00, DetectRecord(1, 1, 0, "").Take(14).Concat(module).Concat(module).ToArray());
            Assert.Single(pbc.ModuleInfoList);
            Assert.Equal(0x2B05u, pbc.ModuleInfoList[0].PCanAddress);
            Assert.Equal("2B05\tReader", pbc.ModuleInfoList[0].GetScreenString());
            // A type-3 module record is not accepted as a PBC record.
            Assert.Throws<ArgumentException>(() => new PCanBusPbcInformationEventArgs(0, module));
            Assert.True(PCanBusPbcInformationEventArgs.IsPbcInfo(DetectRecord(1, 0, 0, "")));

            // Entries are separated by '|', and the trailing empty ones are dropped. The UDP
            // string gives the address as eight hex digits, the count, '/' and the entries. The
            // expected screen form shows 'A' as HF and 'B' as UHF, with the third field on its own
            // line.
            var scan = new PCanBusScanInformationEventArgs(0x1A00, new byte[] { 0, 1, 4, 2 }.Concat(ASCII.ToByteArray("A~ID1|B~ID2~21.5C||")).ToArray());
            Assert.Equal(2, scan.ScanInfos.Length);
            Assert.Equal("00001A00,2/A~ID1|B~ID2~21.5C", scan.GetUdpString());
            Assert.Equal("\t HF ID1\r\n\t\t\t\t UHF ID2\r\n\t\t\t\t\t 21.5C", scan.GetScreenString());
            // A count of one with no text gives no entries.
            Assert.Empty(new PCanBusScanInformationEventArgs(0, new byte[] { 0, 1, 4, 1 }).ScanInfos);
            // An entry without '~' is rejected.
            Assert.Throws<ArgumentException>(() => new ScanInfo("A"));
        }

        [Fact]
        public void ScriptSaveGivesItsBytes()
        {
            var script = new ScriptSave { DataString = Convert.ToBase64String(new byte[] { 1, 2, 3 }) };
            script.ScriptHeader.HeaderInfo.BytesHEX = "004C6A09";
            script.ScriptHeader.PointerList.Add(new ScriptSave.CMDPointer { BytesHEX = "005612" });
            script.ScriptCommands.CommandList.Add(new ScriptSave.CommandInfo { BytesHEX = "0102" });
            script.ScriptCommands.CommandList.Add(new ScriptSave.CommandInfo { BytesHEX = "03" });
            Assert.Equal(new byte[] { 1, 2, 3 }, script.GetBytes());
            // The header bytes are HeaderInfo followed by each pointer in turn.
            Assert.Equal(new byte[] { 0x00, 0x4C, 0x6A, 0x09, 0x00, 0x56, 0x12 }, script.ScriptHeader.GetBytes());
            Assert.Equal(new byte[] { 1, 2, 3 }, script.ScriptCommands.GetBytes());
            var name = new ScriptSave.ScrName(0x56, "AB");
            // The address is written as six hex digits; the name as its ASCII bytes.
            Assert.Equal("000056", name.AddressHEX);
            Assert.Equal(new byte[] { 0x41, 0x42 }, name.GetBytes());
        }

        [Fact]
        public void HashesAndXorRoundTrip()
        {
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", MD5.Encrypt("abc"));
            // Empty input gives an empty string rather than a digest.
            Assert.Equal(string.Empty, MD5.Encrypt(""));
            // Consistent with each byte XORed with 0xEF by default: 0x61 ^ 0xEF = 0x8E.
            Assert.Equal("8E8D8C", XOR.Encrypt("abc"));
            Assert.Equal("abc", XOR.Decrypt(XOR.Encrypt("abc")));
            Assert.Equal("secret", XOR.Decrypt(XOR.Encrypt("secret", 0x5A), 0x5A));
        }

        [Fact]
        public void ConvertersRoundTrip()
        {
            Assert.Equal("00 4A FF", HEXString.FromByteArray(new byte[] { 0x00, 0x4A, 0xFF }, " "));
            // Lower case and spaces are accepted, but an odd digit count throws FormatException.
            Assert.Equal(new byte[] { 0x00, 0x4A, 0xFF }, HEXString.ToByteArray("00 4a FF"));
            Assert.Equal(0x4A, HEXString.ToByte(HEXString.FromByte(0x4A)));
            Assert.Throws<FormatException>(() => HEXString.ToByteArray("ABC"));
            // Each byte becomes its two hex digits as ASCII characters.
            Assert.Equal(new byte[] { (byte)'0', (byte)'2', (byte)'A', (byte)'B' }, ASCII_Bytes.FromByteArray(new byte[] { 0x02, 0xAB }));
            Assert.Equal(new byte[] { 0x02, 0xAB }, ASCII_Bytes.ToByteArray(ASCII_Bytes.FromByteArray(new byte[] { 0x02, 0xAB })));
            Assert.Equal("Hi;", ASCII.FromByteArray(new List<byte>(ASCII.ToByteArray("Hi;"))));
            var time = new DateTime(2026, 12, 13, 8, 9, 10, 123);
            string text = Converter.Record.ToRecordTimeStr(time);
            // The record time text contains no ';' and reads back to the same millisecond.
            Assert.DoesNotContain(";", text);
            Assert.Equal(time, Converter.Record.FromRecordTimeStr(text));
            // The start index 1 skips the leading 0xFF.
            Assert.Equal("37SLH", ASCII_6bit.ToASCIIString(new byte[] { 0xFF }.Concat(Pack6bit("37SLH")).ToArray(), 1));
        }
    }
}
