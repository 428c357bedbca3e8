/*
 * Stores the PCan host address, the serial baud rate and rules for skipping addresses during
 * device detection, and persists them as XML in the settings folder. AddressSkip keeps its range
 * ends as hex strings and converts them to bytes on request through Converter.HEXString, so the
 * XML holds text while callers get byte values. Load falls back to constructor defaults, with an
 * empty skip list, when reading fails, while SaveDefault writes one skip range.
 */
using System;
using System.Collections.Generic;

using caltatra.UwpDevTools;


namespace caltatra.UwpDevTools.HostControl.Settings
{
    public class PCanSettings
    {
        public string HostAddress_HEX;
        public uint COMport_Baudrate;
        public DetectSkipInfo DetectSkip;

        public PCanSettings()
        {
            HostAddress_HEX = "01100100";
            COMport_Baudrate = 57600;
            DetectSkip = new DetectSkipInfo();
        }

        /// <summary>
        /// Detection skip rules. The constructor creates the list, so callers such as SaveDefault
        /// can add ranges to it without a null check.
        /// </summary>
        public class DetectSkipInfo
        {
            public int MaxNumDevices;
            public List<AddressSkip> AddressSkipList;

            public DetectSkipInfo()
            {
                MaxNumDevices = 0;
                AddressSkipList = new List<AddressSkip>();
            }
        }

        public class AddressSkip
        {
            public string FirstToSkip_HEX;
            public string LastToSkip_HEX;

            public AddressSkip()
            {
                FirstToSkip_HEX = "00";
                LastToSkip_HEX = "00";
            }

            /// <summary>
            /// Stores each byte as a hex string so the range reads as hex in the XML;
            /// GetFirstToSkip and GetLastToSkip convert it back.
            /// </summary>
            public AddressSkip(byte _first, byte _last)
            {
                FirstToSkip_HEX = Converter.HEXString.FromByte(_first);
                LastToSkip_HEX = Converter.HEXString.FromByte(_last);
            }

            public byte GetFirstToSkip()
            {
                // Parses the stored string on every call, so a changed FirstToSkip_HEX takes
                // effect on the next call.
                return Converter.HEXString.ToByte(FirstToSkip_HEX);
            }

            public byte GetLastToSkip()
            {
                return Converter.HEXString.ToByte(LastToSkip_HEX);
            }
        }


        // Load and Save

        public static PCanSettings Load(out string _errorMessage)
        {
            Folders.Definitions.CreateSettingsFolder();

            PCanSettings settings = null;
            _errorMessage = string.Empty;

            if (Serializer.XML.LoadFromXML(Folders.Definitions.SETTINGS_PATH + Folders.Definitions.SettingsPCanFileName, ref settings, ref _errorMessage))
            {
                return settings;
            }
            else
            {
                return new PCanSettings();
            }
        }

        public static PCanSettings Load()
        {
            string tmp = string.Empty;
            return Load(out tmp);
        }

        public bool Save(out string _errorMessage)
        {
            Folders.Definitions.CreateSettingsFolder();
            _errorMessage = string.Empty;
            return Serializer.XML.SaveToXML(Folders.Definitions.SETTINGS_PATH + Folders.Definitions.SettingsPCanFileName, this, ref _errorMessage);
        }

        public bool Save()
        {
            string tmp = string.Empty;
            return Save(out tmp);
        }

        public static bool SaveDefault()
        {
            PCanSettings settings = new PCanSettings();
            // Adds one skip range from byte 80 to byte 96 (0x50 to 0x60); a settings object from a
            // failed Load does not have it.
            settings.DetectSkip.AddressSkipList.Add(new AddressSkip(80, 96));
            
            return settings.Save();
        }
    }
}
