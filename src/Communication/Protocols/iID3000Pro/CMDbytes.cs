/*
 * Gathers command byte codes as named constants, grouped by prefix into reader-level commands and
 * per-tag-family commands (ISO15693, LEGIC, the iID variants, MIFARE, PICO). The struct holds no
 * instance data and serves only as a container for these values. Because each member is const, its
 * value is copied into calling code at compile time, so changing a code means recompiling every
 * user.
 */
namespace caltatra.UwpDevTools.Communication.Protocols.iID3000Pro
{
    public struct CMDbytes
    {
        public const byte Reader_GetID = 23;
        public const byte Reader_LoadKey = 24;
        public const byte Reader_SetOption = 33;
        /// <summary>
        /// Write and read codes sit next to each other, write first (226, 227), as in most of the
        /// adjacent block pairs below.
        /// </summary>
        public const byte Reader_WriteEEPROM_Ext = 226;
        public const byte Reader_ReadEEPROM_Ext = 227;
        public const byte Reader_Service_OnOff = 235;
        public const byte Reader_AppDataFlash = 236;
        public const byte Reader_SendTest = 240;
        public const byte Reader_SearchOn = 241;
        public const byte Reader_SearchOff = 242;
        public const byte Reader_SleepOn = 243;
        public const byte Reader_LedControl = 244;
        public const byte Reader_SetAutoOff = 245;
        public const byte Reader_ReadReaderID = 246;
        public const byte Reader_Restart = 248;
        public const byte Reader_WriteEEPROM = 249;
        public const byte Reader_ReadEEPROM = 250;
        public const byte Reader_SetRFID = 251;

        public const byte ISO15693_UID = 32;
        public const byte ISO15693_ReadBlock = 65;
        public const byte ISO15693_ReadBlockAddressed = 67;
        public const byte ISO15693_WriteBlock = 97;
        public const byte ISO15693_LockBlock = 98;
        public const byte ISO15693_WriteBlockAddressed = 101;
        public const byte ISO15693_Transparent = 126;

        public const byte LEGIC_ReadUID = 113;

        public const byte iID_N_ReadROC = 140;

        /// <summary>
        /// Has the same value 177 as PICO_ReadUID, so the two cannot both be case labels in one
        /// switch statement.
        /// </summary>
        public const byte iID_G_ReadROC = 177;
        public const byte iID_G_WriteBlock16 = 146;
        public const byte iID_G_ReadBlock16 = 147;
        public const byte iID_G_SetLockBit = 148;

        public const byte iID_L_ReadROC = 161;
        public const byte iID_L_WriteBlock = 162;
        public const byte iID_L_ReadBlock = 163;
        public const byte iID_L_ProgProtectCode = 166;
        public const byte iID_L_SendProtectCode = 167;
        public const byte iID_L_WriteConfig = 168;
        public const byte iID_L_SetProtection = 170;
        public const byte iID_L_WriteBlock16 = 210;
        public const byte iID_L_ReadBlock16 = 211;
        public const byte iID_L_SetOut2 = 214;
        public const byte iID_L_ReadIn2 = 215;
        public const byte iID_L_WriteBlock64 = 222;
        public const byte iID_L_ReadBlock64 = 223;
        /// <summary>
        /// Declared after the 64-byte pair but numerically lower (218, 219); only the values
        /// identify commands, not the order of declaration.
        /// </summary>
        public const byte iID_L_WriteBlock128 = 218;
        public const byte iID_L_ReadBlock128 = 219;
        public const byte iID_L_GetSensor = 189;

        public const byte MIFARE_ReadUID = 200;
        /// <summary>
        /// Here read comes before write (201, 202), the reverse of the other adjacent write/read
        /// pairs.
        /// </summary>
        public const byte MIFARE_ReadBlock = 201;
        public const byte MIFARE_WriteBlock = 202;

        public const byte iID_K_ReadUID = 203;
        public const byte iID_K_Activate = 204;
        public const byte iID_K_SetActiveZone = 205;
        public const byte iID_K_WriteBlock32 = 208;
        public const byte iID_K_ReadBlock32 = 209;

        public const byte PICO_ReadUID = 177;
        public const byte PICO_WriteBlock8 = 182;
        public const byte PICO_ReadBlock8 = 183;
    }
}
