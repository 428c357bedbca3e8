/*
 * Checks how CommandResultEventArgs reads raw reader answers. The frame length decides where the
 * answer code sits, whether the compare bytes and mask pass, and how the code reads as text. Other
 * checks cover when a raw answer counts as present and valid, how data is wrapped with link
 * addresses and incremented, and what the older constructors and ToString give. Each test builds
 * its frames inline.
 */
using System;
using System.Linq;
using caltatra.UwpDevTools.Communication.InterfaceControl;
using caltatra.UwpDevTools.Communication.Protocols;
using caltatra.UwpDevTools.HostControl.JobControl;
using Xunit;

namespace caltatra.UwpDevTools.Tests
{
    public class CommandResultTests
    {
        /// <summary>
        /// Sixteen 0xFF bytes, so every compared byte counts in full. This is longer than any frame
        /// used here.
        /// </summary>
        private static readonly byte[] AllMask = Enumerable.Repeat((byte)0xFF, 16).ToArray();

        [Fact]
        public void AnswersAreCheckedByTheirFrameLength()
        {
            // iID3000: 8 bytes, command at 5, answer code at 6
            byte[] rdId = { 0x01, 0, 0, 0, 0, 0, 97, 0 };
            // The test expects this eight-byte frame to pass with answer code 0x61 (97), read as
            // "OK", even though byte 5 is 0 while the compare bytes hold 23 there.
            var result = new CommandResultEventArgs("GetRdID", 0, rdId, new byte[] { 0, 0, 0, 0, 0, 23 }, AllMask);
            Assert.True(result.CompareOK);
            Assert.Equal(97, result.AnswerCode);
            Assert.Equal("OK", result.AnswerCodeString);
            // Only the answer code changes, to 0x62; that alone makes the compare fail and gives
            // the text "Error 62".
            rdId[6] = 0x62;
            result = new CommandResultEventArgs("GetRdID", 0, rdId, new byte[] { 0, 0, 0, 0, 0, 23 }, AllMask);
            Assert.False(result.CompareOK);
            Assert.Equal("Error 62", result.AnswerCodeString);

            // v4: answer code at 2
            var v4 = new CommandResultEventArgs("v4", 0, new byte[] { 0x02, 0x44, 0x05, 0, 0, 0, 0, 0, 0, 0 }, null, null);
            Assert.Equal(5, v4.AnswerCode);
            Assert.Equal("Error 05", v4.AnswerCodeString);
            Assert.False(v4.CompareOK);

            // iID2000: 6 bytes, command at 3, answer code at 4
            var test = new CommandResultEventArgs("SendTest", 0, new byte[] { 1, 1, 1, 0x8B, 0x00, 0x8E }, new byte[] { 0, 0, 0, 0x8B }, AllMask);
            Assert.True(test.CompareOK);
            Assert.Equal("00", test.AnswerCodeString);

            // any other length: compared through the mask, no answer code
            var other = new CommandResultEventArgs("other", 0, new byte[] { 0x12, 0x34, 0x56 }, new byte[] { 0x10, 0x34 }, new byte[] { 0xF0, 0xFF, 0x00 });
            Assert.True(other.CompareOK);
            Assert.Equal(0xFF, other.AnswerCode);
            Assert.Equal("N/A", other.AnswerCodeString);

            // no compare given: the answer code is still read
            var noCompare = new CommandResultEventArgs("GetRdID", 0, new byte[] { 1, 2, 3, 4, 5, 0x17, 0x61, 8 }, null, null);
            Assert.Equal(0x61, noCompare.AnswerCode);
            Assert.Equal("OK", noCompare.AnswerCodeString);
            // Same mask, but 0x34 against 0x35 under 0xFF fails.
            Assert.False(new CommandResultEventArgs("other", 0, new byte[] { 0x12, 0x34, 0x56 }, new byte[] { 0x12, 0x35 }, new byte[] { 0xF0, 0xFF, 0x00 }).CompareOK);

            // with link layers: checked on the complete data, the answer kept as Data
            var linked = new CommandResultEventArgs("GetRdID", 0, new byte[] { 0x01, 0x10, 0x20 }, new byte[] { 1, 2, 3, 4, 5, 0x17, 0x61, 8 }, null, null, new PCanLinkLayer());
            Assert.Equal(0x61, linked.AnswerCode);
            Assert.Equal(new byte[] { 0x01, 0x10, 0x20 }, linked.Data);
        }

