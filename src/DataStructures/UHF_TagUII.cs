/*
 * Splits tag memory into two PC bytes, up to two optional XPC words and the remaining UII bytes,
 * and reads flags and fields from the PC bytes. A PC bit decides whether the UII is read as plain
 * ASCII (EPC) or 6-bit ASCII (UID). UID values can be passed on to UHF_TagUID or UHF_TagUID_MSS.
 * The static decoders walk a reader answer listing several tags, each with a length byte and
 * optional RSSI, and build one instance per tag.
 */
using caltatra.UwpDevTools.Converter;
using System;
using System.Collections.Generic;
using System.Linq;

namespace caltatra.UwpDevTools.DataStructures
{
    /// <summary>
    /// http://www.gs1.org/epcglobal/tds/ https://www.gs1.org/sites/default/files/docs/epc/TDS_1_9_Standard.pdf
    /// https://www.gs1.de/fileadmin/user_upload/Standards/Standards_pdf/GS1_Herstellerhandbuch.pdf
    /// https://www.gs1.org/sites/default/files/docs/tds/tds_1_9_oct-2017_implementers_guideline_20171122.zip
    /// 
    /// 00001 0101 0010 01 A9430D 3004911A4E91BB0000088020
    /// --------------------------------------------------
    /// PC: bits 0x3400..0xF5FF
    /// XPC_W1 ...
    /// XPC_W2 can be used with the option "XPC for tag ID"
    /// 
    /// For HazMat tags the EPC attribute bits not allowed to be always zero. See "Hazmat EPC memory"
    /// </summary>
    public class UHF_TagUII
    {
        public byte[] PC;
        public byte[] XPC_W1;                      // Optional "Matching Tags using XPC ACTION"
        public byte[] XPC_W2;                      // Optional "Matching Tags using XPC ACTION"

        public byte[] UII; //= EPC

        /// <summary>
        /// XPC_W1 follows when bit 0x02 of PC[0] is set, and XPC_W2 when bit 0x80 of XPC_W1[0] is
        /// also set. Everything after those 2, 4 or 6 bytes becomes UII; absent XPC fields stay
        /// null. 30 00 E2 80 gives UII E2 80; 32 00 80 00 00 01 AB gives both XPC words and UII AB.
        /// </summary>
        public UHF_TagUII(byte[] _data)
        {
            if(_data.Length < 2)
            {
                throw new Exception("Not enough bytes!");
            }

            int _idx = 2;

            PC = new byte[2];
            for(int i = 0; i < PC.Length; i++)
            {
                PC[i] = _data[i];
            }

            if ((PC[0] & 0x02) != 0)    // XPC
            {
                if (_data.Length < 4)
                {
                    throw new Exception("Not enough bytes!");
                }

                XPC_W1 = new byte[2];
                for (int i = 0; i < XPC_W1.Length; i++)
                {
                    XPC_W1[i] = _data[i + 2];
                }

                _idx += 2;

                if ((XPC_W1[0] & 0x80) != 0)    // XPC2
                {
                    if (_data.Length < 6)
                    {
                        throw new Exception("Not enough bytes!");
                    }

                    XPC_W2 = new byte[2];
                    for (int i = 0; i < XPC_W2.Length; i++)
                    {
                        XPC_W2[i] = _data[i + 4];
                    }

                    _idx += 2;

                }
            }

            List<byte> _dataList = new List<byte>();
            _dataList.AddRange(_data);
            _dataList.RemoveRange(0, _idx);

            UII = _dataList.ToArray();
        }

        /// <summary>
        /// Bit 0x01 of PC[0] set means UID; IsEPC is its exact opposite.
        /// </summary>
        public bool IsUID
        {
            get { return (PC[0] & 0x01) != 0; }     // EPC or UID PC[0] is GS1 memory bank1
        }

        public bool IsEPC
        {
            get { return (PC[0] & 0x01) == 0; }
        }

        public byte[] GetUIIBytes()
        {
            return this.UII;
        }

        public string GetStringHEX()
        {
            if (this.UII.Length == 0)
            {
                return "<empty code>";
            }

            return Converter.HEXString.FromByteArray(this.UII, " ");
        }

