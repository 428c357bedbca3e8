using System;
using System.Collections.Generic;
using System.Linq;
using caltatra.UwpDevTools.Converter;

namespace caltatra.UwpDevTools.Communication.Protocols
{
    public class ProtocolCommands
    {
        #region Service-commands
        /// <summary>
        /// Frame is 0x01, command, parameter count, parameters, then the MOD256 checksum over all
        /// of these. A Bluetooth link gets a trailing 0x22.
        /// </summary>
        public static byte[] get2000Command(byte _CMDbyte, byte[] _params, bool _isBT)
        {
            List<byte> cmd = new List<byte>();
            cmd.Add(0x01);
            cmd.Add(_CMDbyte);
            if (_params != null)
            {
                // The count is cast to a byte, so more than 255 parameters would wrap, for example
                // 256 becomes 0.
                cmd.Add((byte)_params.Length);
                cmd.AddRange(_params);
            }
            else
                cmd.Add(0x00);
            cmd.AddRange(Checksum.GetMOD256(cmd.ToArray()));
            if (_isBT)
                cmd.Add(0x22);
            return cmd.ToArray();
        }
        /// <summary>
        /// Same layout as the 2000 frame but with a CRC16 and a Bluetooth trailer of 0x33.
        /// </summary>
        public static byte[] get3000Command(byte _CMDbyte, byte[] _params, bool _isBT)
        {
            List<byte> cmd = new List<byte>();
            cmd.Add(0x01);
            cmd.Add(_CMDbyte);
            if (_params != null)
            {
                cmd.Add((byte)_params.Length);
                cmd.AddRange(_params);
            }
            else
                cmd.Add(0x00);
            cmd.AddRange(Checksum.GetCRC16(cmd.ToArray()));
            if (_isBT)
                cmd.Add(0x33);
            return cmd.ToArray();
        }
        #endregion

        #region Service v4-commands
        public static byte[] getv4Command(byte _CMDgroup, byte[] _CMDs, byte[] _params)
        {
            // command:     0x02 0x44 [LenMSB] [LenLSB] [CMD-Group] [CMD] [Params] [CRC]
            List<byte> cmd = new List<byte>();
            cmd.Add(0x02);
            cmd.Add(0x44);
            // Length covers the group byte, the command bytes, the parameters and the two CRC
            // bytes. For example, 1 + 2 + 1 + 2 = 6 gives length bytes 0x00 0x06. Both arrays must
            // be non-null.
            int length = 1 + _CMDs.Length + _params.Length + 2;
            cmd.Add((byte)((length & 0xff00) >> 8)); // MSB
            cmd.Add((byte)((length & 0x00ff) >> 0)); // LSB
            cmd.Add(_CMDgroup);
            cmd.AddRange(_CMDs);
            cmd.AddRange(_params);
            // The CRC is taken over everything before it, including the 0x02 0x44 header and the
            // length bytes.
            cmd.AddRange(Checksum.GetCRC16(cmd.ToArray()));
            return cmd.ToArray();
        }
        #endregion

        #region Service LEGIC-commands
        public static byte[] getLegicCommand(byte _CMD, byte[] _params)
        {
            // command:     [Length] [CMD] [Params] [CRC]
            List<byte> cmd = new List<byte>();
            cmd.Add(_CMD);
            if (_params != null)
                cmd.AddRange(_params);
            // The leading length counts the command, the parameters and the two CRC bytes but not
            // itself. For example, a command plus 3 parameters gives 4 + 2 = 6.
            cmd.Insert(0, (byte)(cmd.Count + 2));
            byte[] crc = Checksum.GetCRC16(cmd.ToArray());
            // The CRC bytes are appended in reverse order of how GetCRC16 returns them.
            cmd.Add(crc[1]);
            cmd.Add(crc[0]);
            return cmd.ToArray();
        }
        #endregion

