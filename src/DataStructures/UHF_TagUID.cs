/*
 * Splits a tag identifier string into fixed-width parts and formats them for display. The string
 * comes either as text or from raw bytes decoded by ASCII_6bit.
 */
using caltatra.UwpDevTools.Converter;
using System;

namespace caltatra.UwpDevTools.DataStructures
{
    public class UHF_TagUID
    {
        public string DataIdentifier;
        public string IssuingAgencyCode;
        public string Company;
        public string SerNo;

        private byte[] m_UidBytes;

        /// <summary>
        /// Widths are fixed at 3, 2, 4 and the rest, so "ABCDEFGHIJ12" gives ABC, DE, FGHI and J12.
        /// Strings shorter than 9 characters make Substring throw.
        /// </summary>
        public UHF_TagUID(string _UID)
        {
            DataIdentifier = _UID.Substring(0, 3);
            IssuingAgencyCode = _UID.Substring(3, 2);
            Company = _UID.Substring(5, 4);
            SerNo = _UID.Substring(9);
        }

        /// <summary>
        /// Keeps the raw bytes; the string constructor leaves them null, so GetUIIBytes then
        /// returns null.
        /// </summary>
        public UHF_TagUID(byte[] _uidBytes) : this(Converter.ASCII_6bit.ToASCIIString(_uidBytes, 0))
        {
            m_UidBytes = _uidBytes;
        }

        public string UIDString
        {
            get
            {
                return string.Format("{0}-{1}-{2}-{3}", this.DataIdentifier, this.IssuingAgencyCode, this.Company, this.SerNo);
            }
        }

        public byte[] GetUIIBytes()
        {
            return this.m_UidBytes;
        }

        public override string ToString()
        {
            string _retString = string.Empty;

            _retString +=           string.Format("UII: {0}\n",                     this.UIDString);
            _retString +=           string.Format("DataIdentifier: {0}\n",          this.DataIdentifier);
            _retString +=           string.Format("IssuingAgencyCode: {0}\n",       this.IssuingAgencyCode);
            _retString +=           string.Format("Company: {0}\n",                 this.Company);
            _retString +=           string.Format("SerNo: {0}\n",                   this.SerNo);

            return _retString;
        }
    }
}
