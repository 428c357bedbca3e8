/*
 * Parses a tag identifier string like UHF_TagUID but accepts only one fixed company code. It then
 * splits the serial part into product group, product code, an optional product version and a
 * serial number. UIDString and ToString format these parts.
 */
using System;
using System.Linq;

namespace caltatra.UwpDevTools.DataStructures
{
    public class UHF_TagUID_MSS
    {
        public string DataIdentifier;
        public string IssuingAgencyCode;
        public string Company;
        public char ProductGroup;
        public char ProductCode;
        public char ProductVersion;
        public string SerNum;

        private byte[] m_UidBytes;

        /// <summary>
        /// The first nine characters use the same 3/2/4 split as UHF_TagUID, and any other company
        /// code throws. The remainder needs at least two characters, three for groups L, M and N.
        /// </summary>
        public UHF_TagUID_MSS(string _UID)
        {
            DataIdentifier = _UID.Substring(0, 3);
            IssuingAgencyCode = _UID.Substring(3, 2);
            Company = _UID.Substring(5, 4);

            if(Company != "MICS")
            {
                throw new Exception("UII is not from caltatra GmbH. Use UHF_UII Class instead!");
            }

            string _sub = _UID.Substring(9);

            ProductGroup = _sub[0];
            ProductCode = _sub[1];
            ProductVersion = ' ';

            // Groups L, M and N carry a version character before the serial. Every other group
            // goes straight to the serial and keeps the space placeholder. "M3A0042" gives M, 3, A
            // and "0042"; "A70042" gives A, 7 and "0042".
            switch(ProductGroup)
            {
                case 'L':
                case 'M':
                case 'N':
                    ProductVersion = _sub[2];
                    SerNum = _sub.Substring(3);
                    break;

                case 'A':
                case 'B':
                default:
                    SerNum = _sub.Substring(2);
                    break;
            }
        }

        public UHF_TagUID_MSS(byte[] _uidBytes) : this(Converter.ASCII_6bit.ToASCIIString(_uidBytes, 0))
        {
            m_UidBytes = _uidBytes;
        }

        public string UIDString
        {
            get
            {
                // The space placeholder from the constructor means no version, so that part is
                // left out.
                if (this.ProductVersion != ' ')
                {
                    return string.Format("{0}-{1}-{2}-{3} {4} {5} {6}",
                        this.DataIdentifier, this.IssuingAgencyCode, this.Company, this.ProductGroup, this.ProductCode, this.ProductVersion, this.SerNum);
                }
                else
                {
                    return string.Format("{0}-{1}-{2}-{3} {4} {5}",
                        this.DataIdentifier, this.IssuingAgencyCode, this.Company, this.ProductGroup, this.ProductCode, this.SerNum);
                }
            }
        }

        public byte[] GetUIIBytes()
        {
            return this.m_UidBytes;
        }

        public override string ToString()
        {
            string _retString = string.Empty;

            _retString +=       string.Format("UII: {0}\n",                 this.UIDString);
            _retString +=       string.Format("DataIdentifier: {0}\n",      this.DataIdentifier);
            _retString +=       string.Format("IssuingAgencyCode: {0}\n",   this.IssuingAgencyCode);
            _retString +=       string.Format("Company: {0}\n",             this.Company);
            _retString +=       string.Format("ProductGroup: {0}\n",        this.ProductGroup);
            _retString +=       string.Format("ProductCode: {0}\n",         this.ProductCode);
            _retString +=       string.Format("ProductVersion: {0}\n",      this.ProductVersion);
            _retString +=       string.Format("SerNum: {0}\n",              this.SerNum);

            return _retString;
        }
    }
}