        #region PCAN commands
        /// <summary>
        /// Both addresses are written big-endian, 4 bytes each, ahead of the command, which is
        /// appended as converted by ASCII_Bytes. A null command returns null.
        /// </summary>
        public static byte[] getPCanCommand(uint _remoteAddr, uint _localAddr, byte[] _cmdBytes)
        {
            // command:     [RemoteAddrB0][RemoteAddrB1][RemoteAddrB2][RemoteAddrB3][localAddrB0][localAddrB1][localAddrB2][localAddrB3][HEXSTRING command]
            if (_cmdBytes == null)
                return null;
            List<byte> cmd = new List<byte>();
            cmd.Add((byte)((_remoteAddr & 0xff000000) >> 24));
            cmd.Add((byte)((_remoteAddr & 0x00ff0000) >> 16));
            cmd.Add((byte)((_remoteAddr & 0x0000ff00) >> 8));
            cmd.Add((byte)((_remoteAddr & 0x000000ff) >> 0));
            cmd.Add((byte)((_localAddr & 0xff000000) >> 24));
            cmd.Add((byte)((_localAddr & 0x00ff0000) >> 16));
            cmd.Add((byte)((_localAddr & 0x0000ff00) >> 8));
            cmd.Add((byte)((_localAddr & 0x000000ff) >> 0));
            cmd.AddRange(ASCII_Bytes.FromByteArray(_cmdBytes));
            return cmd.ToArray();
        }
        #endregion

        #region UDP commands
        /// <summary>
        /// Like the string overload, ends with the carriage return that ReceivedEOF looks for.
        /// </summary>
        public static byte[] getUdpCommand(System.Net.IPAddress _remoteIpAddr, System.Net.IPAddress _localIpAddr, int _localPort, int _remotePort, string _cmdName, byte[] _cmdBytes)
        {
            // command:     [Remote IP ADDR];[Local IP ADDR];[Tx port];[Rx port];[cmd];[num of bytes in hex-string];[HEXSTRING command];[RECORD_TIME_STRING]
            if (_cmdBytes == null)
                return null;
            string cmd = "";
            cmd += _remoteIpAddr.ToString() + ";"; // IP_Address of receiver
            cmd += _localIpAddr.ToString() + ";"; // IP_Address of sender
            cmd += String.Format("{0};", _localPort); // local Port
            cmd += String.Format("{0};", _remotePort); // remote Port
            if (_cmdName != null)
                cmd += _cmdName; // Name of the command
            cmd += ";";
            // The length field is the hex-text length, two characters per byte, for example 5
            // bytes gives 10.
            cmd += String.Format("{0};", (_cmdBytes.Length * 2)); // NumOfBytes in data
            cmd += HEXString.FromByteArray(_cmdBytes) + ";"; // the bytes to send in a HEX-String
            cmd += Record.ToRecordTimeStr(DateTime.Now); // add string of current time
            cmd += "\r"; // EOL
            return ASCII.ToByteArray(cmd);
        }
        public static byte[] getUdpCommand(string _remoteIpAddr, string _localIpAddr, string _localPort, string _remotePort, string _cmdName, byte[] _cmdBytes)
        {
            // command:     [Remote IP ADDR];[Local IP ADDR];[Tx port];[Rx port];[cmd];[num of bytes in hex-string];[HEXSTRING command];[RECORD_TIME_STRING]
            if (_cmdBytes == null)
                return null;
            string cmd = "";
            cmd += _remoteIpAddr.ToString() + ";"; // IP_Address of receiver
            cmd += _localIpAddr.ToString() + ";"; // IP_Address of sender
            cmd += _localPort + ";"; // local Port
            cmd += _remotePort + ";"; // remote Port
            if (_cmdName != null)
                cmd += _cmdName; // Name of the command
            cmd += ";";
            cmd += String.Format("{0};", (_cmdBytes.Length * 2)); // NumOfBytes in data
            cmd += HEXString.FromByteArray(_cmdBytes) + ";"; // the bytes to send in a HEX-String
            cmd += Record.ToRecordTimeStr(DateTime.Now); // add string of current time
            // The carriage return marks the end of the frame for ReceivedEOF.
            cmd += "\r"; // EOL
            return ASCII.ToByteArray(cmd);
        }
        #endregion
    }
}
