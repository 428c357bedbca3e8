/*
 * Checks the protocol layer's frame builders and answer checkers: commands from ProtocolCommands
 * are compared byte for byte with frames built from Checksum, and hand-built answers go to
 * ProtocolCheck, ProtocolCheckPCan and ProtocolCheckUdp to see which are accepted, trimmed,
 * unwrapped or rejected with null. Frames nest: a standard or v4 frame sits as hex text inside a
 * PCan frame, which sits as hex text inside a semicolon-separated UDP record. IncrementSeqNum
 * leaves a sequence number behind that GetAnswer later compares answers against. Test
 * parallelization is off for the assembly, so no other test moves that number between the
 * increment and the check.
 */
using System.Collections.Generic;
using System.Linq;
using caltatra.UwpDevTools.Communication.InterfaceControl;
using caltatra.UwpDevTools.Communication.Protocols;
using caltatra.UwpDevTools.Converter;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace caltatra.UwpDevTools.Tests
{
    public class ProtocolTests
    {
        /// <summary>
        /// Bus addresses for the PCan and UDP tests. getPCanCommand(READER, HOST, ...) starts 01 10
        /// FF 00 00 00 01 00, so the destination comes first and each address is written
        /// big-endian.
        /// </summary>
        private const uint HOST = 0x00000100, READER = 0x0110FF00;

        /// <summary>A standard answer frame: 01 result len data CRC16.</summary>
        private static byte[] StdAnswer(byte _result, params byte[] _data)
        {
            // The length byte counts only the data, so StdAnswer(0x00, 0xAA, 0xBB) starts 01 00 02
            // AA BB.
            var frame = new List<byte> { 0x01, _result, (byte)_data.Length };
            frame.AddRange(_data);
            return Checksum.GetCRC16(frame.ToArray(), true);
        }

        [Fact]
        public void CommandFramesCarryTheirChecksums()
        {
            // A 2000 frame is 01, command, length, data and the MOD256 sum of those four bytes.
            // With true as the last argument, 0x22 follows the sum.
            Assert.Equal(new byte[] { 0x01, 0x8B, 0x01, 0x05 }.Concat(Checksum.GetMOD256(new byte[] { 0x01, 0x8B, 0x01, 0x05 })).Concat(new byte[] { 0x22 }),
                ProtocolCommands.get2000Command(0x8B, new byte[] { 0x05 }, true));
            // Null data gives length 0. With false no trailer byte is added, while with true the
            // frame ends in 0x33 (next line).
            Assert.Equal(Checksum.GetCRC16(new byte[] { 0x01, 0x17, 0x00 }, true), ProtocolCommands.get3000Command(0x17, null, false));
            Assert.Equal(0x33, ProtocolCommands.get3000Command(0x17, null, true).Last());

            byte[] v4 = ProtocolCommands.getv4Command(0x01, new byte[] { 0x02, 0x03 }, new byte[] { 0x04 });
            // The v4 header is 02 44, then a 16-bit length of 6, which is the four bytes 01 02 03
            // 04 plus the two CRC bytes.
            Assert.Equal(new byte[] { 0x02, 0x44, 0x00, 0x06, 0x01, 0x02, 0x03, 0x04 }, v4.Take(8));
            // A zero CRC over the whole frame shows that it ends in a valid CRC16 without the test
            // computing that CRC itself.
            Assert.Equal(new byte[] { 0, 0 }, Checksum.GetCRC16(v4));

            byte[] legic = ProtocolCommands.getLegicCommand(0x20, new byte[] { 0x0A, 0x0B, 0x0C });
            byte[] crc = Checksum.GetCRC16(legic.Take(5).ToArray());
            // In a Legic frame the CRC covers the first five bytes and is stored in reverse of
            // GetCRC16's order. Here the leading 0x06 equals the six bytes that follow it.
            Assert.Equal(new byte[] { 0x06, 0x20, 0x0A, 0x0B, 0x0C, crc[1], crc[0] }, legic);
            Assert.Equal(legic, ProtocolCheck.GetAnswer(legic, false, false));
        }

        [Fact]
        public void StandardAnswersAreCutCheckedAndSplit()
        {
            byte[] crc16 = StdAnswer(0x00, 0xAA, 0xBB);
            // The trailing 0x99 is cut off because the answer ends where its length byte plus the
            // CRC says.
            Assert.Equal(crc16, ProtocolCheck.GetAnswer(crc16.Concat(new byte[] { 0x99 }).ToArray(), false, false));
            Assert.Equal(0, ProtocolCheck.GetResultInAnswer(crc16));
            Assert.Equal(new byte[] { 0xAA, 0xBB }, ProtocolCheck.GetDataInAnswer(crc16, false));

            // The same header with a MOD256 sum instead of a CRC16 is also accepted, so GetAnswer
            // takes either checksum form.
            byte[] sum = Checksum.GetMOD256(new byte[] { 0x01, 0x05, 0x01, 0x42 }, true);
            Assert.Equal(sum, ProtocolCheck.GetAnswer(sum, false, false));
            Assert.Equal(5, ProtocolCheck.GetResultInAnswer(sum));
            Assert.Equal(new byte[] { 0x42 }, ProtocolCheck.GetDataInAnswer(sum, false));

            byte[] broken = (byte[])crc16.Clone();
            // Flipping the first data byte breaks the CRC, so the answer is rejected.
            broken[3] ^= 0xFF;
            Assert.Null(ProtocolCheck.GetAnswer(broken, false, false));
            Assert.Null(ProtocolCheck.GetAnswer(new byte[] { 0x01, 0x00 }, false, false));
            // Four bytes announce two data bytes and a CRC that never arrive, so the truncated
            // answer gives null.
            Assert.Null(ProtocolCheck.GetAnswer(crc16.Take(4).ToArray(), false, false));
            // An empty answer reports result 0xFF instead of throwing.
            Assert.Equal(0xFF, ProtocolCheck.GetResultInAnswer(new byte[0]));
            // An answer with no data bytes gives null, not an empty array.
            Assert.Null(ProtocolCheck.GetDataInAnswer(StdAnswer(0x00), false));
        }

        [Fact]
        public void ExtendedAnswersMustCarryTheLastSequenceNumber()
        {
            var cmd = new Command("ext", Checksum.GetCRC16(new byte[] { 0x02, 0x00, 0x00, 0x05, 0x10, 0x20 }, true));
            ProtocolCheck.IncrementSeqNum(cmd);
            byte seq = cmd.Bytes[1];
            Assert.InRange(seq, 16, 254);
            Assert.Equal(new byte[] { 0, 0 }, Checksum.GetCRC16(cmd.Bytes.ToArray()));

            // An extended answer echoes the sequence number at byte 1. It carries its result at
            // byte 4 and its data after that.
            byte[] answer = Checksum.GetCRC16(new byte[] { 0x02, seq, 0x00, 0x04, 0x03, 0x77 }, true);
            Assert.Equal(answer, ProtocolCheck.GetAnswer(answer, false, false));
            Assert.Equal(3, ProtocolCheck.GetResultInAnswer(answer));
            Assert.Equal(new byte[] { 0x77 }, ProtocolCheck.GetDataInAnswer(answer, false));

            // XOR with 1 makes the sequence number differ from the last one sent. It is rejected
            // unless true is passed as the second argument.
            byte[] other = Checksum.GetCRC16(new byte[] { 0x02, (byte)(seq ^ 0x01), 0x00, 0x04, 0x03, 0x77 }, true);
            Assert.Null(ProtocolCheck.GetAnswer(other, false, false));
            Assert.Equal(other, ProtocolCheck.GetAnswer(other, true, false));
        }

        [Fact]
        public void SequencePrefixedAnswersDropTheirPrefix()
        {
            // The four trailing zero bytes leave room at the end of a standard command, where
            // IncrementSeqNum puts its number.
            var cmd = new Command("std", new byte[] { 0x01, 0x17, 0x00, 0x00, 0x00, 0x00 });
            ProtocolCheck.IncrementSeqNum(cmd);
            byte seq = cmd.Bytes.Last();
            byte[] inner = StdAnswer(0x00, 0x11, 0x22);
            // An answer led by that sequence byte comes back with the byte removed.
            Assert.Equal(inner, ProtocolCheck.GetAnswer(new[] { seq }.Concat(inner).ToArray(), false, false));
            // With true as the third argument, a frame with no checksum bytes is still returned
            // once its prefix is removed.
            Assert.Equal(new byte[] { 0x01, 0x00, 0x01, 0x11 }, ProtocolCheck.GetAnswer(new byte[] { seq, 0x01, 0x00, 0x01, 0x11 }, false, true));
        }

        [Fact]
        public void PCanFramesAreAddressedRenumberedAndUnwrapped()
        {
            byte[] v4 = ProtocolCommands.getv4Command(0x01, new byte[] { 0x02 }, new byte[0]);
            byte[] frame = ProtocolCommands.getPCanCommand(READER, HOST, v4);
            Assert.Equal(new byte[] { 0x01, 0x10, 0xFF, 0x00, 0x00, 0x00, 0x01, 0x00 }, frame.Take(8));
            // After the eight address bytes, the inner frame travels as ASCII hex text, so it
            // takes twice its byte count.
            Assert.Equal(ASCII.ToByteArray(HEXString.FromByteArray(v4)), frame.Skip(8));

            var cmd = new Command("v4", frame);
            ProtocolCheckPCan.Update_SeqNum_PcanAddr(cmd, 0x00001A00, 0x00000200);
            Assert.Equal(0x00001A00u, ProtocolCheckPCan.GetDestinationAddr(cmd.Bytes.ToArray()));
            Assert.Equal(0x00000200u, ProtocolCheckPCan.GetSenderAddr(cmd.Bytes.ToArray()));
            byte[] renumbered = ProtocolCheckPCan.GetCommandBytes(cmd.Bytes.ToArray());
            Assert.NotEqual(0x44, renumbered[1]);
            Assert.Equal(new byte[] { 0, 0 }, Checksum.GetCRC16(renumbered));

            byte[] answer = ProtocolCommands.getPCanCommand(HOST, READER, StdAnswer(0x00, 0x5A));
            // GetAnswer unwraps the PCan frame down to the inner answer, while GetPCanAnswer
            // returns the whole frame. Both only do so when the frame's destination and sender
            // match the host and reader addresses passed in.
            Assert.Equal(StdAnswer(0x00, 0x5A), ProtocolCheckPCan.GetAnswer(answer, false, false, HOST, READER));
            Assert.Equal(answer, ProtocolCheckPCan.GetPCanAnswer(answer, false, false, HOST, READER));
            Assert.Equal(0, ProtocolCheckPCan.GetResultInPCanAnswer(answer));
            Assert.Equal(new byte[] { 0x5A }, ProtocolCheckPCan.GetDataInPCanAnswer(answer, false));
            Assert.Null(ProtocolCheckPCan.GetAnswer(answer, false, false, READER, HOST));
            Assert.Null(ProtocolCheckPCan.GetPCanAnswer(answer, false, false, HOST, 0x00000200));
            // Seven bytes cannot hold the two four-byte addresses.
            Assert.Null(ProtocolCheckPCan.GetAnswer(answer.Take(7).ToArray(), false, false, HOST, READER));

            // addresses with a top byte of 0x80 or more
            ProtocolCheckPCan.UpdatePcanAddress(cmd, 0x80001A00, 0x90000200);
            Assert.Equal(0x80001A00u, ProtocolCheckPCan.GetDestinationAddr(cmd.Bytes.ToArray()));
            Assert.Equal(0x90000200u, ProtocolCheckPCan.GetSenderAddr(cmd.Bytes.ToArray()));
            // An answer built with the high addresses is matched too, so the top bit survives both
            // writing and reading.
            answer = ProtocolCommands.getPCanCommand(0x90000200, 0x80001A00, StdAnswer(0x00, 0x5A));
            Assert.Equal(StdAnswer(0x00, 0x5A), ProtocolCheckPCan.GetAnswer(answer, false, false, 0x90000200, 0x80001A00));
        }

        [Fact]
        public void UdpRecordsAreRewrittenAndMatchedByEndpoints()
        {
            byte[] pcan = ProtocolCommands.getPCanCommand(READER, HOST, ProtocolCommands.getv4Command(0x01, new byte[] { 0x02 }, new byte[0]));
            byte[] udp = ProtocolCommands.getUdpCommand("127.0.0.1", "127.0.0.2", "4000", "5000", "READ", pcan);
            string[] fields = ASCII.FromByteArray(udp).Split(';');
            // Fields run: destination IP, source IP, source port, destination port, command name,
            // hex length and hex payload. A 30-byte PCan frame gives a length field of "60".
            Assert.Equal(new[] { "127.0.0.1", "127.0.0.2", "4000", "5000", "READ", (pcan.Length * 2).ToString(), HEXString.FromByteArray(pcan) }, fields.Take(7));
            Assert.EndsWith("\r", fields[7]);
            // The eighth field is a time stamp of the moment the record was built, closed by a CR.
            Assert.Equal(System.DateTime.Now.Date, Converter.Record.FromRecordTimeStr(fields[7]).Date);

            var cmd = new List<byte>(udp);
            ProtocolCheckUdp.Update_SeqNum_PcanAddr_IPs(cmd, 0x00001A00, HOST, "127.0.0.3", null, "6000", null);
            byte[] rewritten = cmd.ToArray();
            Assert.Equal("127.0.0.3", ProtocolCheckUdp.GetDestinationAddr(rewritten).ToString());
            Assert.Equal("127.0.0.2", ProtocolCheckUdp.GetSourceAddr(rewritten).ToString());
            Assert.Equal(4000, ProtocolCheckUdp.GetSourcePort(rewritten));
            Assert.Equal(6000, ProtocolCheckUdp.GetDestinationPort(rewritten));
            Assert.Equal("READ", ProtocolCheckUdp.GetCommandName(rewritten));
            Assert.Equal(0x00001A00u, ProtocolCheckPCan.GetDestinationAddr(ProtocolCheckUdp.GetPCanCommandBytes(rewritten)));

            cmd = new List<byte>(udp);
            cmd.AddRange(ASCII.ToByteArray(";NOTE;Hall 2"));
            ProtocolCheckUdp.UpdatePcanAddress(cmd, 0x00002B00, HOST);
            Assert.Equal(0x00002B00u, ProtocolCheckPCan.GetDestinationAddr(ProtocolCheckUdp.GetPCanCommandBytes(cmd.ToArray())));
            // Fields after the time stamp survive the rewrite of the payload.
            Assert.EndsWith("\r;NOTE;Hall 2", ASCII.FromByteArray(cmd));

            // the reader answers from 127.0.0.9:7000 to this host at 127.0.0.1:4000
            byte[] answer = ProtocolCommands.getUdpCommand("127.0.0.1", "127.0.0.9", "7000", "4000", "READ",
                ProtocolCommands.getPCanCommand(HOST, READER, StdAnswer(0x00, 0x5A)));
            Assert.Equal(StdAnswer(0x00, 0x5A), ProtocolCheckUdp.GetAnswer(answer, false, false, "127.0.0.1", 4000, "127.0.0.9", 7000, HOST, READER));
            Assert.Equal(answer, ProtocolCheckUdp.GetUdpAnswer(answer, false, false, "127.0.0.1", 4000, "127.0.0.9", 7000, HOST, READER));
            Assert.Equal(0, ProtocolCheckUdp.GetResultInUdpAnswer(answer));
            Assert.Equal(new byte[] { 0x5A }, ProtocolCheckUdp.GetDataInUdpAnswer(answer, false));
            // A changed port or source IP makes the record a foreign one, so it gives null.
            Assert.Null(ProtocolCheckUdp.GetAnswer(answer, false, false, "127.0.0.1", 4001, "127.0.0.9", 7000, HOST, READER));
            Assert.Null(ProtocolCheckUdp.GetAnswer(answer, false, false, "127.0.0.1", 4000, "127.0.0.8", 7000, HOST, READER));
            // Dropping the final byte, the CR after the time stamp, makes the record unacceptable.
            Assert.Null(ProtocolCheckUdp.GetPCanAnswer(answer.Take(answer.Length - 1).ToArray(), false, false, "127.0.0.1", 4000, "127.0.0.9", 7000, HOST, READER));

            // The overload with IPAddress and int ports builds a record that the same check
            // accepts.
            answer = ProtocolCommands.getUdpCommand(System.Net.IPAddress.Parse("127.0.0.1"), System.Net.IPAddress.Parse("127.0.0.9"), 7000, 4000, "READ",
                ProtocolCommands.getPCanCommand(HOST, READER, StdAnswer(0x00, 0x5A)));
            Assert.Equal(StdAnswer(0x00, 0x5A), ProtocolCheckUdp.GetAnswer(answer, false, false, "127.0.0.1", 4000, "127.0.0.9", 7000, HOST, READER));
        }
    }
}
