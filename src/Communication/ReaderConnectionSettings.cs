using System;
using System.Collections.Generic;

namespace caltatra.UwpDevTools.Communication
{
    /// <summary>
    /// Used to share the Reader Connection settings.
    /// </summary>
    public class ReaderConnectionSettings
    {

        /// <summary>
        /// Switch to extended view =&gt; gives access to all PortType from ReaderConnection.
        /// Used when setting is loaded.
        /// </summary>
        public bool ExtendedView;


        /// <summary>
        /// Prefix of the serial port (COM, ttyS, ttyAM...)
        /// </summary>
        public string PortPrefix;

        /// <summary>
        /// Number of the serial port
        /// </summary>
        public short PortNumber;

        /// <summary>
        /// PortType is not used in this API, but it is used for the old reader-connection-api (beta)
        /// </summary>
        public short PortType;

        /// <summary>
        /// Type of port used to contact the reader (RS232, RS422, RS485, USB_CDC, USB_VENDOR, PCAN...)
        /// </summary>
        public short InterfaceType;

        /// <summary>
        /// Protocol used to contact the reader
        /// </summary>
        public short ProtocolType;

        /// <summary>
        /// Anti-Collision (true: use Anti-Collision during inventory)
        /// </summary>
        public bool AntiCollisionEnable;

        /// <summary>
        /// Auto-Off delay of the reader in minute
        /// </summary>
        public byte AutoOff;

        /// <summary>
        /// TagProtocol (e.g.: 16=>ISO15693)
        /// </summary>
        public uint TagSystem;

        /// <summary>
        /// Baudrate used to contact the reader
        /// </summary>
        public uint Baudrate;

        /// <summary>
        /// Driver Time Out used to contact the reader
        /// </summary>
        public uint DriverTimeOut;

        /// <summary>
        /// Provide the ProfileName ...usefull to update the good XML file at the end of the use of the DialogbOX.
        /// </summary>
        public string ProfileName;


        /// <summary>
        /// Flag to know if the reader is a PCan reader (true =&gt; PCan reader)
        /// </summary>
        public bool IsPCanReader;

        /// <summary>
        /// local address in PCan bus (11bits)
        /// </summary>
        public uint LocalPCanAddr;

        /// <summary>
        /// remote address in PCan bus (11bits)
        /// </summary>
        public uint RemotePCanAddr;


        /// <summary>
        /// Flag to know if the reader is a UDP reader (true =&gt; UDP reader)
        /// </summary>
        public bool IsUdpReader;

        /// <summary>
        /// Flag to know if the reader is a TCP reader (true =&gt; TCP reader)
        /// </summary>
        public bool IsTcpReader;

        /// <summary>
        /// UDP or TCP local port which is used to contact the reader
        /// </summary>
        public int LocalPort;

        /// <summary>
        /// UDP or TCP remote IP address of the reader
        /// </summary>
        public string RemoteIpAddr;

        /// <summary>
        /// UDP or TCP remote port of the reader
        /// </summary>
        public int RemotePort;

        #region Constructor
        /// <summary>
        /// Default constructor
        /// </summary>
        public ReaderConnectionSettings()
        {
            // These defaults are what Load and LoadProfile hand back whenever the XML file cannot
            // be read, so changing one changes what a caller gets after a failed load.
            this.ExtendedView = false;
            this.PortPrefix = "COM";
            this.PortNumber = 1;
            this.PortType = ConnectionSettings.ConnectionTypes.COM;
            this.InterfaceType = 1356;
            this.ProtocolType = Protocols.ProtocolValues.iID3000;
            this.AntiCollisionEnable = false;
            this.AutoOff = 26;//min
            this.TagSystem = 1; //RF_PROT_AUTO=1
            this.Baudrate = 57600;
            this.DriverTimeOut = 500;
            this.ProfileName = "";
            this.IsPCanReader = false;
            // Both PCan addresses are 32-bit values; UpdatePcanAddress writes them as four
            // big-endian bytes at the start of a PCan frame.
            this.LocalPCanAddr = 0x01100000;
            this.RemotePCanAddr = 0x0110FF00;
            this.IsUdpReader = false;
            this.IsTcpReader = false;
            this.LocalPort = 52416;
            this.RemoteIpAddr = "192.168.1.240";
            this.RemotePort = 52415;
        }
        #endregion

        #region Static load/save settings

