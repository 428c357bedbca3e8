using System.Linq;

using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using Windows.Storage.Streams;
using System.Runtime.InteropServices.WindowsRuntime;

namespace caltatra.UwpDevTools.Cryptography
{
    public static class AES
    {       
        /// <summary>
        /// Returns null rather than throwing when the input is not a whole number of 16-byte
        /// blocks, because AesEcb applies no padding.
        /// </summary>
        public static byte[] Encr128ECB(byte[] _dataToEncrypt, byte[] _key, byte[] _iv)
        {
            // A 32-byte input is two blocks and is encrypted; a 33-byte input returns null.
            if (_dataToEncrypt.Length % 16 != 0)
                return null;

            // Create a SymmetricKeyAlgorithmProvider object for AES in ECB mode.
            SymmetricKeyAlgorithmProvider symAlgoProvider = SymmetricKeyAlgorithmProvider.OpenAlgorithm(SymmetricAlgorithmNames.AesEcb);

            // Create a symmetric key.

            CryptographicKey sKey = symAlgoProvider.CreateSymmetricKey(_key.AsBuffer());

            // Encrypt the data and convert it back to a byte array.
            return CryptographicEngine.Encrypt(sKey, _dataToEncrypt.AsBuffer(), _iv.AsBuffer()).ToArray();
        }

        /// <summary>
        /// Mirrors Encr128ECB: the ciphertext must be a multiple of 16 bytes or null is returned,
        /// and the same key must be used.
        /// </summary>
        public static byte[] Decr128ECB(byte[] _dataToDecrypy, byte[] _key, byte[] _iv)
        {
            if (_dataToDecrypy.Length % 16 != 0)
                return null;

            // Create a SymmetricKeyAlgorithmProvider object for AES in ECB mode.
            SymmetricKeyAlgorithmProvider symAlgoProvider = SymmetricKeyAlgorithmProvider.OpenAlgorithm(SymmetricAlgorithmNames.AesEcb);

            // Create a symmetric key.

            CryptographicKey sKey = symAlgoProvider.CreateSymmetricKey(_key.AsBuffer());

            // Decrypt the data and convert it back to a byte array.
            return CryptographicEngine.Decrypt(sKey, _dataToDecrypy.AsBuffer(), _iv.AsBuffer()).ToArray();
        }

    }
}
