/*
 * Turns byte answers from devices on a PCAN bus into event-argument objects and renders them back
 * as text. The controller parser checks a three-byte header (0, 1, 1) and reads a fixed 14-byte
 * block. It then cuts the rest into 47-byte chunks, each parsed by the reader parser. Reader and
 * module records share one parser, told apart by the third header byte (2 or 3). Scan answers
 * (third byte 4) carry '|'-separated tag records that ScanInfo splits on '~'. GetUdpString and
 * GetScreenString then render the stored fields or raw bytes, for a UDP line or a tab-separated
 * screen table.
 */
using caltatra.UwpDevTools.Communication.Protocols.iIDv4;
using caltatra.UwpDevTools.Converter;
using System;
using System.Collections.Generic;

namespace caltatra.UwpDevTools.Communication.PCanBusControl
{
	/// <summary>
	/// PBDT
	/// </summary>
	public class PcanBusDataTriggerBytes
	{
		/// <summary>
		/// DETECT
		/// </summary>
		public static readonly byte[] DETECT = { StdParams.GET_byte, 68, 69, 84, 69, 67, 84 };

		/// <summary>
		/// SCAN
		/// </summary>
		public static readonly byte[] SCAN = { StdParams.GET_byte, 83, 67, 65, 78 };

		/// <summary>
		/// RESTART
		/// </summary>
		public static readonly byte[] RESTART = { StdParams.GET_byte, 82, 69, 83, 84, 65, 82, 84 };
	}

	/// <summary>
	/// Pcan Bus Controller
	/// </summary>
	public class PCanBusPbcInformationEventArgs : EventArgs
	{
		public int ReaderId;
		public string HwInfo;
		public string FwInfo;
		public byte Mode;
		public char ReaderType;
		public int NumModules;
        public uint PCanAddress;

        /// <summary>
        /// Filled from the 47-byte chunks after the 14-byte header and trimmed to NumModules in the
        /// constructor.
        /// </summary>
        public List<PCanBusReaderInformationEventArgs> ModuleInfoList = new List<PCanBusReaderInformationEventArgs>();
        /// <summary>
        /// Raw answer kept only so GetUdpString can echo it; assigned after the header checks pass.
        /// </summary>
        private byte[] m_DetectBytes = null;

        public PCanBusPbcInformationEventArgs(uint _pcanAddress, byte[] _detectBytes)
        {
            // Bytes up to index 13 are read below without a length check, so the answer must hold
            // at least 14 bytes.
            if (_detectBytes[0] != 0)
            {
                throw new ArgumentException("Version bytes not supported");
            }
            if (_detectBytes[1] != 1)
            {
                throw new ArgumentException("Version bytes not supported");
            }
            if (_detectBytes[2] != 1)
            {
                throw new ArgumentException("Is not PBC Information");
            }

            m_DetectBytes = _detectBytes;

            // Little-endian 24-bit value, e.g. bytes 0x34, 0x12, 0x05 give 52 + 18*256 + 5*65536 =
            // 332340.
            ReaderId = _detectBytes[3] + _detectBytes[4] * 256 + _detectBytes[5] * 65536;
            // Two bytes as hex pairs, e.g. 0x01, 0x0A give "01.0A"; FwInfo does the same with
            // three bytes.
            HwInfo = string.Format("{0:X2}.{1:X2}", _detectBytes[6], _detectBytes[7]);
            FwInfo = string.Format("{0:X2}.{1:X2}.{2:X2}", _detectBytes[8], _detectBytes[9], _detectBytes[10]);
            Mode = _detectBytes[11];
            ReaderType = (char)_detectBytes[12];
            NumModules = _detectBytes[13];

            if (NumModules > 0)
            {
                var restModules = new List<byte>();
                restModules.AddRange(_detectBytes);
                // Drops the 14 header bytes already parsed so that only the module records remain.
                restModules.RemoveRange(0, 14);

                // Each module record is exactly 47 bytes; a tail shorter than 47 is ignored, e.g.
                // 100 remaining bytes give two modules and 6 unused bytes.
                while (restModules.Count >= 47)
                {
                    // The reader constructor throws unless the chunk starts 0, 1 and then 2 or 3,
                    // and that exception escapes this constructor.
                    ModuleInfoList.Add(new PCanBusReaderInformationEventArgs(_pcanAddress, restModules.GetRange(0, 47).ToArray()));
                    restModules.RemoveRange(0, 47);
                }

                // Chunks beyond the announced count are dropped from the end; fewer chunks than
                // announced simply leave a shorter list.
                while (ModuleInfoList.Count > NumModules)
                {
                    ModuleInfoList.RemoveAt(ModuleInfoList.Count - 1);
                }
            }

            PCanAddress = _pcanAddress;
        }

