/*
 * Event data describing a reader: its state, its ID as an integer and as bytes, hardware and
 * firmware config and index bytes, and a battery status. Either the caller supplies these values,
 * with the shorter constructors chaining down and filling zeros or null, or the parsing
 * constructor pulls them out of a raw reader-data answer and an optional battery answer. ToString
 * gives a multi-line text dump that leaves out the battery status.
 */
using caltatra.UwpDevTools.Converter;
using System;

namespace caltatra.UwpDevTools.Communication.InterfaceControl
{
    public class ReaderInformationEventArgs : EventArgs
    {
        public ReaderInformationEventArgs(ReaderState _readerState, int _readerIDAsInteger, byte[] _readerIDAsByteArray, byte _hardwareConfig, byte _hardwareIndex, byte _firmwareConfig, byte _firmwareIndex)
        {
            readerState = _readerState;
            readerIDAsInteger = _readerIDAsInteger;
            readerIDAsByteArray = _readerIDAsByteArray;
            hardwareConfig = _hardwareConfig;
            hardwareIndex = _hardwareIndex;
            firmwareConfig = _firmwareConfig;
            firmwareIndex = _firmwareIndex;
            reservedLast = 0;
        }

        /// <summary>
        /// Each shorter overload forwards to a longer one, so any field it lacks ends up 0 or null.
        /// </summary>
        public ReaderInformationEventArgs(ReaderState _readerState, int _readerIDAsInteger, byte[] _readerIDAsByteArray) : this(_readerState, _readerIDAsInteger, _readerIDAsByteArray, 0, 0, 0, 0) { }

        public ReaderInformationEventArgs(ReaderState _readerState, int _readerIDAsInteger) : this(_readerState, _readerIDAsInteger, null) { }

        public ReaderInformationEventArgs(ReaderState _readerState) : this(_readerState, 0) { }

        /// <summary>
        /// When _readerDataAnswer is null, only readerState is set and every other field keeps its
        /// default.
        /// </summary>
        public ReaderInformationEventArgs(ReaderState _readerState, byte[] _readerDataAnswer, byte[] _batStatusAnswer = null)
        {
            readerState = _readerState;

            if (_readerDataAnswer != null)
            {
                // Eight bytes are needed: three ID bytes, four config and index bytes, and the
                // flag byte at index 7.
                if (_readerDataAnswer.Length < 8) throw new Exception("communication error -> not enough ReaderID bytes");

                readerIDAsByteArray = new byte[3];
                readerIDAsByteArray[0] = _readerDataAnswer[0];
                readerIDAsByteArray[1] = _readerDataAnswer[1];
                readerIDAsByteArray[2] = _readerDataAnswer[2];

                hardwareConfig = _readerDataAnswer[3];
                hardwareIndex = _readerDataAnswer[4];
                firmwareConfig = _readerDataAnswer[5];
                firmwareIndex = _readerDataAnswer[6];
                reservedLast = _readerDataAnswer[7];

                // When the top two bits of the flag byte are binary 10, the ID uses three
                // little-endian bytes, otherwise two. For example, bytes 34 12 05 with flag 0x80
                // give 0x051234 = 332340; with flag 0x00 they give 0x1234 = 4660.
                if ((reservedLast & 0xC0) == 0x80) readerIDAsInteger = _readerDataAnswer[0] + (_readerDataAnswer[1] * 256) + (_readerDataAnswer[2] * 65536);
                else readerIDAsInteger = _readerDataAnswer[0] + (_readerDataAnswer[1] * 256);


                // With no battery answer, batStatus keeps its default value. A battery answer must
                // hold at least five bytes.
                if (_batStatusAnswer != null)
                {
                    // The bytes are swapped, so on a little-endian host ToInt16 reads answer bytes
                    // 1 and 2 as a big-endian value, with byte 1 as the high byte.
                    byte[] BATbytes = new byte[2];
                    BATbytes[0] = _batStatusAnswer[2];
                    BATbytes[1] = _batStatusAnswer[1];

                    double batVal = (double)BitConverter.ToInt16(BATbytes, 0);

                    BATbytes[0] = _batStatusAnswer[4];
                    BATbytes[1] = _batStatusAnswer[3];

                    // Worked example: a reading of 1000 and a reference of 1000 give max 1150,
                    // which is 86.96 %. That is above 86 but not above 90, so the result is
                    // MEDIUM.
                    double max = 1.15 * (double)BitConverter.ToInt16(BATbytes, 0);

                    double battPerc = (batVal / max) * 100.0;

                    if (battPerc > 100) battPerc = 100;

                    if (battPerc > 95) this.batStatus = BatStatus.PERFECT;
                    else if (battPerc > 90) this.batStatus = BatStatus.GOOD;
                    else if (battPerc > 86) this.batStatus = BatStatus.MEDIUM;
                    else this.batStatus = BatStatus.LOW;
                }
            }
        }

        public ReaderState readerState;
        public int readerIDAsInteger;
        public byte[] readerIDAsByteArray;
        public byte hardwareConfig;
        public byte hardwareIndex;
        public byte firmwareConfig;
        public byte firmwareIndex;
        public byte reservedLast;
        public BatStatus batStatus;

        public override string ToString()
        {
            string text = "";
            text += string.Format("readerState: {0}\n", readerState);
            text += string.Format("readerIDAsInteger: {0}\n", readerIDAsInteger);
            if (readerIDAsByteArray != null) text += string.Format("readerIDAsByteArray: {0}\n", HEXString.FromByteArray(readerIDAsByteArray, " "));
            text += string.Format("hardwareConfig: {0:X2}\n", hardwareConfig);
            text += string.Format("hardwareIndex: {0:X2}\n", hardwareIndex);
            text += string.Format("firmwareConfig: {0:X2}\n", firmwareConfig);
            text += string.Format("firmwareIndex: {0:X2}\n", firmwareIndex);
            text += string.Format("reservedLast: {0:X2}\n", reservedLast);
            return text;
        }
    }
}
