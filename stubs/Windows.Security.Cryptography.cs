// Stand-in for the Windows Runtime's Windows.Security.Cryptography.Core: AES in ECB mode (no padding) and RSA with
// PKCS#1 v1.5 padding, through System.Security.Cryptography. Public keys come as DER X.509 SubjectPublicKeyInfo,
// key pairs as DER PKCS#1 RSAPrivateKey, as the host takes them.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using Windows.Storage.Streams;

namespace Windows.Security.Cryptography.Core
{
    public static class SymmetricAlgorithmNames
    {
        public static string AesEcb { get; } = "AES_ECB";
    }

    public static class AsymmetricAlgorithmNames
    {
        public static string RsaPkcs1 { get; } = "RSA_PKCS1";
    }

    public enum CryptographicPrivateKeyBlobType
    {
        Pkcs8RawPrivateKeyInfo,
        Pkcs1RsaPrivateKey,
        BCryptPrivateKey,
        Capi1PrivateKey
    }

    public class CryptographicKey
    {
        internal byte[] AesKey;
        internal RSAParameters RsaKey;
    }

    public class SymmetricKeyAlgorithmProvider
    {
        public static SymmetricKeyAlgorithmProvider OpenAlgorithm(string _algorithm)
        {
            // Only AES_ECB opens, and any other name throws NotSupportedException, whereas the
            // Windows Runtime provides many symmetric algorithms.
            if (_algorithm != SymmetricAlgorithmNames.AesEcb)
                throw new NotSupportedException(_algorithm);
            return new SymmetricKeyAlgorithmProvider();
        }

        public CryptographicKey CreateSymmetricKey(IBuffer _keyMaterial)
        {
            return new CryptographicKey { AesKey = _keyMaterial.ToArray() };
        }
    }

    public class AsymmetricKeyAlgorithmProvider
    {
        public static AsymmetricKeyAlgorithmProvider OpenAlgorithm(string _algorithm)
        {
            // Only RSA_PKCS1 opens, and any other name throws NotSupportedException, whereas the
            // Windows Runtime provides many asymmetric algorithms.
            if (_algorithm != AsymmetricAlgorithmNames.RsaPkcs1)
                throw new NotSupportedException(_algorithm);
            return new AsymmetricKeyAlgorithmProvider();
        }

        /// <summary>SubjectPublicKeyInfo: SEQUENCE { SEQUENCE { algorithm }, BIT STRING { RSAPublicKey } }.</summary>
        public CryptographicKey ImportPublicKey(IBuffer _keyBlob)
        {
            List<byte[]> info = Der.Sequence(_keyBlob.ToArray(), 0);
            byte[] bits = info[1];
            List<byte[]> key = Der.Sequence(bits, 1);
            return new CryptographicKey { RsaKey = new RSAParameters { Modulus = Der.Unsigned(key[0]), Exponent = Der.Unsigned(key[1]) } };
        }

        /// <summary>RSAPrivateKey: SEQUENCE { version, n, e, d, p, q, dp, dq, qinv }.</summary>
        public CryptographicKey ImportKeyPair(IBuffer _keyBlob, CryptographicPrivateKeyBlobType _blobType)
        {
            // Only the PKCS#1 RSAPrivateKey blob is read, and every other blob type throws
            // NotSupportedException, whereas the Windows Runtime also imports PKCS#8 and the other
            // listed blob types.
            if (_blobType != CryptographicPrivateKeyBlobType.Pkcs1RsaPrivateKey)
                throw new NotSupportedException(_blobType.ToString());
            List<byte[]> key = Der.Sequence(_keyBlob.ToArray(), 0);
            int size = Der.Unsigned(key[1]).Length;
            return new CryptographicKey
            {
                RsaKey = new RSAParameters
                {
                    Modulus = Der.Unsigned(key[1]),
                    Exponent = Der.Unsigned(key[2]),
                    D = Der.Unsigned(key[3], size),
                    P = Der.Unsigned(key[4], size / 2),
                    Q = Der.Unsigned(key[5], size / 2),
                    DP = Der.Unsigned(key[6], size / 2),
                    DQ = Der.Unsigned(key[7], size / 2),
                    InverseQ = Der.Unsigned(key[8], size / 2)
                }
            };
        }
    }

    public static class CryptographicEngine
    {
        public static IBuffer Encrypt(CryptographicKey _key, IBuffer _data, IBuffer _iv)
        {
            if (_key.AesKey != null)
                using (Aes aes = CreateAes(_key))
                using (ICryptoTransform transform = aes.CreateEncryptor())
                    return transform.TransformFinalBlock(_data.ToArray(), 0, (int)_data.Length).AsBuffer();
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(_key.RsaKey);
                return rsa.Encrypt(_data.ToArray(), false).AsBuffer();
            }
        }

        public static IBuffer Decrypt(CryptographicKey _key, IBuffer _data, IBuffer _iv)
        {
            if (_key.AesKey != null)
                using (Aes aes = CreateAes(_key))
                using (ICryptoTransform transform = aes.CreateDecryptor())
                    return transform.TransformFinalBlock(_data.ToArray(), 0, (int)_data.Length).AsBuffer();
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(_key.RsaKey);
                return rsa.Decrypt(_data.ToArray(), false).AsBuffer();
            }
        }

        private static Aes CreateAes(CryptographicKey _key)
        {
            Aes aes = Aes.Create();
            aes.Mode = CipherMode.ECB;
            aes.Padding = PaddingMode.None;
            aes.Key = _key.AesKey;
            return aes;
        }
    }

    /// <summary>Reads the DER elements a key blob is made of.</summary>
    internal static class Der
    {
        /// <summary>The contents of the elements inside the SEQUENCE found at _offset.</summary>
        internal static List<byte[]> Sequence(byte[] _der, int _offset)
        {
            byte[] content = Element(_der, ref _offset);
            var elements = new List<byte[]>();
            int position = 0;
            while (position < content.Length)
                elements.Add(Element(content, ref position));
            return elements;
        }

        private static byte[] Element(byte[] _der, ref int _offset)
        {
            _offset++; // tag
            int length = _der[_offset++];
            if (length > 0x80)
            {
                int count = length & 0x7F;
                length = 0;
                for (int i = 0; i < count; i++)
                    length = (length << 8) | _der[_offset++];
            }
            byte[] content = new byte[length];
            Array.Copy(_der, _offset, content, 0, length);
            _offset += length;
            return content;
        }

        /// <summary>An INTEGER's value without its sign byte, left-padded to _size bytes when given.</summary>
        internal static byte[] Unsigned(byte[] _integer, int _size = 0)
        {
            int start = 0;
            while (start < _integer.Length - 1 && _integer[start] == 0)
                start++;
            int length = Math.Max(_integer.Length - start, _size);
            byte[] value = new byte[length];
            Array.Copy(_integer, start, value, length - (_integer.Length - start), _integer.Length - start);
            return value;
        }
    }
}