        /// <summary>
        /// return 1. the Reader connection settings stored in local folder, 
        ///        2. return false and a new ReaderConnectionSettings object if it could not be loaded
        /// </summary>
        /// <param name="_errorMessage">out the error message</param>          
        /// <returns>the ReaderConnectionSettings class object</returns>   
        public static ReaderConnectionSettings Load(out string _errorMessage)
        {
            ReaderConnectionSettings sett = null;

            _errorMessage = "";

            // The path is built by plain concatenation, so ApplicationData.Path is expected to end
            // with a separator; Save and ExistReaderConnectionSettings use the same string and
            // must stay in step with it.
            string xmlPath = Folders.SpecialFolders.ApplicationData.Path + "CALTATRA\\ReaderConnection.xml";

            // On failure the caller still gets a usable default object, and the only sign of
            // failure is a non-empty _errorMessage; the parameterless overload throws that message
            // away.
            if (Serializer.XML.LoadFromXML<ReaderConnectionSettings>(xmlPath, ref sett, ref _errorMessage))
            {
                return sett;
            }
            else
            {
                return new ReaderConnectionSettings();
            }
        }


        /// <summary>
        /// return 1. the Reader connection settings stored in local folder, 
        ///        2. return false and a new ReaderConnectionSettings object if it could not be loaded
        /// </summary>        
        /// <returns>the ReaderConnectionSettings class object</returns>  
        public static ReaderConnectionSettings Load()
        {
            String _errorMessage = "";
            return Load(out _errorMessage);
        }

        /// <summary>
        /// Save the Reader connection settings in the local folder, and save profile into profile folder
        /// </summary>
        /// <param name="_errorMessage">out the error message</param>          
        /// <returns>true if OK else false, and the error message</returns>  
        public bool Save(out string _errorMessage)
        {

            _errorMessage = "";
            // The folder is created before writing because the XML save is given a path inside it.
            if (!Folders.FoldersFunctions.Exists(Folders.SpecialFolders.ApplicationData.Path + "CALTATRA"))
            {
                Folders.FoldersFunctions.Create(Folders.SpecialFolders.ApplicationData.Path + "CALTATRA");
            }

            string xmlPath = Folders.SpecialFolders.ApplicationData.Path + "CALTATRA\\ReaderConnection.xml";
            // The profile copy is written only after the main file succeeds, and _errorMessage is
            // then overwritten by the profile save, so a returned message always belongs to the
            // last step that ran.
            bool res = Serializer.XML.SaveToXML<ReaderConnectionSettings>(xmlPath, this, ref _errorMessage);
            // An empty ProfileName means no profile copy is kept; null is not empty here, so a
            // null name would reach SaveAsProfile.
            if (res && this.ProfileName != "")
            {
                res = this.SaveAsProfile(this.ProfileName, out _errorMessage);
            }
            return res;
        }

        /// <summary>
        /// Save the Reader connection settings in the local folder, and save profile into profile folder
        /// </summary>        
        /// <returns>true if OK else false</returns> 
        public bool Save()
        {
            String _errorMessage = "";
            return Save(out _errorMessage);
        }

        /// <summary>
        /// save settings as profile
        /// </summary>
        ///  <param name="_profileName">the profile name</param> 
        ///  <param name="_errorMessage">out the error message</param>  
        ///  <returns>true if OK else false, and the error message</returns> 
        public bool SaveAsProfile(string _profileName, out string _errorMessage)
        {

            _errorMessage = "";
            if (!Folders.FoldersFunctions.Exists(Folders.SpecialFolders.ApplicationData.Path + "CALTATRA\\ReaderConnectionTool_Profiles"))
            {
                Folders.FoldersFunctions.Create(Folders.SpecialFolders.ApplicationData.Path + "CALTATRA\\ReaderConnectionTool_Profiles");
            }

            // The profile name becomes part of a file path unchanged, so a name holding path
            // characters ends up outside the profile folder or fails.
            return Serializer.XML.SaveToXML<ReaderConnectionSettings>(Folders.SpecialFolders.ApplicationData.Path + "CALTATRA\\ReaderConnectionTool_Profiles\\" + _profileName + ".xml", this, ref _errorMessage);
        }


        /// <summary>
        /// save settings as profile
        /// </summary>
        ///  <param name="_profileName">the profile name</param> 
        ///  <returns>true if OK else false</returns> 
        public bool SaveAsProfile(string _profileName)
        {
            String _errorMessage = "";
            return SaveAsProfile(_profileName, out _errorMessage);
        }