        /// <summary>
        /// An empty UII gives an empty string; UID bytes are decoded from offset 0.
        /// </summary>
        public string GetASCII()
        {
            if (this.UII.Length == 0)
            {
                return "";
            }

            if (this.IsEPC)
            {
                return Converter.ASCII.FromByteArray(UII);
            }
            else
            {
                return Converter.ASCII_6bit.ToASCIIString(UII, 0);
            }
        }

        /// <summary>
        /// For a UID the whole second PC byte is returned; for an EPC the result is 0.
        /// </summary>
        public byte GetAFI()
        {
            if (this.IsEPC)
            {
                return 0;
            }
            else
            {
                return PC[1];
            }
        }

        /// <summary>
        /// Drops bit 0 of the second PC byte and shifts the rest down, so 0x05 gives 0x02. The
        /// dropped bit is what IsEpcHazMat reads, so 0x05 also reports hazmat.
        /// </summary>
        public byte GetEPCAttributeBits()
        {
            if (this.IsEPC)
            {
                return (byte)((this.PC[1] & 0xFE) >> 1);            // Only applicable if isEPC
            }
            else
            {
                return 0;
            }
        }

        public bool IsEpcHazMat()
        {
            if (this.IsUID)
            {
                return false;       // Only applicable if isEPC
            }

            return (PC[1] & 0x01) != 0;
        }

        /// <summary>
        /// The UII is decoded as a UHF_TagUID and its company code compared with the fixed value.
        /// An EPC, a too-short string or any exception reads as false.
        /// </summary>
        public bool IsMssUID
        {
            get
            {
                try
                {
                    if (IsUID)
                    {
                        UHF_TagUID _mssUii = new UHF_TagUID(GetASCII());

                        if (_mssUii.Company == "MICS")
                        {
                            return true;
                        }
                    }
                }
                catch { }

                return false;
            }
        }

        /// <summary>
        /// The UII bytes are decoded again by the UHF_TagUID_MSS byte constructor, which also keeps
        /// them.
        /// </summary>
        public UHF_TagUID_MSS Get_UHF_TagUID_MSS()
        {
            if (IsMssUID)
            {
                return new UHF_TagUID_MSS(UII);
            }

            return null;
        }

        /// <summary>
        /// Built from the decoded string, so the result's GetUIIBytes returns null.
        /// </summary>
        public UHF_TagUID Get_UHF_TagUID()
        {
            if (IsUID)
            {
                return new UHF_TagUID(GetASCII());
            }

            return null;
        }

        /// <summary>
        /// Second Byte of _readEpcAnswerData --> EPC,RSS,... := 08 01 01::EPC::88 00 2E (Sample)
        /// </summary>
        public static UHF_TagUII[] DecodeFromReadEPC(byte[] _readEpcAnswerData, bool _withAntByte, out double[] _rssiValues)
        {
            if (_readEpcAnswerData == null)
            {
                throw new ArgumentNullException("_readEpcAnswerData is NULL");
            }

            int[] _antNum;

            // With antenna bytes the layout differs, so decoding is handed over and the antenna
            // numbers are dropped.
            if (_withAntByte)
            {
                return DecodeFromReadEPC_GetAntNums(_readEpcAnswerData, out _antNum, out _rssiValues);
            }

            // Else
            List<UHF_TagUII> _retUIIs = new List<UHF_TagUII>();
            List<double> _rssiList = new List<double>();

            List<byte> _dataList = new List<byte>();
            // The first byte only gates decoding; the loop then runs until every byte is used.
            byte _numTags = _readEpcAnswerData[0];

            if (_numTags > 0)
            {
                _dataList.AddRange(_readEpcAnswerData);
                _dataList.RemoveAt(0);

                while (_dataList.Count > 0)
                {
                    byte _uiiLen = _dataList[0];
                    _dataList.RemoveAt(0);

                    // An odd length means three RSSI bytes come first and are counted in it: 0x00,
                    // then a signed 16-bit value in tenths. 00 FF 9C gives 0x7F9C - 0x8000 = -100,
                    // stored as -10.0, and length 15 leaves 12 tag bytes. A first byte other than
                    // 0x00 aborts the whole decode.
                    if ((_uiiLen % 2) != 0)         // RSSI contained
                    {
                        if (_dataList[0] != 0x00)
                        {
                            throw new ArgumentException("RSSI format is wrong");
                        }

                        int _rssi = ((_dataList[1] & 0x7F) * 0x100) + _dataList[2];
                        if ((_dataList[1] & 0x80) != 0)
                        {
                            _rssi = _rssi - 0x8000;
                        }

                        _rssiList.Add(_rssi / 10.0);
                        _dataList.RemoveRange(0, 3);

                        _uiiLen = (byte)(_uiiLen - 3);
                    }

                    // The remaining length covers the PC bytes, any XPC words and the UII, which
                    // the constructor splits apart.
                    _retUIIs.Add(new UHF_TagUII(_dataList.GetRange(0, _uiiLen).ToArray()));
                    _dataList.RemoveRange(0, _uiiLen);

                    _numTags--;
                }
            }

            // RSSI values are collected only for tags that carried them, so this array can be
            // shorter than the tag array. With none at all it is null.
            if (_rssiList.Count > 0)
            {
                _rssiValues = _rssiList.ToArray();
            }
            else
            {
                _rssiValues = null;
            }

            return _retUIIs.ToArray();
        }

