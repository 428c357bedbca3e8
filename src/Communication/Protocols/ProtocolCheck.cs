/*
 * Stamps outgoing reader commands with a random sequence number and, for replies, cuts one frame
 * from the received bytes, checks its checksum, and reads its result byte or payload. The first
 * byte picks the frame layout: 1 for standard, 2 for extended, anything else for a layout led by a
 * sequence byte or a length byte. IncrementSeqNum stores the number it writes in the static
 * m_lastSeqNum. GetAnswer later compares replies against that number, so a command should be
 * stamped before its reply is parsed. CheckCRC holds the checksum rules that GetAnswer uses.
 */
using System;
using System.Collections.Generic;
using caltatra.UwpDevTools.Communication.InterfaceControl;

namespace caltatra.UwpDevTools.Communication.Protocols
{
    ///<summary>
    /// Class which provide functions to check the data
    /// </summary>
    public class ProtocolCheck
    {
        /// <summary>
        /// Protocol versions of a reader request: 2.1 iID2000 (MOD256), 2.2 iID3000 (CRC16), 2.3 CAEN, 2.4 and HF 1
        /// LEGIC (length first, reversed CRC), 3.1 v4; AUTO tries 3.1 and 2.2 in turn.
        /// </summary>
        public const int AUTO = 0;
        public const int PROTOCOL_2_1 = ProtocolValues.iID2000;
        public const int PROTOCOL_2_2 = ProtocolValues.iID3000;
        public const int PROTOCOL_2_3 = ProtocolValues.CAEN;
        public const int PROTOCOL_2_4 = ProtocolValues.LEGIC;
        public const int PROTOCOL_3_1 = ProtocolValues.v4;
        /// <summary>
        /// Has the same value as PROTOCOL_2_4, so either name selects the same CheckCRC branch.
        /// </summary>
        public const int PROTOCOL_HF_1 = ProtocolValues.LEGIC;

        
        /// <summary>
        /// One generator is shared by all calls, so each stamp draws the next value from the same
        /// sequence.
        /// </summary>
        private static Random m_randGenerator = new Random();
        /// <summary>
        /// Static and shared by every caller: stamping a second command replaces the number that
        /// GetAnswer accepts for the first reply.
        /// </summary>
        static byte m_lastSeqNum = 0;

        #region Increment command SeqNum

        /// <summary>
        /// increment sequential number of a Command
        /// </summary>
        /// <param name="_cmd">Command type object ( byte[] -> _cmd.Bytes )</param>
        public static void IncrementSeqNum(Command _cmd)
        {
            IncrementSeqNum(_cmd.Bytes);           
        }

        /// <summary>
        /// increment sequential number of a command
        /// </summary>
        /// <param name="_cmd">command to update</param>
        public static void IncrementSeqNum(List<byte> _cmd)
        {
            // A null list is ignored. An empty list throws on the index read below.
            if (_cmd != null)
            {
                switch (_cmd[0]) //protocol
                {
                    case 1: // standard protocol
                        {
                            // The stamp is written only when the list is longer than the length
                            // byte plus 5. For example, a length byte of 3 gives 8 framed bytes,
                            // and only a list of 9 or more bytes gets its last byte replaced.
                            if (_cmd.Count > (_cmd[2] + 5))
                            {
                                // Random.Next with an upper bound of 255 excludes that bound, so
                                // the value falls in 16..254.
                                m_lastSeqNum = (byte)m_randGenerator.Next(16, 255);
                                _cmd[_cmd.Count - 1] = m_lastSeqNum;
                            }
                            break;
                        }
                    // In extended frames the sequence number sits at index 1, inside the
                    // checksummed area, so the checksum must be rebuilt.
                    case 2: // extended protocol
                        {
                            m_lastSeqNum = (byte)m_randGenerator.Next(16, 255);
                            _cmd[1] = m_lastSeqNum;
                            // Drops the old two checksum bytes and appends a CRC16 over the frame
                            // with its new sequence number. Without this, GetAnswer's CRC check on
                            // the echoing reply would fail.
                            _cmd.RemoveRange(_cmd.Count - 2, 2);
                            _cmd.AddRange(Checksum.GetCRC16(_cmd.ToArray()));
                            break;
                        }
                }
            }
        }
        #endregion