        /// <summary>
        ///  give all profile name
        /// </summary>
        /// <returns>return all profile name</returns> 
        public static List<string> GetProfileNames()
        {
            // The true flag is passed on to GetFileNames; the names returned are what LoadProfile
            // and DeleteProfile expect as _profileName.
            return Files.FilesFunctions.GetFileNames(Folders.SpecialFolders.ApplicationData.Path + "CALTATRA\\ReaderConnectionTool_Profiles", "*.xml", true);
        }
        /// <summary>
        /// load settings profile
        /// </summary>
        /// <param name="_profileName">the profile name</param> 
        /// <param name="_errorMessage">out the error message</param>  
        /// <returns>return the profile in ReaderConnectionSettings type object and the error message</returns>  
        public static ReaderConnectionSettings LoadProfile(string _profileName, out string _errorMessage)
        {
            ReaderConnectionSettings sett = null;
            _errorMessage = "";

            // Like Load, a missing or unreadable profile yields default settings rather than null.
            if (Serializer.XML.LoadFromXML<ReaderConnectionSettings>(Folders.SpecialFolders.ApplicationData.Path + "CALTATRA\\ReaderConnectionTool_Profiles\\" + _profileName + ".xml", ref sett, ref _errorMessage))
            {
                return sett;
            }
            else
            {
                return new ReaderConnectionSettings();
            }
        }

        /// <summary>
        /// load settings profile
        /// </summary>
        /// <param name="_profileName">the profile name</param>  
        /// <returns>return the profile in ReaderConnectionSettings type object and the error message</returns>  
        public static ReaderConnectionSettings LoadProfile(string _profileName)
        {
            String _errorMessage = "";
            return LoadProfile(_profileName, out _errorMessage);
        }

        /// <summary>
        /// Delete settings profile
        /// </summary>
        /// <param name="_profileName">the profile name</param>         
        /// <returns>true if the profile was deleted, else false</returns>  
        public static bool DeleteProfile(string _profileName)
        {
            // Any failure during the check or the delete is reported as false, the same as a
            // profile that does not exist.
            try
            {
                if(Files.FilesFunctions.Exists(Folders.SpecialFolders.ApplicationData.Path + "CALTATRA\\ReaderConnectionTool_Profiles\\" + _profileName + ".xml"))
                {
                    System.IO.File.Delete(Folders.SpecialFolders.ApplicationData.Path + "CALTATRA\\ReaderConnectionTool_Profiles\\" + _profileName + ".xml");
                    return true;
                }
                else
                {
                    return false;
                }

            }
            catch
            {
                return false;
            }


        }

        /// <summary>
        /// Check if ReaderConnectionSettings file exist
        /// </summary>               
        /// <returns>true if ReaderConnectionSettings file exist, else false</returns>  
        public static bool ExistReaderConnectionSettings()
        {
           return caltatra.UwpDevTools.Files.FilesFunctions.Exists(Folders.SpecialFolders.ApplicationData.Path + "CALTATRA\\ReaderConnection.xml");
        }

        /// <summary>
        /// Test if Reader Connection settings are equals
        /// </summary>
        /// <param name="_sett1">Reader Connection settings 1</param>
        /// <param name="_sett2">Reader Connection settings 2</param>
        /// <returns>true if Reader Connection settings are equals, else false</returns>        
        public static bool Equal(ReaderConnectionSettings _sett1, ReaderConnectionSettings _sett2)
        {

            // Two null arguments are reported as not equal, as is one null argument.
            if ((_sett1 != null) && (_sett2 != null))
            {
                if (_sett1.AutoOff != _sett2.AutoOff) return false;
                if (_sett1.Baudrate != _sett2.Baudrate) return false;
                if (_sett1.InterfaceType != _sett2.InterfaceType) return false;
                if (_sett1.PortNumber != _sett2.PortNumber) return false;
                // String fields use value comparison; ProfileName is included, so the same
                // settings saved under two profile names are not equal.
                if (_sett1.PortPrefix != _sett2.PortPrefix) return false;
                if (_sett1.PortType != _sett2.PortType) return false;
                if (_sett1.ProfileName != _sett2.ProfileName) return false;
                if (_sett1.ProtocolType != _sett2.ProtocolType) return false;
                if (_sett1.TagSystem != _sett2.TagSystem) return false;
                if (_sett1.AntiCollisionEnable != _sett2.AntiCollisionEnable) return false;
                if (_sett1.DriverTimeOut != _sett2.DriverTimeOut) return false;
                if (_sett1.IsPCanReader != _sett2.IsPCanReader) return false;
                if (_sett1.LocalPCanAddr != _sett2.LocalPCanAddr) return false;
                if (_sett1.RemotePCanAddr != _sett2.RemotePCanAddr) return false;
                if (_sett1.IsUdpReader != _sett2.IsUdpReader) return false;
                if (_sett1.IsTcpReader != _sett2.IsTcpReader) return false;
                if (_sett1.LocalPort != _sett2.LocalPort) return false;
                // CompareTo is called on the first object's RemoteIpAddr, so a null address there
                // throws instead of returning false.
                if (_sett1.RemoteIpAddr.CompareTo(_sett2.RemoteIpAddr) != 0) return false;
                if (_sett1.RemotePort != _sett2.RemotePort) return false;

                return true;
            }
            else
            {
                return false;
            }

        }


 
        #endregion

    }
}
