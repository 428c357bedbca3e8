using System;
using System.Collections.Generic;
using caltatra.UwpDevTools.Converter;
using caltatra.UwpDevTools.Communication.InterfaceControl;

namespace caltatra.UwpDevTools.Communication.Protocols
{
    ///<summary>
    /// Class which provide functions to check the PCAN data
    /// </summary>
    public class ProtocolCheckPCan
    {
        #region Increment command SeqNum (for PCan)

        /// <summary>
        /// increment sequential number of a PCan Command
        /// </summary>
        /// <param name="_cmd">PCan Command type object ( byte[] -> _cmd.Bytes )</param>
        public static void IncrementSeqNum(Command _cmd)
        {
            IncrementSeqNum(_cmd.Bytes);            
        }

        /// <summary>
        /// increment sequential number of a PCan command
        /// </summary>
        /// <param name="_PCanCmdBytes">PCan command to update</param>
        public static void IncrementSeqNum(List<byte> _PCanCmdBytes)
        {
            if (_PCanCmdBytes != null)
            {
                List<byte> cmd = new List<byte>();
                // The first eight bytes are the two PCan addresses; the rest is the command in
                // ASCII form, decoded, renumbered and encoded back.
                cmd.AddRange(Converter.ASCII_Bytes.ToByteArray(_PCanCmdBytes.GetRange(8, _PCanCmdBytes.Count - 8).ToArray()));
                _PCanCmdBytes.RemoveRange(8, _PCanCmdBytes.Count - 8);
                ProtocolCheck.IncrementSeqNum(cmd);
                _PCanCmdBytes.AddRange(ASCII_Bytes.FromByteArray(cmd.ToArray()));
            }
        }

        #endregion


 
        #region Update Destination and Sender PCan_Address

        /// <summary>
        /// Update destination and sender PCan address (set _destination if Destination address is wrong, set _sender if Sender address is wrong)
        /// </summary>
        /// <param name="_cmd">PCan Command</param>
        /// <param name="_destination">Destination PCan address</param>
        /// <param name="_sender">Sender PCan address</param>
        public static void UpdatePcanAddress(Command _cmd, uint _destination, uint _sender)
        {
            UpdatePcanAddress(_cmd.Bytes,_destination,_sender);           
        }

        /// <summary>
        /// Update destination and sender PCan address (set _destination if Destination address is wrong, set _sender if Sender address is wrong)
        /// </summary>
        /// <param name="_PCanCmdBytes">PCan Command</param>
        /// <param name="_destination">Destination PCan address</param>
        /// <param name="_sender">Sender PCan address</param>
        public static void UpdatePcanAddress(List<byte> _PCanCmdBytes, uint _destination, uint _sender)
        {
            if (_PCanCmdBytes != null)
            {
                // Each address is rewritten only when it differs, keeping the same four big-endian
                // bytes so the rest of the frame does not move.
                if (ProtocolCheckPCan.GetDestinationAddr(_PCanCmdBytes.ToArray()) != _destination)
                {                    
                    _PCanCmdBytes.RemoveRange(0, 4);
                    _PCanCmdBytes.Insert(0, (byte)((_destination & 0x000000FFU)));
                    _PCanCmdBytes.Insert(0, (byte)((_destination & 0x0000FF00U) >> 8));
                    _PCanCmdBytes.Insert(0, (byte)((_destination & 0x00FF0000U) >> 16));
                    _PCanCmdBytes.Insert(0, (byte)((_destination & 0xFF000000U) >> 24));
                }
                if (ProtocolCheckPCan.GetSenderAddr(_PCanCmdBytes.ToArray()) != _sender)
                {                    
                    _PCanCmdBytes.RemoveRange(4, 4);
                    _PCanCmdBytes.Insert(4, (byte)((_sender & 0x000000FFU)));
                    _PCanCmdBytes.Insert(4, (byte)((_sender & 0x0000FF00U) >> 8));
                    _PCanCmdBytes.Insert(4, (byte)((_sender & 0x00FF0000U) >> 16));
                    _PCanCmdBytes.Insert(4, (byte)((_sender & 0xFF000000U) >> 24));
                }
            }
        }
        #endregion        