        /// <summary>
        /// Are the first three bytes a PBC Information?
        /// </summary>
        /// <param name="_detectBytes"></param>
        /// <returns></returns>
        public static bool IsPbcInfo(byte[] _detectBytes)
        {
            // Same test as the constructor's header checks, but without throwing; the array needs
            // at least 3 bytes.
            return (_detectBytes[0] == 0) && (_detectBytes[1] == 1) && (_detectBytes[2] == 1);
        }

		public string GetUdpString()
		{
			// Address as eight hex digits, a comma, then the HEXString form of the stored raw
			// answer.
			return string.Format("{0:X8}", PCanAddress) + "," + HEXString.FromByteArray(m_DetectBytes);
        }

        public string GetScreenString()
        {
            // Shows only the second-lowest address byte, e.g. 0x00001200 gives "12".
            return string.Format("{0:X2}\t{1}", (PCanAddress & 0xFF00) >> 8, "PBC");
        }
    }

    /// <summary>
    /// Pcan Bus Reader
    /// </summary>
    public class PCanBusReaderInformationEventArgs : EventArgs
    {
        public int ReaderId;
        public string HwInfo;
        public string FwInfo;
        public byte Mode;
        public char ReaderType;

        public int NumAntennas;
        public string FriendlyName;
        public string LocationName;
        public uint PCanAddress;

        /// <summary>
        /// Stays null when the constructor gets a null array.
        /// </summary>
        private byte[] m_DetectBytes = null;

        /// <summary>
        /// Reader Info is valid?
        /// </summary>
        public bool IsValid
        {
            get
            {
                // -1 is the value set before parsing, so only an instance built from a null array
                // reports false.
                return !(ReaderId == -1);
            }
        }

        public PCanBusReaderInformationEventArgs(uint _pcanAddress, byte[] _detectBytes)
        {
            PCanAddress = _pcanAddress;

            // Defaults that mark "no data"; a null array leaves them all in place.
            ReaderId = -1;
            HwInfo = null;
            FwInfo = null;
            Mode = 0xFF;
            ReaderType = ' ';
            NumAntennas = -1;
            FriendlyName = null;
            LocationName = null;

            if (_detectBytes != null)
            {
                if (_detectBytes[0] != 0)
                {
                    throw new ArgumentException("Version bytes not supported");
                }
                if (_detectBytes[1] != 1)
                {
                    throw new ArgumentException("Version bytes not supported");
                }
                // Type 2 (reader) and type 3 (module) share the layout below; any other type
                // throws.
                switch (_detectBytes[2])
                {
                    case 0x02:
                    case 0x03:
                        {
                            m_DetectBytes = _detectBytes;

                            // Same 24-bit little-endian ID and hex version layout as the
                            // controller record.
                            ReaderId = _detectBytes[3] + _detectBytes[4] * 256 + _detectBytes[5] * 65536;
                            HwInfo = string.Format("{0:X2}.{1:X2}", _detectBytes[6], _detectBytes[7]);
                            FwInfo = string.Format("{0:X2}.{1:X2}.{2:X2}", _detectBytes[8], _detectBytes[9], _detectBytes[10]);
                            Mode = _detectBytes[11];
                            ReaderType = (char)_detectBytes[12];
                            NumAntennas = _detectBytes[13];

                            var tmp = new List<byte>();
                            tmp.AddRange(_detectBytes);

                            switch (_detectBytes[2])
                            {
                                case 0x02:
                                    // Skips the 14-byte block plus byte 14, so names start at
                                    // index 15 for both types.
                                    tmp.RemoveRange(0, 15);
                                    break;
                                case 0x03:
                                    tmp.RemoveRange(0, 15);
                                    // A module replaces the low address byte with byte 14, e.g.
                                    // 0x00001200 with 0x05 becomes 0x00001205.
                                    PCanAddress = (PCanAddress & 0xFFFFFF00) + _detectBytes[14];
                                    break;
                            }

                            // Names are fixed 16-byte ASCII fields; a 47-byte module chunk leaves
                            // exactly 32 bytes, one per name. Too few bytes gives an empty string
                            // instead.
                            if (tmp.Count >= 16)
                            {
                                FriendlyName = ASCII.FromByteArray(tmp.GetRange(0, 16).ToArray());
                                tmp.RemoveRange(0, 16);
                            }
                            else
                            {
                                FriendlyName = "";
                            }

                            if (tmp.Count >= 16)
                            {
                                LocationName = ASCII.FromByteArray(tmp.GetRange(0, 16).ToArray());
                                tmp.RemoveRange(0, 16);
                            }
                            else
                            {
                                LocationName = "";
                            }
                        }
                        break;
                    default:
                        throw new ArgumentException("Is not Reader Information");
                }
            }
        }

