/*
 * Holds a script description: descriptive strings, a header, a name block and a command list, each
 * keeping its raw content as hex text that HEXString turns into bytes. Header.GetBytes emits the
 * header info bytes and then each command pointer in list order. Commands.GetBytes joins the
 * command bytes in list order. DataString holds the complete data as Base64 and is decoded by
 * GetBytes.
 */
using caltatra.UwpDevTools.Converter;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Linq;

namespace caltatra.UwpDevTools.DataStructures
{
    public class ScriptSave
    {
        #region JSON

        public string Name;
        public string Description;

        public string SWVersion;

        public string ScriptVersion;
        public string ScriptCreator;
        public string ScriptCreationDate; // "date": "2005/10/19",

        public Header ScriptHeader;
        public ScrName ScriptName;
        public Commands ScriptCommands;

        #endregion

        #region Additional Properties

        public int StartAddress;
        public string DataString;

        #endregion

        #region constructors

        /// <summary>
        /// Strings start empty and the header and command containers are created, so their GetBytes
        /// calls work on a new instance; ScriptName alone stays null.
        /// </summary>
        public ScriptSave()
        {
            Name = "";
            Description = "";
            SWVersion = "";
            ScriptVersion = "";
            ScriptCreator = "";
            ScriptCreationDate = "";

            ScriptHeader = new Header();
            ScriptCommands = new Commands();
            StartAddress = 0;
            DataString = "";
        }
        #endregion

        /// <summary>
        /// Text that is not valid Base64 throws FormatException.
        /// </summary>
        public byte[] GetBytes()
        {
            return System.Convert.FromBase64String(DataString);
        }

        #region Report
        #region Descriptors

        public class Header
        {
            public string AddressHEX;
            public HeaderInfo HeaderInfo;
            public List<CMDPointer> PointerList;

            public Header()
            {
                AddressHEX = "";
                HeaderInfo = new HeaderInfo();
                PointerList = new List<CMDPointer>();
            }

            /*
            Header        = HexHeader1 + ACSTCommandHeaders[1..n]
            HexHeader1    = CRC16(2Bytes) + HexHeader2
            HexHeader2    = NumberOfHeaders(2Bytes) + "ACST:sv" + FirstPC(1Byte) + HexSecondHeader
            HexSecondHeader = 20Byte HexDistance
            ACSTCommandHeaders = AddressToCommand(2Byte) + CommandLength(1Byte)
             */
            public byte[] GetBytes()
            {
                List<byte> _header = new List<byte>();
                // Each pointer contributes exactly the bytes of its BytesHEX, in PointerList
                // order; Index and AddressHEX are not read here.
                _header.AddRange(HeaderInfo.GetBytes());

                foreach (CMDPointer _p in PointerList)
                {
                    _header.AddRange(_p.GetBytes());
                }

                return _header.ToArray();
            }
        }

        /// <summary>
        /// Only BytesHEX reaches the output; CRC, NumCMDs, Version and FirstPC are not read by
        /// GetBytes.
        /// </summary>
        public class HeaderInfo
        {
            public string CRC;                          // "4C6A",
            public int NumCMDs;                         // 9
            public byte Version;                        // 1,
            public byte FirstPC;                        // 0,
            public string BytesHEX;                     // "004C6A094143535400000100",

            public HeaderInfo()
            {
                CRC = "";
                NumCMDs = 0;
                Version = 0;
                FirstPC = 0;
                BytesHEX = "";
            }

            public byte[] GetBytes()
            {
                return HEXString.ToByteArray(BytesHEX);
            }
        }

        /// <summary>
        /// As with HeaderInfo, only BytesHEX is emitted; Index, AddressHEX and Length are not
        /// consulted.
        /// </summary>
        public class CMDPointer
        {
            public int Index;                           // 1
            public string AddressHEX;                   // "56" -> of memory -> but not relevant here
            public int Length;                          // 18 (0x12)
            public string BytesHEX;                     // "005612",

            public CMDPointer()
            {
                Index = 0;
                AddressHEX = "";
                Length = 0;
                BytesHEX = "";
            }

            public byte[] GetBytes()
            {
                return HEXString.ToByteArray(BytesHEX);
            }
        }

        /// <summary>
        /// See SCST Explanation
        /// </summary>
        public class ScrName
        {
            public string AddressHEX;
            public string Name;
            public string BytesHEX;

            public ScrName()
            {
                AddressHEX = "";
                Name = "";
                BytesHEX = "";
            }

            /// <summary>
            /// AddressHEX is _addr as six uppercase hex digits, so 4660 gives "001234". BytesHEX
            /// holds the ASCII bytes of _name as hex with a space separator.
            /// </summary>
            public ScrName(int _addr, string _name)
            {
                AddressHEX = string.Format("{0:X6}", _addr);
                Name = _name;
                BytesHEX = HEXString.FromByteArray(ASCII.ToByteArray(_name), " ");
            }

            public byte[] GetBytes()
            {
                return HEXString.ToByteArray(BytesHEX);
            }
        }

        public class Commands
        {
            public string AddressHEX;
            public List<CommandInfo> CommandList;

            public Commands()
            {
                AddressHEX = "";
                CommandList = new List<CommandInfo>();
            }

            /// <summary>
            /// Command blocks are joined in list order with nothing between them; an empty list
            /// gives an empty array.
            /// </summary>
            public byte[] GetBytes()
            {
                List<byte> _commands = new List<byte>();
                foreach (CommandInfo _cmd in CommandList)
                {
                    _commands.AddRange(_cmd.GetBytes());
                }

                return _commands.ToArray();
            }
        }

        public class CommandInfo
        {
            public int Index;
            public string Label;
            public string TypeHEX;
            public string BytesHEX;

            /// <summary>
            /// Marks false as the default for tools that honour DefaultValueAttribute; the
            /// constructor sets the same value.
            /// </summary>
            [DefaultValue(false)]
            public bool InputTextASCII;

            public CommandInfo()
            {
                Index = 0;
                Label = "";
                TypeHEX = "";
                BytesHEX = "";
                InputTextASCII = false;
            }

            public byte[] GetBytes()
            {
                return HEXString.ToByteArray(BytesHEX);
            }
        }
        #endregion
        #endregion
    }
}
