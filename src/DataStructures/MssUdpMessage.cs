/*
 * Keeps one UDP exchange record as text fields and converts it to and from a semicolon-separated
 * line: receiver address, sender address, sender port, receiver port, command, data length, data,
 * timestamp. The constructors fill the string fields, and the typed properties parse those strings
 * again on every read. FromPacketString checks and splits one line. FromByteArray decodes an ASCII
 * buffer, cuts it at carriage returns and passes each piece to FromPacketString. GetLogString can
 * also decode the hex payload through the nested v4ProtAnswer, which unpacks an address header and
 * a CRC-checked frame.
 */
using caltatra.UwpDevTools.Converter;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace caltatra.UwpDevTools.DataStructures
{
    public class MssUdpMessage
    {
        private string m_ReicevedString;

        /// <summary>
        /// Every value is held as text; the typed properties below parse it on each access and
        /// throw when a string is malformed or unset.
        /// </summary>
        public string ReceiverAddress;
        public string SenderAddress;
        public string SenderPortStr;
        public string ReceiverPortStr;
        public string CmdStr;
        public string PacketLengthStr;
        public string UDP_DataStr;
        public string TimestampStr;
        public string[] AdditionalsStr;

        public DateTime Timestamp { get { return Record.FromRecordTimeStr(TimestampStr); } }

        public IPEndPoint Sender { get { return new IPEndPoint(IPAddress.Parse(SenderAddress), SenderPort); } }
        public int SenderPort { get { return int.Parse(SenderPortStr); } }

        public IPEndPoint Receiver { get { return new IPEndPoint(IPAddress.Parse(ReceiverAddress), ReceiverPort); } }
        public int ReceiverPort { get { return int.Parse(ReceiverPortStr); } }

        public uint PacketLength { get { return uint.Parse(PacketLengthStr); } }

        public MssUdpMessage()
        { }

        /// <summary>
        /// The remote address becomes the receiver and the local address the sender, so _portLocal
        /// is stored as the sender port and _portRemote as the receiver port. PacketLengthStr is
        /// the character count of _data, the same rule FromPacketString checks; a data string
        /// "0A1B" gives "4".
        /// </summary>
        public MssUdpMessage(string _remoteAddress, string _localAddress, int _portLocal, int _portRemote, string _cmd, string _data, DateTime _time)
        {
            ReceiverAddress = _remoteAddress;
            SenderAddress = _localAddress;
            SenderPortStr = _portLocal.ToString();
            ReceiverPortStr = _portRemote.ToString();
            CmdStr = _cmd;
            PacketLengthStr = _data.Length.ToString();
            UDP_DataStr = _data;
            TimestampStr = Record.ToRecordTimeStr(_time);
        }

        public MssUdpMessage(IPAddress _remoteAddress, IPAddress _localAddress, int _portLocal, int _portRemote, string _cmd, string _data, DateTime _time) :
            this(_remoteAddress.ToString(), _localAddress.ToString(), _portLocal, _portRemote, _cmd, _data, _time)
        { }

        /// <summary>
        /// Uses an empty command and the current local time, passing the sender port as the local
        /// port and the receiver port as the remote port.
        /// </summary>
        public MssUdpMessage(IPEndPoint _receiver, IPEndPoint _sender, string _data) :
            this(_receiver.Address.ToString(), _sender.Address.ToString(), _sender.Port, _receiver.Port, string.Empty, _data, DateTime.Now)
        { }

        public string ToPacketString()
        {
            return GetLogString(false);
        }

        /// <summary>
        /// Ports and length go through their parsing properties, so a non-numeric port or length
        /// string falls into the outer catch and yields an empty string. With
        /// _appendDataConvertedToString set, a "Data: ..." line follows when the payload decodes
        /// into a v4ProtAnswer with data.
        /// </summary>
        public string GetLogString(bool _appendDataConvertedToString)
        {
            string _RetString = string.Empty;
            try
            {
                if (UDP_DataStr != null && UDP_DataStr.Length >= 0)
                {
                    _RetString = ReceiverAddress + ";" + SenderAddress + ";" + SenderPort + ";" + ReceiverPort + ";" + CmdStr + ";" + PacketLength + ";" + UDP_DataStr + ";" + TimestampStr;

                    // Parse CMD part
                    if (_appendDataConvertedToString)
                    {
                        try
                        {
                            // A fresh list is built because the v4ProtAnswer constructor removes
                            // the first eight bytes from the list it is given.
                            List<byte> _byte = new List<byte>();
                            _byte.AddRange(HEXString.ToByteArray(UDP_DataStr));

                            v4ProtAnswer _ret = new v4ProtAnswer(_byte);

                            // Data is null when the frame could not be decoded or failed its CRC,
                            // because the v4ProtAnswer constructor catches its own errors and
                            // clears its fields.
                            if (_ret.Data != null)
                            {
                                string test = ASCII.FromByteArray(_ret.Data);
                                if (test.StartsWith("@"))
                                {
                                    _RetString += string.Format("\r\nData: {0}", test);
                                }
                                else
                                {
                                    _RetString += string.Format("\r\nData: {0}", HEXString.FromByteArray(_ret.Data));
                                }
                            }
                        }
                        catch (Exception)
                        {
                            Tracer.WriteLine("MssUdpMessage.GetLogString: Error converting v4ProtAnswer");
                        }

                    }
                }

                return _RetString;
            }
            catch (Exception e)
            {
                Tracer.WriteLine(string.Format("MssUdpMessage.GetLogString-> Convert UDP Format Exception: {0}", e.Message));
                return string.Empty;
            }
        }

        /// <summary>
        /// Multi-line display dump; unlike GetLogString it has no catch, so a non-numeric port
        /// string makes it throw.
        /// </summary>
        public override string ToString()
        {
            string _retString = string.Empty;

            _retString +=               string.Format("ReceiverAddress: {0}\n", ReceiverAddress);
            _retString +=               string.Format("SenderAddress: {0}\n", SenderAddress);
            _retString +=               string.Format("SenderPort: {0}\n", SenderPort);
            _retString +=               string.Format("ReceiverPort: {0}\n", ReceiverPort);
            _retString +=               string.Format("CMD: {0}\n", CmdStr);
            _retString +=               string.Format("Data: {0}\n", UDP_DataStr);
            _retString +=               string.Format("Time: {0}\n", TimestampStr);

            return _retString;
        }

        /// <summary>
        /// Returns null for null or empty input, for fewer than eight fields, when field 5 differs
        /// from the character count of field 6, or when any step throws. "a;b;1;2;c;4;0A1B;t" is
        /// accepted because 4 matches "0A1B"; with "5" in field 5 it is rejected.
        /// </summary>
        public static MssUdpMessage FromPacketString(string _source)
        {
            if (string.IsNullOrEmpty(_source))
            {
                return null;
            }

            MssUdpMessage _retMsg = new MssUdpMessage();

            char[] _splitArray = new char[] { ';', '\r' };

            try
            {
                // Trailing carriage returns are trimmed so they add no empty last field; a
                // carriage return inside the line still splits like a semicolon, and fields past
                // the eighth go to AdditionalsStr.
                string[] _strSplitted = _source.TrimEnd('\r').Split(_splitArray);

                if (_strSplitted == null || _strSplitted.Length < 8)
                {
                    return null;
                }

                if (int.Parse(_strSplitted[5]) != _strSplitted[6].Length)
                {
                    return null;
                }

                _retMsg.m_ReicevedString = _source;
                _retMsg.ReceiverAddress = _strSplitted[0];
                _retMsg.SenderAddress = _strSplitted[1];
                _retMsg.SenderPortStr = _strSplitted[2];
                _retMsg.ReceiverPortStr = _strSplitted[3];
                _retMsg.CmdStr = _strSplitted[4];
                _retMsg.PacketLengthStr = _strSplitted[5];
                _retMsg.UDP_DataStr = _strSplitted[6];
                _retMsg.TimestampStr = _strSplitted[7];

                if (_strSplitted.Length > 8)
                {
                    _retMsg.AdditionalsStr = new string[_strSplitted.Length - 8];

                    for (int i = 0; i < _retMsg.AdditionalsStr.Length; i++)
                    {
                        _retMsg.AdditionalsStr[i] = _strSplitted[8 + i];
                    }
                }

                return _retMsg;
            }
            catch (Exception e)
            {
                Tracer.WriteLine(string.Format("MssUdpMessage.FromPacketString-> Convert UDP Format Exception: {0}", e.Message));
                return null;
            }
        }

        /// <summary>
        /// Each carriage-return-separated line is parsed as one packet string. A rejected line
        /// comes back from FromPacketString as null and is added unchanged, so the array can hold
        /// null elements.
        /// </summary>
        public static MssUdpMessage[] FromByteArray(byte[] _source)
        {
            if (_source == null || _source.Length == 0)
            {
                return null;
            }

            List<MssUdpMessage> _retArray = new List<MssUdpMessage>();

            char[] _splitArray = new char[] { '\r' };

            try
            {
                string _srcString = Encoding.ASCII.GetString(_source, 0, _source.Length);

                string[] _strSplitted = _srcString.TrimEnd('\r').Split(_splitArray);

                if (_strSplitted == null || _strSplitted.Length == 0)
                {
                    return null;
                }

                foreach (string _str in _strSplitted)
                {
                    try
                    {
                        _retArray.Add(MssUdpMessage.FromPacketString(_str));
                    }
                    catch (Exception)
                    { }
                }

                if (_retArray.Count > 0)
                {
                    return _retArray.ToArray();
                }
            }
            catch (Exception e)
            {
                Tracer.WriteLine(string.Format("MssUdpMessage.FromByteArray-> Convert UDP Format Exception: {0}", e.Message));
                return null;
            }

            return null;
        }

        /// <summary>
        /// Decodes eight raw address bytes (four receiver, four sender), then ASCII text that
        /// itself holds a hex frame: start byte, sequence number, two-byte big-endian length,
        /// command/state byte, data and two CRC bytes.
        /// </summary>
        public class v4ProtAnswer
        {
            public byte[] PCANreceiver;
            public byte[] PCANsender;
            public byte SOF;
            public byte SeqNr;
            public int Length;
            public byte CMD_State_group;
            public byte[] Data;
            public byte[] CRC;

            public v4ProtAnswer()
            {
                PCANreceiver = new byte[4];
                PCANsender = new byte[4];
                SOF = 0;
                SeqNr = 0;
                Length = 0;
                CMD_State_group = 0;
                Data = null;
                CRC = new byte[2];
            }

            /// <summary>
            /// The caller's list loses its first eight bytes. Any exception, including a failed CRC
            /// check, is caught and the addresses and Data are reset to null, which callers read as
            /// a failed decode.
            /// </summary>
            public v4ProtAnswer(List<byte> _data) : this()
            {
                try
                {
                    PCANreceiver = _data.GetRange(0, 4).ToArray();
                    PCANsender = _data.GetRange(4, 4).ToArray();
                    _data.RemoveRange(0, 8);

                    string _rs232Str = ASCII.FromByteArray(_data.ToArray());

                    List<byte> _RS232Part = new List<byte>();
                    _RS232Part.AddRange(HEXString.ToByteArray(_rs232Str));

                    SOF = _RS232Part[0];
                    SeqNr = _RS232Part[1];
                    // Bytes 0x01 and 0x0C give 0x01 * 0x100 + 0x0C = 268.
                    Length = _RS232Part[2] * 0x100 + _RS232Part[3];
                    CMD_State_group = _RS232Part[4];
                    // Data lies between the five leading bytes and the two CRC bytes, so a 9-byte
                    // frame gives 9 - 7 = 2 data bytes. A shorter frame throws and ends in the
                    // reset.
                    Data = _RS232Part.GetRange(5, _RS232Part.Count - 7).ToArray();

                    CRC = _RS232Part.GetRange(_RS232Part.Count - 2, 2).ToArray();
                    // The CRC runs over the whole frame, including its own two trailing bytes, and
                    // only a zero remainder in both bytes is accepted.
                    byte[] _crcRemainder = Checksum.GetCRC16(_RS232Part.ToArray());

                    if (_crcRemainder[0] != 0 || _crcRemainder[1] != 0)
                    {
                        throw new ArgumentException("CRC error");
                    }
                }
                catch (Exception)
                {
                    PCANreceiver = null;
                    PCANsender = null;
                    SOF = SeqNr = 0;
                    Length = 0;
                    Data = null;
                    CRC = new byte[2];
                }
            }
        }
    }
}
