/*
 * Models one type-length-value block and parses a raw tag memory dump into a sequence of them. The
 * byte-array constructor reads the type byte, then either a one-byte length or a three-byte form
 * starting with 0xFF, and copies the value. TotalByteLength and GetTlvTotalLength report how many
 * bytes a block spans, so GetTlvList can step from block to block. ToByteArray writes a block back
 * in the same layout, which GetNdefMessages uses to hand each NDEF block to NDEF_Message.
 */
using caltatra.UwpDevTools.DataStructures.NFC.TLV_Blocks;
using System;
using System.Collections.Generic;
using System.Linq;

namespace caltatra.UwpDevTools.DataStructures.NFC
{
    public class NFC_TLV
    {
        /// <summary>
        /// Type bytes the parser accepts; any other first byte makes the byte-array constructor
        /// throw.
        /// </summary>
        public const byte T_NullTLV                 = 0x00;
        public const byte T_LockControlTLV          = 0x01;
        public const byte T_MemoryControlTLV        = 0x02;
        public const byte T_NdefMessageTLV          = 0x03;
        public const byte T_NdefFileControlTLV      = 0x04;
        public const byte T_ProprietaryFileControlTLV = 0x05;
        public const byte T_ProprietaryTLV          = 0xFD;
        public const byte T_TerminatorTLV           = 0xFE;

        public byte[] V;
        public byte T;
        public int L;

        /// <summary>
        /// L is taken from the value length, so _v must not be null.
        /// </summary>
        public NFC_TLV(byte _t, byte[] _v)
        {
            T = _t;
            L = _v.Length;
            V = _v;
        }

        /// <summary>
        /// Each of these overloads runs the block's ToByteArray output through the byte-array
        /// parser, so that output is read as a complete TLV beginning with its type byte.
        /// </summary>
        public NFC_TLV(LockControl _lockControlTlv) : this(_lockControlTlv.ToByteArray())
        { }

        public NFC_TLV(MemoryControl _memControlTlv) : this(_memControlTlv.ToByteArray())
        { }

        public NFC_TLV(NDEF_Message _ndefMessageTlv) : this(_ndefMessageTlv.ToByteArray())
        { }

        public NFC_TLV(NullTlv _nullTlv) : this(_nullTlv.ToByteArray())
        { }

        public NFC_TLV(TerminatorTlv _terminatorTlv) : this(_terminatorTlv.ToByteArray())
        { }

        /// <summary>
        /// A one-byte array parses only for the null and terminator types, whose length and value
        /// are forced to 0 and empty. Every other type then fails the length checks with
        /// ArgumentException.
        /// </summary>
        public NFC_TLV(byte[] _tlvBytes)
        {
            if(_tlvBytes == null)
            {
                throw new ArgumentNullException("_tlvBytes parameter cannot be null");
            }

            if(_tlvBytes.Length < 1)
            {
                throw new ArgumentException("Min length of _tlvBytes is 1");
            }

            T = _tlvBytes[0];

            if(_tlvBytes.Length > 1)
            {
                // A length byte below 0xFF is the length itself. 0xFF means the next two bytes
                // hold it big-endian, so FF 01 2C gives 0x01 * 0x100 + 0x2C = 300.
                if(_tlvBytes[1] < 0xFF)
                {
                    L = _tlvBytes[1];
                }
                else
                {
                    if(_tlvBytes.Length < 4)
                    {
                        throw new ArgumentException("Not enough bytes for TLV!");
                    }

                    L = _tlvBytes[2] * 0x100 + _tlvBytes[3];
                }
            }

            switch(T)
            {
                case T_NullTLV:
                case T_TerminatorTLV:
                    L = 0;
                    V = new byte[0];
                    break;

                case T_LockControlTLV:
                case T_MemoryControlTLV:
                case T_NdefMessageTLV:
                case T_ProprietaryTLV:
                    // The value starts after a two-byte header for short lengths and after a
                    // four-byte header for long ones. The array must hold the whole value, or
                    // ArgumentException is thrown, which GetTlvList uses to stop.
                    if(L < 255)
                    {
                        if (_tlvBytes.Length < L + 2)
                        {
                            throw new ArgumentException("Not enough bytes");
                        }
                    }
                    else
                    {
                        if (_tlvBytes.Length < L + 4)
                        {
                            throw new ArgumentException("Not enough bytes");
                        }
                    }

                    V = new byte[this.L];

                    for(int c = 0; c < V.Length; c++)
                    {
                        if(L < 255)
                        {
                            V[c] = _tlvBytes[c + 2];
                        }
                        else
                        {
                            V[c] = _tlvBytes[c + 4];
                        }
                    }
                    break;

                // File control blocks get a fixed value length of 6 whatever length byte was read,
                // and are copied from offset 2.
                case T_NdefFileControlTLV:
                case T_ProprietaryFileControlTLV:
                    L = 0x06;

                    if(_tlvBytes.Length < L + 2)
                    {
                        throw new ArgumentException("Not enough bytes");
                    }

                    V = new byte[this.L];

                    for (int c = 0; c < V.Length; c++)
                    {
                        if (L < 255)
                        {
                            V[c] = _tlvBytes[c + 2];
                        }
                    }
                    break;

                default:
                    throw new ArgumentException("T value not supported");
            }
        }

