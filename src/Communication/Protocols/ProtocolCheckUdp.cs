/*
 * Reads and rewrites UDP records: ASCII text of ';'-separated fields, with the PCAN command
 * hex-encoded in field 6. The rewrite methods decode that field and let ProtocolCheckPCan change
 * the sequence number or addresses in the PCAN bytes. They then replace the caller's list in place
 * with a record rebuilt by ProtocolCommands.getUdpCommand. GetAnswer, GetPCanAnswer and
 * GetUdpAnswer first check that the record holds a carriage return and that its IPs and ports
 * match, and only then pass the PCAN bytes on. In every answer method an exception is swallowed
 * and becomes null or 255, and each field getter decodes and splits the whole record again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using caltatra.UwpDevTools.Communication.InterfaceControl;
using caltatra.UwpDevTools.Converter;

namespace caltatra.UwpDevTools.Communication.Protocols
{
    public class ProtocolCheckUdp
    {
        #region Evaluate and manipulate
        /// <summary>
        /// A Command whose Bytes is null is left unchanged, because the list overload skips null.
        /// </summary>
        public static void IncrementSeqNum(Command _cmd)
        { IncrementSeqNum(_cmd.Bytes); }
        public static void IncrementSeqNum(List<byte> _UdpCmdBytes)
        {
            if (_UdpCmdBytes != null)
            {
                string cmdString = ASCII.FromByteArray(_UdpCmdBytes);
                string[] splitString = cmdString.Split(';');//IP-Remote;IP-Local;PortRemote;PortLocal;CommandName;NumOfBytesInData;PCan-Command
                List<byte> PCanCommand = new List<byte>();//PCan-Command
                // Field 6 must exist. A record with fewer than seven fields throws
                // IndexOutOfRangeException, and none of the rewrite methods catch it.
                PCanCommand.AddRange(HEXString.ToByteArray(splitString[6]));
                ProtocolCheckPCan.IncrementSeqNum(PCanCommand);
                // The list is rewritten in place, so anything holding this list, such as a
                // Command, sees the new record. getUdpCommand recomputes length field 5 from the
                // updated PCAN bytes and stamps the current time, so the old fields 5 and 7 are
                // dropped; for example, 10 PCAN bytes give a length field of 20.
                _UdpCmdBytes.Clear();
                _UdpCmdBytes.AddRange(ProtocolCommands.getUdpCommand(splitString[0], splitString[1], splitString[2], splitString[3], splitString[4], PCanCommand.ToArray()));
                // Fields from index 8 on are text, carried over as ASCII after the rebuilt record,
                // each prefixed with ';'.
                if (splitString.Length > 8)
                {
                    // These are appended after the '\r' that getUdpCommand puts at the end, so in
                    // the result that '\r' sits before the carried-over text.
                    for (int index = 8; index < splitString.Length; index++)
                        _UdpCmdBytes.AddRange(ASCII.ToByteArray(";" + splitString[index]));
                }
            }
        }
        public static void UpdatePcanAddress(Command _cmd, uint _destination, uint _sender)
        { UpdatePcanAddress(_cmd.Bytes, _destination, _sender); }
        public static void UpdatePcanAddress(List<byte> _UdpCmdBytes, uint _destination, uint _sender)
        {
            if (_UdpCmdBytes != null)
            {
                string cmdString = ASCII.FromByteArray(_UdpCmdBytes);
                string[] splitString = cmdString.Split(';');//IP-Remote;IP-Local;PortRemote;PortLocal;CommandName;NumOfBytesInData;PCan-Command
                List<byte> PCanCommand = new List<byte>();//PCan-Command
                PCanCommand.AddRange(HEXString.ToByteArray(splitString[6]));
                // Uses the same decode, change and rebuild steps as IncrementSeqNum, but only the
                // PCAN destination and sender addresses change; the IPs and ports are written back
                // as they were.
                ProtocolCheckPCan.UpdatePcanAddress(PCanCommand, _destination, _sender);
                _UdpCmdBytes.Clear();
                _UdpCmdBytes.AddRange(ProtocolCommands.getUdpCommand(splitString[0], splitString[1], splitString[2], splitString[3], splitString[4], PCanCommand.ToArray()));
                if (splitString.Length > 8)
                {
                    for (int index = 8; index < splitString.Length; index++)
                        _UdpCmdBytes.AddRange(ASCII.ToByteArray(";" + splitString[index]));
                }
            }
        }
        /// <summary>
        /// Both overloads pass null for all four IP and port values, so only the PCAN part of the
        /// record changes.
        /// </summary>
        public static void Update_SeqNum_PcanAddr(Command _cmd, uint _destination, uint _sender)
        { Update_SeqNum_PcanAddr_IPs(_cmd.Bytes, _destination, _sender, null, null, null, null); }
        public static void Update_SeqNum_PcanAddr(List<byte> _UdpCmdBytes, uint _destination, uint _sender)
        { Update_SeqNum_PcanAddr_IPs(_UdpCmdBytes, _destination, _sender, null, null, null, null); }
        public static void Update_SeqNum_PcanAddr_IPs(Command _cmd, uint _pCanDestination, uint _pCanSender, string _ipDestination, string _ipSender, string _portDestination, string _portSender)
        { Update_SeqNum_PcanAddr_IPs(_cmd.Bytes, _pCanDestination, _pCanSender, _ipDestination, _ipSender, _portDestination, _portSender); }
        public static void Update_SeqNum_PcanAddr_IPs(List<byte> _UdpCmdBytes, uint _pCanDestination, uint _pCanSender, string _ipDestination, string _ipSender, string _portDestination, string _portSender)
        {
            if (_UdpCmdBytes != null)
            {
                string cmdString = ASCII.FromByteArray(_UdpCmdBytes);
                string[] splitString = cmdString.Split(';');//IP-Remote;IP-Local;PortRemote;PortLocal;CommandName;NumOfBytesInData;PCan-Command
                List<byte> PCanCommand = new List<byte>();//PCan-Command
                PCanCommand.AddRange(HEXString.ToByteArray(splitString[6]));
                // A single ProtocolCheckPCan call updates both the sequence number and the PCAN
                // addresses.
                ProtocolCheckPCan.Update_SeqNum_PcanAddr(PCanCommand, _pCanDestination, _pCanSender);
                // A null argument keeps the record's existing field. The mapping is _ipDestination
                // to field 0, _ipSender to field 1, _portSender to field 2 and _portDestination to
                // field 3, and getUdpCommand writes them back in that same order.
                if (_ipDestination != null)
                    splitString[0] = _ipDestination;
                if (_ipSender != null)
                    splitString[1] = _ipSender;
                if (_portSender != null)
                    splitString[2] = _portSender;
                if (_portDestination != null)
                    splitString[3] = _portDestination;
                _UdpCmdBytes.Clear();
                _UdpCmdBytes.AddRange(ProtocolCommands.getUdpCommand(splitString[0], splitString[1], splitString[2], splitString[3], splitString[4], PCanCommand.ToArray()));
                if (splitString.Length > 8)
                {
                    for (int index = 8; index < splitString.Length; index++)
                        _UdpCmdBytes.AddRange(ASCII.ToByteArray(";" + splitString[index]));
                }
            }
        }
        #endregion

        #region Get data from Udp-Answer
        /// <summary>
        /// Returns the result that ProtocolCheckPCan reads from the PCAN bytes in field 6. Any
        /// exception while extracting or reading, for example from a record with fewer than seven
        /// fields, yields 255.
        /// </summary>
        public static int GetResultInUdpAnswer(byte[] _data)
        {
            try
            { return ProtocolCheckPCan.GetResultInPCanAnswer(GetPCanCommandBytes(_data)); }
            catch
            { }
            return 255; // error
        }
        /// <summary>
        /// Returns the PCAN answer's data, or null if anything throws; _crcNotPresent is passed
        /// straight to ProtocolCheckPCan.
        /// </summary>
        public static byte[] GetDataInUdpAnswer(byte[] _data, bool _crcNotPresent)
        {
            try
            { return ProtocolCheckPCan.GetDataInPCanAnswer(GetPCanCommandBytes(_data), _crcNotPresent); }
            catch
            { }
            return null; // error
        }
        /// <summary>
        /// Accepts the record only if it holds a '\r', field 0 equals _localIpAddr, field 1 equals
        /// _remoteIpAddr, field 2 equals _remotePort and field 3 equals _localPort. The first check
        /// that fails returns null. The IP checks compare the IPAddress.ToString form of the parsed
        /// field with the given string, so callers must pass addresses in that canonical text form.
        /// </summary>
        public static byte[] GetAnswer(byte[] _data, bool _skipSeqCheck, bool _crcNotPresent, string _localIpAddr, int _localPort, string _remoteIpAddr, int _remotePort, uint _localPCanAddr, uint _remotePCanAddr)
        {
            try
            {
                if (!ReceivedEOF(_data))
                    return null;
                if (GetDestinationAddr(_data).ToString().CompareTo(_localIpAddr) != 0)
                    return null;
                if (GetSourceAddr(_data).ToString().CompareTo(_remoteIpAddr) != 0)
                    return null;
                if (GetSourcePort(_data) != _remotePort)
                    return null;
                if (GetDestinationPort(_data) != _localPort)
                    return null;
                return ProtocolCheckPCan.GetAnswer(GetPCanCommandBytes(_data), _skipSeqCheck, _crcNotPresent, _localPCanAddr, _remotePCanAddr);
            }
            catch
            { }
            return null; // error
        }
        /// <summary>
        /// Makes the same checks as GetAnswer, with unsigned ports, but hands the PCAN bytes to
        /// ProtocolCheckPCan.GetPCanAnswer.
        /// </summary>
        public static byte[] GetPCanAnswer(byte[] _data, bool _skipSeqCheck, bool _crcNotPresent, string _localIpAddr, uint _localPort, string _remoteIpAddr, uint _remotePort, uint _localPCanAddr, uint _remotePCanAddr)
        {
            try
            {
                if (!ReceivedEOF(_data))
                    return null;
                if (GetDestinationAddr(_data).ToString().CompareTo(_localIpAddr) != 0)
                    return null;
                if (GetSourceAddr(_data).ToString().CompareTo(_remoteIpAddr) != 0)
                    return null;
                if (GetSourcePort(_data) != _remotePort)
                    return null;
                if (GetDestinationPort(_data) != _localPort)
                    return null;
                return ProtocolCheckPCan.GetPCanAnswer(GetPCanCommandBytes(_data), _skipSeqCheck, _crcNotPresent, _localPCanAddr, _remotePCanAddr);
            }
            catch
            { }
            return null; // error
        }
        /// <summary>
        /// Makes the same checks again. If the PCAN layer returns a non-null answer, the whole UDP
        /// record is returned as received, not just its PCAN part.
        /// </summary>
        public static byte[] GetUdpAnswer(byte[] _data, bool _skipSeqCheck, bool _crcNotPresent, string _localIpAddr, uint _localPort, string _remoteIpAddr, uint _remotePort, uint _localPCanAddr, uint _remotePCanAddr)
        {
            try
            {
                if (!ReceivedEOF(_data))
                    return null;
                if (GetDestinationAddr(_data).ToString().CompareTo(_localIpAddr) != 0)
                    return null;
                if (GetSourceAddr(_data).ToString().CompareTo(_remoteIpAddr) != 0)
                    return null;
                if (GetSourcePort(_data) != _remotePort)
                    return null;
                if (GetDestinationPort(_data) != _localPort)
                    return null;
                if (ProtocolCheckPCan.GetPCanAnswer(GetPCanCommandBytes(_data), _skipSeqCheck, _crcNotPresent, _localPCanAddr, _remotePCanAddr) != null)
                    return _data;
            }
            catch
            { }
            return null; // error
        }
        #endregion

        #region Get data from Udp-Commands
        /// <summary>
        /// Treats the record as complete when a carriage return appears anywhere in its ASCII text;
        /// a conversion that throws counts as incomplete.
        /// </summary>
        private static bool ReceivedEOF(byte[] _data)
        {
            try
            {
                if (ASCII.FromByteArray(_data).IndexOf("\r") >= 0)
                    return true;
            }
            catch
            { }
            return false;
        }
        /// <summary>
        /// IPAddress.Parse throws FormatException for text that is not an address, and the answer
        /// methods catch that.
        /// </summary>
        public static IPAddress GetDestinationAddr(byte[] _data)
        {
            string bytesToString = ASCII.FromByteArray(_data);
            string[] splitString = bytesToString.Split(';');//IP-Remote;IP-Local;PortRemote;PortLocal;CommandName;NumOfBytesInData;PCan-Command
            return IPAddress.Parse(splitString[0]);
        }
        public static IPAddress GetSourceAddr(byte[] _data)
        {
            string bytesToString = ASCII.FromByteArray(_data);
            string[] splitString = bytesToString.Split(';');//IP-Remote;IP-Local;PortRemote;PortLocal;CommandName;NumOfBytesInData;PCan-Command
            return IPAddress.Parse(splitString[1]);
        }
        /// <summary>
        /// The port fields are read as decimal text, and Convert.ToInt32 throws FormatException for
        /// anything non-numeric.
        /// </summary>
        public static int GetSourcePort(byte[] _data)
        {
            string bytesToString = ASCII.FromByteArray(_data);
            string[] splitString = bytesToString.Split(';');//IP-Remote;IP-Local;PortRemote;PortLocal;CommandName;NumOfBytesInData;PCan-Command
            return Convert.ToInt32(splitString[2]);
        }
        public static int GetDestinationPort(byte[] _data)
        {
            string bytesToString = ASCII.FromByteArray(_data);
            string[] splitString = bytesToString.Split(';');//IP-Remote;IP-Local;PortRemote;PortLocal;CommandName;NumOfBytesInData;PCan-Command
            return Convert.ToInt32(splitString[3]);
        }
        /// <summary>
        /// Returns field 4 as stored, which is an empty string if the record was built with a null
        /// command name.
        /// </summary>
        public static string GetCommandName(byte[] _data)
        {
            string bytesToString = ASCII.FromByteArray(_data);
            string[] splitString = bytesToString.Split(';');//IP-Remote;IP-Local;PortRemote;PortLocal;CommandName;NumOfBytesInData;PCan-Command
            return splitString[4];
        }
        /// <summary>
        /// Decodes field 6 from hex text into the raw PCAN bytes; the length in field 5 is not
        /// consulted.
        /// </summary>
        public static byte[] GetPCanCommandBytes(byte[] _data)
        {
            string bytesToString = ASCII.FromByteArray(_data);
            string[] splitString = bytesToString.Split(';');//IP-Remote;IP-Local;PortRemote;PortLocal;CommandName;NumOfBytesInData;PCan-Command
            return HEXString.ToByteArray(splitString[6]);
        }
        #endregion
    }
}
