/*
 * Holds program and operating-system details for logging; XmlFileLogger keeps one in its
 * GeneralInfo field and serializes it with XmlSerializer. The parameterless constructor fills
 * OS_Version and blanks the program fields. The full constructor chains to it first, then
 * overwrites those fields with the caller's values.
 */
using caltatra.UwpDevTools;
using System;
using Windows.System.Profile;

namespace caltatra.UwpDevTools.DataStructures
{
    public class GeneralProgramInformation
    {
        public readonly string Lib_Version = Version.GetDevToolsVersion;
        public readonly string Company;
        public readonly string SW_Name;
        public readonly string SW_Version;
        public readonly string SW_StartTime;
        public readonly string SW_BuildDate;
        public readonly string OS_Version;
        /// <summary>
        /// Each read returns the current UTC time, so a serialized copy carries the moment of
        /// serialization; any value assigned is discarded.
        /// </summary>
        public DateTime CreationTime_UTC
        {
            get
            {
                return DateTime.UtcNow;
            }
            set
            {
            }
        }

        /// <summary>
        /// Defines general program information
        /// </summary>
        public GeneralProgramInformation()
        {
            this.Company = string.Empty;
            this.SW_Name = string.Empty;
            this.SW_Version = string.Empty;
            this.SW_StartTime = string.Empty;
            this.SW_BuildDate = string.Empty;
            var ulVersion = ulong.Parse(AnalyticsInfo.VersionInfo.DeviceFamilyVersion);
            ulong v1 = (ulVersion & 0xFFFF000000000000L) >> 48;
            ulong v2 = (ulVersion & 0x0000FFFF00000000L) >> 32;
            ulong v3 = (ulVersion & 0x00000000FFFF0000L) >> 16;
            ulong v4 = ulVersion & 0x000000000000FFFFL;
            OS_Version = string.Format("{0}.{1}.{2}.{3}", v1, v2, v3, v4);
        }

        /// <summary>
        /// GeneralProgramInformation class constructor
        /// </summary>
        /// <param name="_company">Company name</param>
        /// <param name="_programName">Program name</param>
        /// <param name="_programVersion">Program version</param>
        /// <param name="_startTime">Start time</param>
        public GeneralProgramInformation(string _company, string _programName, string _programVersion, DateTime _startTime, string _buildDate) : this()
        {
            this.Company = _company;
            this.SW_Name = _programName;
            this.SW_Version = _programVersion;
            // The start time is kept as text with a 24-hour clock, so a caller's DateTime is fixed
            // at construction.
            this.SW_StartTime = _startTime.ToString("yyyy-MM-dd HH:mm:ss");
            this.SW_BuildDate = _buildDate;
        }
    }
}