        /// <summary>
        /// Header plus value size, used to skip past this block: 1 for null and terminator, 2 + L
        /// up to 254, 4 + L beyond. An NDEF block with L = 20 spans 22 bytes; unknown types give
        /// -1.
        /// </summary>
        public int TotalByteLength
        {
            get
            {
                switch(T)
                {
                    case T_NullTLV:
                    case T_TerminatorTLV:
                        return 1;

                    case T_LockControlTLV:
                    case T_MemoryControlTLV:
                    case T_NdefMessageTLV:
                    case T_NdefFileControlTLV:
                    case T_ProprietaryFileControlTLV:
                    case T_ProprietaryTLV:
                        if(L <= 254)
                        {
                            return 2 + L;
                        }
                        else
                        {
                            return 4 + L;
                        }
                        
                    default:
                        return -1;
                }
            }
        }

        public bool IsNdefMessage
        {
            get
            {
                return T == T_NdefMessageTLV;
            }
        }

        /// <summary>
        /// Null and terminator blocks are written as the type byte alone. L = 300 is written as
        /// 0xFF, 0x01, 0x2C.
        /// </summary>
        public byte[] ToByteArray()
        {
            List<byte> _byteStream = new List<byte>();

            _byteStream.Add(T);

            switch(T)
            {
                case T_NullTLV:
                case T_TerminatorTLV:
                    return _byteStream.ToArray();

                default:
                    // Lengths from 255 upward are written in the three-byte form.
                    if(L < 255)
                    {
                        _byteStream.Add((byte)L);
                    }
                    else
                    {
                        _byteStream.Add(0xFF);
                        _byteStream.Add((byte)((L & 0xFF00) >> 8));
                        _byteStream.Add((byte)(L & 0xFF));
                    }

                    _byteStream.AddRange(V);

                    return _byteStream.ToArray();
            }
        }

        /// <summary>
        /// Gets the total length of the TLV based on the _byteArray parameter.
        /// </summary>
        /// <param name="_byteArray">Raw bytes from the tag</param>
        /// <returns> -1 on FAIL</returns>
        public static int GetTlvTotalLength(byte[] _byteArray)
        {
            if(_byteArray == null)
            {
                throw new ArgumentNullException();
            }

            if(_byteArray.Length == 0)
            {
                return -1;
            }

            switch(_byteArray[0])
            {
                case T_NullTLV:
                case T_TerminatorTLV:
                    return 1;

                case T_LockControlTLV:
                case T_MemoryControlTLV:
                case T_NdefMessageTLV:
                case T_NdefFileControlTLV:
                case T_ProprietaryFileControlTLV:
                case T_ProprietaryTLV:
                    // While the length bytes are not yet present, 4 is returned, the size of the
                    // longest header.
                    if (_byteArray.Length > 1)
                    {
                        if (_byteArray[1] < 255)
                        {
                            return _byteArray[1] + 2;
                        }
                        else
                        {
                            if(_byteArray.Length < 4)
                            {
                                return 4;
                            }

                            return _byteArray[2] * 0x100 + _byteArray[3] + 4;
                        }
                    }

                    return 4;

                default:
                    return -1;
            }
        }

        /// <summary>
        /// Parses a TLV at the front of the buffer, then removes its TotalByteLength bytes and
        /// repeats, so null padding bytes are skipped one at a time. A terminator is kept and ends
        /// the walk. The first ArgumentException discards the rest and returns the blocks read so
        /// far. 03 02 D1 00 FE yields a 4-byte NDEF block, then a terminator.
        /// </summary>
        public static NFC_TLV[] GetTlvList(byte[] _byteArray)
        {
            if (_byteArray == null)
            {
                throw new ArgumentNullException();
            }

            List<NFC_TLV> _retVal = new List<NFC_TLV>();

            List<byte> _totalDataToProcess = new List<byte>();
            _totalDataToProcess.AddRange(_byteArray);

            while(_totalDataToProcess.Count > 0)
            {
                try
                {
                    _retVal.Add(new NFC_TLV(_totalDataToProcess.ToArray()));

                    if(_retVal[_retVal.Count - 1].T == T_TerminatorTLV)
                    {
                        break;
                    }

                    _totalDataToProcess.RemoveRange(0, _retVal[_retVal.Count - 1].TotalByteLength);
                }
                catch(ArgumentException)
                {
                    _totalDataToProcess.Clear();
                }
            }

            return _retVal.ToArray();
        }

        /// <summary>
        /// Each block's full bytes, type and length header included, go to the NDEF_Message
        /// constructor, in buffer order.
        /// </summary>
        public static NDEF_Message[] GetNdefMessages(byte[] _byteArray)
        {
            NFC_TLV[] _tlvs = GetTlvList(_byteArray);

            List<NDEF_Message> _retVal = new List<NDEF_Message>();

            for(int i = 0; i < _tlvs.Length; i++)
            {
                if(_tlvs[i].IsNdefMessage)
                {
                    _retVal.Add(new NDEF_Message(_tlvs[i].ToByteArray()));
                }
            }

            return _retVal.ToArray();
        }
    }
}
