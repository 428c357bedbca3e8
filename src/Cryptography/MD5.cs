/*
 * Computes the MD5 digest of a string's ASCII bytes and returns it as hex text from
 * HEXString.FromByteArray; the result is a one-way digest, and null or empty input gives an empty
 * string.
 */
using System;
using System.Text;



namespace caltatra.UwpDevTools.Cryptography
{
    public static class MD5
    {
        public static string Encrypt(string _input)
        {
            if (string.IsNullOrEmpty(_input))
                return string.Empty;


            System.Security.Cryptography.MD5 md5Hash = System.Security.Cryptography.MD5.Create();
            
            // Under ASCII encoding any character outside that range becomes '?', so inputs that
            // differ only in such characters hash the same.
            byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(_input);

            
            byte[] hash = md5Hash.ComputeHash(inputBytes);

            return UwpDevTools.Converter.HEXString.FromByteArray(hash);
        }
    }
}
