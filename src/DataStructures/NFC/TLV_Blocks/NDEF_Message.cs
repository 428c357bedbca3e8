using System;
using System.Collections.Generic;

namespace caltatra.UwpDevTools.DataStructures.NFC.TLV_Blocks
{
    /// <summary>
    /// NDEF Message TLV (T = 3): the whole TLV (T, L in one or three bytes, V) holding NDEF records in the NFC Forum
    /// record layout.
    /// </summary>
    public class NDEF_Message
    {
        private readonly NFC_TLV m_Tlv;

        public NDEF_Message(byte[] _ndefMessageTlvBytes)
        {
            m_Tlv = new NFC_TLV(_ndefMessageTlvBytes);
            if (!m_Tlv.IsNdefMessage)
            {
                throw new ArgumentException("Is not an NDEF Message TLV");
            }
        }

        public byte[] ToByteArray()
        {
            return m_Tlv.ToByteArray();
        }

        /// <summary>
        /// The records of the message; a record cut short throws an ArgumentException.
        /// </summary>
        public NDEF_Record[] GetRecords()
        {
            List<NDEF_Record> records = new List<NDEF_Record>();
            int offset = 0;
            while (offset < m_Tlv.V.Length)
            {
                records.Add(new NDEF_Record(m_Tlv.V, ref offset));
            }
            return records.ToArray();
        }

        /// <summary>
        /// One NDEF record: header (MB, ME, CF, SR, IL, TNF), type length, payload length (one byte when SR is set,
        /// else four), id length when IL is set, then type, id and payload.
        /// </summary>
        public class NDEF_Record
        {
            public bool MB;
            public bool ME;
            public bool CF;
            public bool SR;
            public bool IL;
            public byte TNF;
            public byte[] Type;
            public byte[] Id;
            public byte[] Payload;

            internal NDEF_Record(byte[] _bytes, ref int _offset)
            {
                try
                {
                    byte header = _bytes[_offset++];
                    MB = (header & 0x80) != 0;
                    ME = (header & 0x40) != 0;
                    CF = (header & 0x20) != 0;
                    SR = (header & 0x10) != 0;
                    IL = (header & 0x08) != 0;
                    TNF = (byte)(header & 0x07);
                    int typeLength = _bytes[_offset++];
                    int payloadLength = _bytes[_offset++];
                    if (!SR)
                    {
                        for (int i = 0; i < 3; i++)
                            payloadLength = (payloadLength << 8) | _bytes[_offset++];
                    }
                    int idLength = IL ? _bytes[_offset++] : 0;
                    Type = Take(_bytes, ref _offset, typeLength);
                    Id = Take(_bytes, ref _offset, idLength);
                    Payload = Take(_bytes, ref _offset, payloadLength);
                }
                catch (IndexOutOfRangeException)
                {
                    throw new ArgumentException("Not enough bytes for NDEF record");
                }
            }

            private static byte[] Take(byte[] _bytes, ref int _offset, int _count)
            {
                if (_count < 0 || _offset + _count > _bytes.Length)
                {
                    throw new IndexOutOfRangeException();
                }
                byte[] part = new byte[_count];
                Array.Copy(_bytes, _offset, part, 0, _count);
                _offset += _count;
                return part;
            }
        }
    }

    /// <summary>
    /// NULL TLV (T = 0, no length, no value).
    /// </summary>
    public class NullTlv
    {
        public byte[] ToByteArray()
        {
            return new byte[] { NFC_TLV.T_NullTLV };
        }
    }

    /// <summary>
    /// Terminator TLV (T = 0xFE, no length, no value): the last TLV in the memory area.
    /// </summary>
    public class TerminatorTlv
    {
        public byte[] ToByteArray()
        {
            return new byte[] { NFC_TLV.T_TerminatorTLV };
        }
    }
}