        #region Shaping of the answer (assembly of fragment)
        #region GetResultInAnswer
        /// <summary>
        ///  Getting the reader error code in the Reader answer. 
        /// </summary>
        /// <param name="_data">answer from reader</param> 
        /// <returns>return the result (int), byte with value 255 is send if failure</returns> 
        public static int GetResultInAnswer(byte[] _data)
        {
            // A null or too-short array throws inside the try and ends in the 0xFF return.
            try
            {
                switch (_data[0])
                {
                    case 1: // standard protocol
                        return _data[1];
                    case 2: // extended protocol
                        // Extended frames carry four header bytes before the result: protocol,
                        // sequence number, and a two-byte length.
                        return _data[4];
                    default:
                        // In the other layout the result sits at index 2, one byte later than in
                        // the standard layout.
                        return _data[2];
                }
            }
            catch { }
            return 0xFF;            
        }
        #endregion

        #region GetDataInAnswer
        /// <summary>
        /// return the data in the answer (without technical byte)
        /// </summary>
        /// <param name="_data">the answer from the reader</param>
        /// <param name="_crcNotPresent">crc check mode (true =&gt; crc is not present)</param> 
        ///<returns>return the data in byte[] type without technical byte, or return null if failure</returns>
        public static byte[] GetDataInAnswer(byte[] _data, bool _crcNotPresent)
        {
            try
            {

                List<byte> chkbuf = new List<byte>();
                // Works on a copy, so the caller's array is left unchanged.
                chkbuf.AddRange(_data);
                switch (chkbuf[0]) //protocol
                {
                    case 1: // standard protocol
                        {
                            if (!_crcNotPresent)
                            {
                                // The total length shows which checksum is present: the length
                                // byte plus 5 means two check bytes, plus 4 means one. For
                                // example, with a length byte of 2, a 7-byte array loses 2 bytes
                                // and a 6-byte array loses 1.
                                if (_data.Length == _data[2] + 5)
                                {
                                    chkbuf.RemoveRange(chkbuf.Count - 2, 2);
                                }
                                if (_data.Length == _data[2] + 4)
                                {
                                    chkbuf.RemoveRange(chkbuf.Count - 1, 1);
                                }
                            }
                            // Removes the protocol byte, the byte at index 1 and the length byte.
                            // Of a 7-byte frame with a length byte of 2, two payload bytes remain.
                            chkbuf.RemoveRange(0, 3);
                            // An empty payload falls through to the null return, so callers cannot
                            // tell "no data" from a malformed frame.
                            if (chkbuf.Count > 0)
                            {
                                return chkbuf.ToArray();
                            }


                            break;
                        }
                    case 2: // extended protocol
                        {
                            if (!_crcNotPresent) chkbuf.RemoveRange(chkbuf.Count - 2, 2);
                            // Strips the five header bytes, leaving the payload.
                            chkbuf.RemoveRange(0,5);
                            if (chkbuf.Count > 0)
                            {
                                return chkbuf.ToArray();
                            }
                            break;
                        }
                    default:
                        {
                            // Without a checksum the whole buffer is returned with its header
                            // included. With a checksum, both the two trailing bytes and the three
                            // leading bytes are removed.
                            if (!_crcNotPresent)
                            {
                                chkbuf.RemoveRange(chkbuf.Count - 2, 2);
                                chkbuf.RemoveRange(0, 3);
                            }
                            if (chkbuf.Count > 0)
                            {
                                return chkbuf.ToArray();
                            }
                            break;
                        }
                }
        }
        catch{}
            return null;
        }
        #endregion