        /// <summary>
        /// Are the first three bytes a Reader Information?
        /// </summary>
        /// <param name="_detectBytes"></param>
        /// <returns></returns>
        public static bool IsReaderInfo(byte[] _detectBytes)
        {
            return (_detectBytes[0] == 0) && (_detectBytes[1] == 1) && (_detectBytes[2] == 2);
        }

        /// <summary>
        /// Are the first three bytes a Module Information?
        /// </summary>
        /// <param name="_detectBytes"></param>
        /// <returns></returns>
        public static bool IsModuleInfo(byte[] _detectBytes)
        {
            return (_detectBytes[0] == 0) && (_detectBytes[1] == 1) && (_detectBytes[2] == 3);
        }

		public string GetUdpString()
		{
			return string.Format("{0:X8}", PCanAddress) + "," + HEXString.FromByteArray(m_DetectBytes);
        }

        public string GetScreenString()
        {
            var addr = "";
            // A non-zero low byte (set for modules) shows four hex digits, e.g. 0x1205 gives
            // "1205"; otherwise only the "12" byte is shown.
            if ((PCanAddress & 0xFF) != 0)
            {
                addr = string.Format("{0:X4}", PCanAddress & 0xFFFF);
            }
            else
            {
                addr = string.Format("{0:X2}", (PCanAddress & 0xFF00) >> 8);
            }

            return string.Format("{0}\t{1}", addr, "Reader");
        }
    }

    /// <summary>
    /// PCan Bus Scan Information
    /// </summary>
    public class PCanBusScanInformationEventArgs : EventArgs
    {
        public uint PCanAddress;
        public byte AntNumber;
        public ScanInfo[] ScanInfos;

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="_pcanAddress"></param>
        /// <param name="_scanBytes"></param>
        public PCanBusScanInformationEventArgs(uint _pcanAddress, byte[] _scanBytes)
        {
            // Needs at least 4 bytes: the three header bytes and the antenna number.
            if (_scanBytes[0] != 0)
            {
                throw new ArgumentException("Version bytes not supported");
            }
            if (_scanBytes[1] != 1)
            {
                throw new ArgumentException("Version bytes not supported");
            }
            if (_scanBytes[2] != 0x04)
            {
                throw new ArgumentException("Is not Scan Information");
            }

            PCanAddress = _pcanAddress;
            AntNumber = _scanBytes[3];

            var tmp = new List<byte>();
            tmp.AddRange(_scanBytes);
            // Removes header and antenna byte; the rest is ASCII tag text.
            tmp.RemoveRange(0, 4);

            if (tmp.Count > 0)
            {
                // Empty pieces from leading, trailing or doubled '|' are skipped. A record without
                // '~' makes ScanInfo throw, which aborts this constructor.
                var tags = ASCII.FromByteArray(tmp.ToArray()).Split(new char[] { '|' });

                var tmpList = new List<ScanInfo>();
                foreach (var t in tags)
                {
                    if (!string.IsNullOrEmpty(t))
                    {
                        tmpList.Add(new ScanInfo(t));
                    }
                }
                ScanInfos = tmpList.ToArray();
            }
            else
            {
                // Empty payload gives an empty array, so ScanInfos is never null once constructed
                // and GetUdpString can read Length.
                ScanInfos = new ScanInfo[0];
            }
        }