        [Fact]
        public void RawAnswersTellWhetherAnAnswerCameAndIsValid()
        {
            byte[] frame = ProtocolCommands.getv4Command(0x10, new byte[] { 0x01 }, new byte[0]);
            // RawAnswer is set after construction; Data is then expected to return that same
            // frame.
            var valid = new CommandResultEventArgs("v4", CommandResultEventArgs.RESULT_MSS_CAN_SUCCESS, null) { RawAnswer = frame };
            Assert.True(valid.HasAnswer);
            Assert.True(valid.AnswerValid);
            Assert.Equal(frame, valid.Data);
            // The test expects PROTOCOL_SOURCE_DIFFER to still count as a valid answer, while
            // result 63 does not.
            valid.Result = CommandResultEventArgs.RESULT_MSS_CAN_PROTOCOL_SOURCE_DIFFER;
            Assert.True(valid.AnswerValid);
            valid.Result = 63;
            Assert.False(valid.AnswerValid);

            // A single byte is too short to count as an answer.
            var shortAnswer = new CommandResultEventArgs("v4", 0, null) { RawAnswer = new byte[] { 0x02 } };
            Assert.False(shortAnswer.HasAnswer);
            Assert.False(shortAnswer.AnswerValid);
            var none = new CommandResultEventArgs("v4", 0, null) { RawAnswer = new byte[0] };
            // An empty raw answer makes Data read FF FF.
            Assert.Equal(new byte[] { 0xFF, 0xFF }, none.Data);
            Assert.False(none.HasAnswer);
        }

        [Fact]
        public void DataIsWrappedForTheLinkAndChanged()
        {
            var result = new CommandResultEventArgs("cmd", 0, new byte[] { 0x01, 0x10, 0x20 }, null, null, null, new PCanLinkLayer());
            // One address puts its four bytes in front, high byte first. With two addresses, the
            // expected output is the low two bytes of the first (1A 05), then the low two of the
            // second (01 00).
            Assert.Equal(new byte[] { 0x01, 0x10, 0xFF, 0x00, 0x01, 0x10, 0x20 }, result.toArray(0x0110FF00));
            Assert.Equal(new byte[] { 0x1A, 0x05, 0x01, 0x00, 0x01, 0x10, 0x20 }, result.toArray(0x01101A05, 0x01100100));
            // Each increment is added to the matching trailing byte on its own, without carry:
            // 0x10+0x04=0x14, and 0x20+0xFF=0x11F kept as 0x1F; 0x01 is untouched.
            result.incremetData(new byte[] { 0x04, 0xFF });
            Assert.Equal(new byte[] { 0x01, 0x14, 0x1F }, result.Data);

            var copy = (CommandResultEventArgs)result.Clone();
            Assert.Equal("cmd", copy.OperationName);
            // Clone shares the same Links instance rather than copying it.
            Assert.Same(result.Links, copy.Links);

            var control = new CommandResultEventArgs("cmd", 0, new byte[] { 0x40, 0x01, 0x02 }, null, null, null, new PCanLinkLayer());
            byte[] wrapped = { 0x01, 0x10, 0x02, 0x00, 0xA0, 0x40, 0x01, 0x02 };
            // Data starting with 0x40 gives the full first address, then 0xA0 before the payload.
            // Calling toArray twice gives equal bytes and leaves Data unchanged, so wrapping does
            // not alter the object.
            Assert.Equal(wrapped, control.toArray(0x01100200, 0x01100100));
            Assert.Equal(wrapped, control.toArray(0x01100200, 0x01100100));
            Assert.Equal(new byte[] { 0x40, 0x01, 0x02 }, control.Data);
        }

        [Fact]
        public void FirstHalfConstructorsKeepDataNullWithoutData()
        {
            var empty = new CommandResultEventArgs(3, "GetID", 0x61, TimeSpan.FromMilliseconds(12));
            Assert.Null(empty.Data);
            Assert.Null(empty.RawAnswer);
            // Result 0x61 prints as "61", and ResultText is empty.
            Assert.Equal("index: 3\nOperationName: GetID\nResult: 61\nResultText: \nCompareOK: False\nReceiveTime: 00:00:00.0120000\n", empty.ToString());

            var full = new CommandResultEventArgs(1, "Read", 0, new byte[] { 0xAB, 0xCD }, new byte[] { 0x01, 0x44 }, true, TimeSpan.Zero);
            Assert.Equal(new byte[] { 0xAB, 0xCD }, full.Data);
            Assert.Equal(new byte[] { 0x01, 0x44 }, full.RawAnswer);
            // A two-byte raw answer counts as an answer, unlike the single byte above.
            Assert.True(full.HasAnswer);
            Assert.Contains("Data: AB CD\n", full.ToString());
        }
    }
}