        #region Update SeqNum and PCan_Address (increment sequential number of a PCan command, and update destination and sender PCan address if necessary)

        /// <summary>
        /// Update sequential number and destination and sender PCan address (set _destination if Destination address is wrong, set _sender if Sender address is wrong)
        /// </summary>
        /// <param name="_cmd">PCan Command</param>
        /// <param name="_destination">Destination PCan address</param>
        /// <param name="_sender">Sender PCan address</param>
        public static void Update_SeqNum_PcanAddr(Command _cmd, uint _destination, uint _sender)
        {
            Update_SeqNum_PcanAddr(_cmd.Bytes, _destination, _sender);
        }

        /// <summary>
        /// Update sequential number and destination and sender PCan address (set _destination if Destination address is wrong, set _sender if Sender address is wrong)
        /// </summary>
        /// <param name="_PCanCmdBytes">PCan Command</param>
        /// <param name="_destination">Destination PCan address</param>
        /// <param name="_sender">Sender PCan address</param>
        public static void Update_SeqNum_PcanAddr(List<byte> _PCanCmdBytes, uint _destination, uint _sender)
        {
            // Addresses are updated before the sequence number because renumbering decodes from
            // byte 8 on, which assumes the address bytes are in place.
            UpdatePcanAddress(_PCanCmdBytes, _destination, _sender);
            IncrementSeqNum(_PCanCmdBytes);
        }

        #endregion   
     


        #region Shaping of the PCan answer (assembly of fragment)



        #region GetResultInPCanAnswer
        /// <summary>
        ///  Getting the reader error code in the PCan Reader answer.       
        /// </summary>
        /// <param name="_data">answer from PCan reader</param>
        /// <returns>return the result (int), byte with value 255 is send if failure</returns> 
        public static int GetResultInPCanAnswer(byte[] _data)
        {
            try
            {
                List<byte> chkbuf = new List<byte>();
                chkbuf.AddRange(_data);
                // The ASCII payload after the eight address bytes is decoded before reading the
                // result; a frame shorter than eight bytes yields 0xFF.
                return ProtocolCheck.GetResultInAnswer(Converter.ASCII_Bytes.ToByteArray(chkbuf.GetRange(8, chkbuf.Count - 8).ToArray()));
            }
            catch { }
            return 0xFF;

        }
        #endregion


        #region GetDataInPCanAnswer
        /// <summary>
        /// return the data in the PCan answer (without technical byte but with PCan adress)
        /// </summary>
        /// <param name="_data">the answer from the PCan reader</param> 
        /// <param name="_crcNotPresent">crc check mode (true =&gt; crc is not present)</param> 
        /// <returns>return the data in byte[] type without technical byte, or return null if failure</returns> 
        public static byte[] GetDataInPCanAnswer(byte[] _data, bool _crcNotPresent)
        {
            try
            {
                List<byte> chkbuf = new List<byte>();
                chkbuf.AddRange(_data);
                return ProtocolCheck.GetDataInAnswer(Converter.ASCII_Bytes.ToByteArray(chkbuf.GetRange(8, chkbuf.Count - 8).ToArray()), _crcNotPresent);
            }
            catch{}
            return null;

        }
        #endregion


        #region Get Answer (only PCan bus answer)
        /// <summary>
        /// return the answer in standard frame format (with or without technical byte, depending on the _crcNotPresent value, 0=&gt; crc present in answer in reader)
        /// </summary>
        /// <param name="_data">the answer from the PCan reader</param>
        /// <param name="_skipSeqCheck">crc ckeck mode (true =&gt; Skip the check of sequential number)</param>
        /// <param name="_crcNotPresent">crc check mode (true =&gt; crc is not present)</param>  
        /// <param name="_localAddr">PCan reader local address</param>  
        /// <param name="_remoteAddr">PCan reader remote address</param>  
        ///<returns>return the data in byte[] type (with or without technical byte), or return null if failure</returns>
        public static byte[] GetAnswer(byte[] _data, bool _skipSeqCheck, bool _crcNotPresent, uint _localAddr, uint _remoteAddr)
        {
            try
            {
                if (_data.Length < 8)
                {
                    return null;
                }
                // Only frames addressed to the local address and sent by the expected remote
                // address are accepted; the others give null.
                if (ProtocolCheckPCan.GetDestinationAddr(_data) != _localAddr)
                {
                    return null;
                }
                if (ProtocolCheckPCan.GetSenderAddr(_data) != _remoteAddr)
                {
                    return null;
                }
                List<byte> chkbuf = new List<byte>();
                chkbuf.AddRange(_data);
                chkbuf.RemoveRange(0, 8);
                return ProtocolCheck.GetAnswer(Converter.ASCII_Bytes.ToByteArray(chkbuf.ToArray()), _skipSeqCheck, _crcNotPresent);
            }
            catch { }
            return null;
        }
        #endregion