        /// <summary>
        /// UDP converted string
        /// </summary>
        /// <returns></returns>
        public string GetUdpString()
        {
            var ret = "";
            // Without tags the result is empty, with no address or antenna.
            if (ScanInfos.Length != 0)
            {
                ret += string.Format("{0:X8}", PCanAddress);
                ret += ",";
                ret += string.Format("{0}", AntNumber);
                ret += "/";
                foreach (var t in ScanInfos)
                {
					// Builds e.g. "00001205,1/B~E200~12|A~0400" for two tags, the first with one
					// sensor value.
					ret += $"{t.ScanType}~{t.Id}";
					if (t.SensorInfo != null)
					{
						foreach (var s in t.SensorInfo)
						{
                            ret += $"~{s}";
						}
					}
                    ret += "|";
                }
                // Strips the last '|' separator, and any trailing '~', CR or LF characters, in any
                // mix.
                ret = ret.TrimEnd(new char[] { '|', '~', '\r', '\n' });
            }
            return ret;
        }

        /// <summary>
        /// SCREEN converted string
        /// </summary>
        /// <returns></returns>
        public string GetScreenString()
        {
            var ret = "";
            if ((ScanInfos != null) && (ScanInfos.Length != 0))
            {
                foreach (var t in ScanInfos)
                {
                    // First tag starts after one tab; later tags start on new lines four tabs deep
                    // and sensor values five tabs deep, as table rows.
                    if (!string.IsNullOrEmpty(ret))
                    {
                        ret += "\r\n\t\t\t\t";
                    }
                    else
                    {
                        ret += "\t";
                    }

                    ret += $" {GetTagType(t.ScanType)} {t.Id}";
                    if (t.SensorInfo != null)
                    {
                        foreach (var s in t.SensorInfo)
                        {
                            ret += "\r\n\t\t\t\t\t";
                            ret += $" {s}";
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// 'A' and 'L' map to HF, 'B' and 'M' to UHF; any other letter is shown in angle brackets,
        /// e.g. 'X' gives "&lt;X&gt;".
        /// </summary>
        private string GetTagType(char _scanType)
        {
            switch (_scanType)
            {
                case 'A':// '65':
                case 'L':// '76':
                    return "HF";
                case 'B':// '66':
                case 'M':// '77':
                    return "UHF";
                default:
                    return $"<{_scanType}>";
            }
        }
    }

    /// <summary>
    /// Scan Info
    /// </summary>
    public class ScanInfo
    {
        public char ScanType;
        public string Id;
        public string[] SensorInfo;

        public ScanInfo(string _scanInfoString)
        {
            // A record is type~id followed by any number of sensor values.
            var infos = _scanInfoString.Split('~');

            if (infos.Length < 2)
            {
                throw new ArgumentException("Not enough information");
            }

            // Only the first character of the type field is kept; an empty type field throws
            // IndexOutOfRangeException.
            ScanType = infos[0][0];
            Id = infos[1];

            // E.g. "B~E200~12~OK" gives 'B', "E200" and {"12", "OK"}; with only two fields
            // SensorInfo is an empty array, not null.
            SensorInfo = new string[infos.Length - 2];
            for (var i = 2; i < infos.Length; i++)
            {
                SensorInfo[i - 2] = infos[i];
            }
        }
    }

    /// <summary>
    /// EventNames
    /// </summary>
    public class EventNames
    {
        /// <summary>
        /// Event name strings used to tag host and detection steps.
        /// </summary>
        public const string STARTUP = "HOST_STARTUP";
        public const string STARTUP_FAIL = "HOST_STARTUP_FAILED";
        public const string DETECT_START = "DETECT_START";
        public const string DETECT_PBC = "PBC_DETECT";
        public const string DETECT_READER = "READER_DETECT";
        public const string DETECT_NEXTDEVICE = "NEXT_DEVICE_DETECT";
        public const string SCAN = "SCAN";
        public const string SCAN_NEXTDEVICE = "NEXT_DEVICE_SCAN";
        public const string HEARTBEAT = "HOST_HEARTBEAT";
    }
}