        #region Get Answer
        /// <summary>
        /// return the answer of the reader (with or without technical byte, depending on the _crcNotPresent value, 0=&gt; crc present in answer in reader)
        /// </summary>
        /// <param name="_data">the answer from the reader</param>
        /// <param name="_skipSeqCheck">crc ckeck mode (true =&gt; Skip the check of sequential number)</param>
        /// <param name="_crcNotPresent">crc check mode (true =&gt; crc is not present)</param> 
        ///<returns>return the data in byte[] type (with or without technical byte), or return null if failure</returns>
        public static byte[] GetAnswer(byte[] _data, bool _skipSeqCheck, bool _crcNotPresent)
        {

            try
            {
                List<byte> chkBuf = new List<byte>();
                chkBuf.AddRange(_data);
                List<byte> recvBufCut = new List<byte>();
                // Every branch below either returns or clears chkBuf, so the body runs at most
                // once.
                while (chkBuf.Count > 0)
                {
                    recvBufCut.Clear();
                    switch (chkBuf[0]) //protocol
                    {
                        case 1: // standard protocol
                            {
                                if (chkBuf.Count < 3)
                                {
                                    chkBuf.Clear();
                                    break;
                                }
                                if (!_crcNotPresent)
                                {
                                    // Tries the two-byte CRC form first: the frame is the length
                                    // byte plus 5 bytes. Passing null makes CheckCRC run CRC16
                                    // over the whole frame, trailing bytes included, and require
                                    // two zero bytes.
                                    if (chkBuf[2] + 5 <= chkBuf.Count)
                                    {
                                        recvBufCut.Clear();
                                        recvBufCut.AddRange(chkBuf.GetRange(0, (chkBuf[2] + 5)).ToArray());
                                        if (CheckCRC(PROTOCOL_2_2, recvBufCut.ToArray(), null))
                                        {
                                            return recvBufCut.ToArray();
                                        }
                                    }
                                    // Falls back to the one-byte sum: the frame is the length byte
                                    // plus 4 bytes, and its last byte must equal the sum of the
                                    // rest.
                                    if (chkBuf[2] + 4 <= chkBuf.Count)
                                    {
                                        recvBufCut.Clear();
                                        recvBufCut.AddRange(chkBuf.GetRange(0, (chkBuf[2] + 4)).ToArray());
                                        if (CheckCRC(PROTOCOL_2_1, recvBufCut.GetRange(0, recvBufCut.Count - 1).ToArray(), recvBufCut.GetRange(recvBufCut.Count - 1, 1).ToArray()))
                                        {
                                            return recvBufCut.ToArray();
                                        }
                                    }
                                }
                                else
                                {
                                    // Without a checksum the frame is the header plus the payload.
                                    // For example, a length byte of 4 gives 7 bytes, and any bytes
                                    // after them are dropped.
                                    if (chkBuf[2] + 3 <= chkBuf.Count)
                                    {
                                        recvBufCut.Clear();
                                        recvBufCut.AddRange(chkBuf.GetRange(0, (chkBuf[2] + 3)).ToArray());
                                        return recvBufCut.ToArray();
                                    }
                                }
                                chkBuf.Clear();                                    
                                break;
                            }
                        case 2: // extended protocol
                            {
                                if (chkBuf.Count < 5)
                                {
                                    chkBuf.Clear();
                                    break;
                                }
                                // A reply is accepted only when its sequence byte equals the last
                                // stamped number, unless the check is skipped.
                                if ((chkBuf[1] == m_lastSeqNum) || (_skipSeqCheck == true))
                                {
                                    // Big-endian length from bytes 2 and 3. For example, 0x00 0x0A
                                    // gives 10, and the frame is 14 bytes long.
                                    int length = (chkBuf[2] * 256) + chkBuf[3];
                                    if (length + 4 <= chkBuf.Count)
                                    {
                                        recvBufCut.Clear();
                                        recvBufCut.AddRange(chkBuf.GetRange(0, length + 4).ToArray());
                                        if (_crcNotPresent)
                                        {
                                            return recvBufCut.ToArray();
                                        }
                                        // The whole frame goes to CheckCRC with null, which
                                        // requires a zero CRC16 result over it.
                                        if (CheckCRC(PROTOCOL_3_1, recvBufCut.ToArray(), null))
                                        {
                                            return recvBufCut.ToArray();
                                        }
                                    }
                                }
                                chkBuf.Clear();  
                                break;
                            }
                        default:
                            {
                                // Fewer than 4 bytes cannot hold any checked frame, so such input
                                // is returned raw only when no checksum is expected.
                                if (chkBuf.Count < 4)
                                {
                                    // crc is not present
                                    if (_crcNotPresent)
                                    {
                                        return chkBuf.ToArray();
                                    }
                                    chkBuf.Clear();
                                    break;
                                }

                                // Here byte 0 is taken as the sequence number and byte 1 must be
                                // 0x01. The frame then starts at index 1 in standard layout, so
                                // its length byte is chkBuf[3].
                                if (((chkBuf[0] == m_lastSeqNum) || (_skipSeqCheck == true)) && (chkBuf[1] == 0x01))
                                {                                        
                                    if (!_crcNotPresent)
                                    {
                                        // The "+ 1" accounts for the leading sequence byte. For
                                        // example, with chkBuf[3] = 4, a 9-byte frame is cut from
                                        // index 1 and needs at least 10 bytes. The two-byte CRC is
                                        // tried before the one-byte sum.
                                        if (chkBuf[3] + 5 + 1 <= chkBuf.Count)
                                        {
                                            recvBufCut.Clear();
                                            recvBufCut.AddRange(chkBuf.GetRange(1, (chkBuf[3] + 5)).ToArray());
                                            if (CheckCRC(PROTOCOL_2_2, recvBufCut.GetRange(0, recvBufCut.Count - 2).ToArray(), recvBufCut.GetRange(recvBufCut.Count - 2, 2).ToArray()))
                                            {
                                                return recvBufCut.ToArray();
                                            }
                                        }

                                        if (chkBuf[3] + 4 + 1 <= chkBuf.Count)
                                        {
                                            recvBufCut.Clear();
                                            recvBufCut.AddRange(chkBuf.GetRange(1, chkBuf[3] + 4).ToArray());
                                            if (CheckCRC(PROTOCOL_2_1, recvBufCut.GetRange(0, recvBufCut.Count - 1).ToArray(), recvBufCut.GetRange(recvBufCut.Count - 1, 1).ToArray()))
                                            {
                                                return recvBufCut.ToArray();
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (chkBuf[3] + 3 + 1 <= chkBuf.Count)
                                        {
                                            recvBufCut.Clear();
                                            recvBufCut.AddRange(chkBuf.GetRange(1, chkBuf[3] + 3).ToArray());
                                            return recvBufCut.ToArray();
                                        }
                                    }
                                }
                                    
                                // crc is not present
                                if (_crcNotPresent)
                                {
                                    // When no checksum is expected and the sequenced form did not
                                    // apply, the whole buffer is handed back unchanged.
                                    return chkBuf.ToArray();
                                }


                                // Otherwise byte 0 is read as a length of at least 4. The frame is
                                // byte 0 plus 1 bytes long, and its last two bytes are a CRC in
                                // swapped order. For example, 5 gives a 6-byte frame checked over
                                // its first 4 bytes.
                                if ((chkBuf[0] >= 4) && (chkBuf[0] <= chkBuf.Count))
                                {
                                    recvBufCut.Clear();
                                    recvBufCut.AddRange(chkBuf.GetRange(0, chkBuf[0] + 1).ToArray());
                                    if (CheckCRC(PROTOCOL_HF_1, recvBufCut.GetRange(0, recvBufCut.Count - 2).ToArray(), recvBufCut.GetRange(recvBufCut.Count - 2, 2).ToArray()))
                                    {
                                        return recvBufCut.ToArray();
                                    }
                                }
                                chkBuf.Clear();                                   
                                break;

                            }

                    }
                }
            }
            catch {}
            // Reached when no layout produced a valid frame, or when any index or range access
            // threw.
            return null;
        }
        #endregion

        #endregion

        #region Check
        /// <summary>
        /// _prot picks the check: PROTOCOL_2_1 one-byte sum, PROTOCOL_2_2 and PROTOCOL_3_1 CRC16,
        /// PROTOCOL_HF_1 CRC16 with swapped byte order; anything else fails.
        /// </summary>
        private static bool CheckCRC(int _prot, byte[] _data, byte[] _crc)
        {
            switch (_prot)
            {
                case PROTOCOL_2_1: // ProtInternal.ProtocolType.STD
                    {
                        // MOD256 gives one byte; only _crc[0] is compared.
                        byte[] crc = Checksum.GetMOD256(_data);
                        if (crc[0] != _crc[0])
                        {
                            return false;
                        }
                        break;
                    }
                case PROTOCOL_2_2: // ProtInternal.ProtocolType.STD_16B
                case PROTOCOL_3_1: // ProtInternal.ProtocolType.EXT
                    {
                        byte[] crc = Checksum.GetCRC16(_data);
                        // With no separate check bytes, _data must already include its CRC, and a
                        // matching frame reduces to two zero bytes.
                        if (_crc != null)
                        {
                            if (crc[0] != _crc[0])
                            {
                                return false;
                            }
                            if (crc[1] != _crc[1])
                            {
                                return false;
                            }
                        }
                        else
                        {
                            if (crc[0] != 0) { return false; }
                            if (crc[1] != 0) { return false; }
                        }
                        break;
                    }
                case PROTOCOL_HF_1: //ProtInternal.ProtocolType.STD_16BInv
                    {
                        // Both the data and the check bytes must be at least two bytes long.
                        if (_data.Length < 2) { return false; }
                        if (_crc.Length < 2) { return false; }
                        byte[] crc = Checksum.GetCRC16(_data);
                        if (_crc != null)
                        {
                            // The received check bytes are compared in reverse order: the computed
                            // first byte against the received second, and the computed second
                            // against the received first.
                            if (crc[0] != _crc[1])
                            {
                                return false;
                            }
                            if (crc[1] != _crc[0])
                            {
                                return false;
                            }
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                // Any protocol value not listed fails the check.
                default: { return false; }
            }
            return true;
        }
        #endregion
    }
}