        #region Get PCan Answer (full PCan frame)
        /// <summary>
        /// return the answer in a full PCan frame format (with or without technical byte, depending on the _crcNotPresent value, 0=&gt; crc present in answer in reader)
        /// </summary>
        /// <param name="_data">the answer from the PCan reader</param>
        /// <param name="_skipSeqCheck">crc ckeck mode (true =&gt; Skip the check of sequential number)</param>
        /// <param name="_crcNotPresent">crc check mode (true =&gt; crc is not present)</param>  
        /// <param name="_localAddr">PCan reader local address</param>  
        /// <param name="_remoteAddr">PCan reader remote address</param>  
        ///<returns>return the data in byte[] type (with or without technical byte), or return null if failure</returns>
        public static byte[] GetPCanAnswer(byte[] _data, bool _skipSeqCheck, bool _crcNotPresent, uint _localAddr, uint _remoteAddr)
        {
            try
            {
                // fullPCanFrame : 8 first byte + Std response data
                if (_data.Length < 8)
                {
                    return null;
                }
                List<byte> chkbuf = new List<byte>();
                chkbuf.AddRange(_data);
                chkbuf.RemoveRange(8, chkbuf.Count - 8);
                // When GetAnswer returns null the conversion is expected to throw, so the catch
                // makes the whole result null rather than a bare address header.
                chkbuf.AddRange(ASCII_Bytes.FromByteArray(GetAnswer(_data, _skipSeqCheck, _crcNotPresent, _localAddr, _remoteAddr)));
                return chkbuf.ToArray();
            }
            catch { }
            return null;
        }
        #endregion

        #region other used functions
        /// <summary>
        /// Give PCan Destination address (must be 8 byte minimum)
        /// </summary>
        /// <param name="_data">PCan answer</param>
        /// <returns>PCan Destination address</returns>  
        public static uint GetDestinationAddr(byte[] _data)
        {
            if (_data.Length<8) throw new Exception("Not enough data in response!!");
            // Bytes 0..3 are read big-endian; for 0x01,0x10,0xFF,0x00 this gives 0x0110FF00, the
            // default remote address.
            return (_data[0] * 0x01000000U) + (_data[1] * 0x00010000U) + (_data[2] * 0x00000100U) + (_data[3] * 0x00000001U);
        }

        /// <summary>
        /// Give PCan Sender address (must be 8 byte minimum)
        /// </summary>
        /// <param name="_data">PCan answer</param>
        /// <returns>PCan Sender address</returns> 
        public static uint GetSenderAddr(byte[] _data)
        {
            if (_data.Length < 8) throw new Exception("Not enough data in response!!");
            // Bytes 4..7 are read the same way, in unsigned arithmetic so a first byte of 0x80 or more
            // does not overflow.
            return (_data[4] * 0x01000000U) + (_data[5] * 0x00010000U) + (_data[6] * 0x00000100U) + (_data[7] * 0x00000001U);
        }

        /// <summary>
        /// Give command bytes in PCan answer, removing the PCan address (must be 8 byte minimum)
        /// </summary>
        /// <param name="_data">PCan answer</param>
        /// <returns>command bytes in PCan answer</returns> 
        public static byte[] GetCommandBytes(byte[] _data)
        {
            List<byte> data = new List<byte>();
            data.AddRange(_data);
            // Unlike the address readers, no length check is made, so fewer than eight bytes
            // throws from RemoveRange.
            data.RemoveRange(0, 8); // removing PCAN destination and sender addresses
            return Converter.ASCII_Bytes.ToByteArray(data.ToArray());
        }
        #endregion

        #endregion






    }
}