        /// <summary>
        /// After a gating first byte come repeated groups: antenna number, tag count, then that
        /// many tag entries in the DecodeFromReadEPC form. Each tag records its group's antenna, so
        /// _antNumbers runs parallel to the result. 01, 02, 01 and one entry give one tag on
        /// antenna 2.
        /// </summary>
        public static UHF_TagUII[] DecodeFromReadEPC_GetAntNums(byte[] _readEpcAnswerData, out int[] _antNumbers, out double[] _rssiValues)
        {
            if (_readEpcAnswerData == null)
            {
                throw new ArgumentNullException("_readEpcAnswerData is NULL");
            }

            // Else
            List<UHF_TagUII> _retUIIs = new List<UHF_TagUII>();
            List<int> _antennaNums = new List<int>();
            List<double> _rssiList = new List<double>();

            List<byte> _dataList = new List<byte>();
            byte _numAnt = _readEpcAnswerData[0];

            if (_numAnt > 0)
            {
                _dataList.AddRange(_readEpcAnswerData);
                _dataList.RemoveAt(0);

                while (_dataList.Count > 0)
                {
                    byte _antNr = _dataList[0];
                    _numAnt = _dataList[1];

                    _dataList.RemoveRange(0, 2);

                    for (; _numAnt > 0; _numAnt--)
                    {
                        byte _uiiLen = _dataList[0];
                        _dataList.RemoveAt(0);

                        if ((_uiiLen % 2) != 0)         // RSSI contained
                        {
                            if (_dataList[0] != 0x00)
                            {
                                throw new ArgumentException("RSSI format is wrong");
                            }

                            int _rssi = ((_dataList[1] & 0x7F) * 0x100) + _dataList[2];
                            if ((_dataList[1] & 0x80) != 0)
                            {
                                _rssi = _rssi - 0x8000;
                            }

                            _rssiList.Add(_rssi / 10.0);
                            _dataList.RemoveRange(0, 3);

                            _uiiLen = (byte)(_uiiLen - 3);
                        }

                        _retUIIs.Add(new UHF_TagUII(_dataList.GetRange(0, _uiiLen).ToArray()));
                        _dataList.RemoveRange(0, _uiiLen);

                        _antennaNums.Add(_antNr);
                    }
                }
            }

            // Antenna numbers come back as an array that is empty when no tag was read, while RSSI
            // stays null when absent.
            _antNumbers = _antennaNums.ToArray();

            if (_rssiList.Count > 0)
            {
                _rssiValues = _rssiList.ToArray();
            }
            else
            {
                _rssiValues = null;
            }

            return _retUIIs.ToArray();
        }
    }
}
