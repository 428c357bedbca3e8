/*
 * Wraps Windows RSA PKCS#1 encryption and decryption on byte arrays, with the key given either as
 * a public-key blob or as a PKCS#1 private key-pair buffer. Every method opens a fresh provider,
 * imports the key and runs one CryptographicEngine call, so no state is kept between calls and the
 * methods can be used in any order. The IV argument is passed straight to the engine, and any
 * failure from key import or the engine reaches the caller as an exception.
 */
using System.Linq;

using Windows.Security.Cryptography.Core;
using Windows.Storage.Streams;
using System.Runtime.InteropServices.WindowsRuntime;

namespace caltatra.UwpDevTools.Cryptography
{
    public static class RSA
    {
		/// <summary>
		/// Imports the public key in the provider's default public-key blob format, then encrypts
		/// the whole input in one call; the input must fit the key's PKCS#1 size limit.
		/// </summary>
		public static byte[] Encrypt_WithPublic(byte[] _input, byte[] _publicKey, byte[] _iv)
		{
			// Create AssymetricKeyAlgorithmProvider for RSA-PKCS1.
			AsymmetricKeyAlgorithmProvider provider = AsymmetricKeyAlgorithmProvider.OpenAlgorithm(AsymmetricAlgorithmNames.RsaPkcs1);

            

            //Now import the desired public key. 
            CryptographicKey key = provider.ImportPublicKey(_publicKey.AsBuffer());

			// Encrypt data
			byte[] encrypted = CryptographicEngine.Encrypt(key, _input.AsBuffer(), _iv.AsBuffer()).ToArray();

			return encrypted;
		}

		/// <summary>
		/// Uses the same public-key import as Encrypt_WithPublic, then hands the input to
		/// CryptographicEngine.Decrypt with that key.
		/// </summary>
		public static byte[] Decrypt_WithPublic(byte[] _input, byte[] _publicKey, byte[] _iv)
		{
			// Create AssymetricKeyAlgorithmProvider for RSA-PKCS1.
			AsymmetricKeyAlgorithmProvider provider = AsymmetricKeyAlgorithmProvider.OpenAlgorithm(AsymmetricAlgorithmNames.RsaPkcs1);

            //Now import the desired public key. 
            CryptographicKey key = provider.ImportPublicKey(_publicKey.AsBuffer());

			// Decrypt data
			byte[] decrypted = CryptographicEngine.Decrypt(key, _input.AsBuffer(), _iv.AsBuffer()).ToArray();

			return decrypted;
		}

		/// <summary>
		/// The key pair comes in as an IBuffer rather than a byte array and is read as a PKCS#1 RSA
		/// private key blob.
		/// </summary>
		public static byte[] Encrypt_WithKeyPair(byte[] _input, IBuffer _keyPairBlob, byte[] _iv)
		{
            // Create AssymetricKeyAlgorithmProvider for RSA-PKCS1.
            AsymmetricKeyAlgorithmProvider provider = AsymmetricKeyAlgorithmProvider.OpenAlgorithm(AsymmetricAlgorithmNames.RsaPkcs1);

            // Now import the desired KeyPair.
            CryptographicKey key = provider.ImportKeyPair(_keyPairBlob, CryptographicPrivateKeyBlobType.Pkcs1RsaPrivateKey);

			// Encrypt data
			byte[] encrypted = CryptographicEngine.Encrypt(key, _input.AsBuffer(), _iv.AsBuffer()).ToArray();

			return encrypted;
		}

		/// <summary>
		/// Decrypts with the imported private key, so it pairs with ciphertext made from the
		/// matching public key.
		/// </summary>
		public static byte[] Decrypt_WithKeyPair(byte[] _input, IBuffer _keyPairBlob, byte[] _iv)
		{
			// Create AssymetricKeyAlgorithmProvider for RSA-PKCS1.
			AsymmetricKeyAlgorithmProvider provider = AsymmetricKeyAlgorithmProvider.OpenAlgorithm(AsymmetricAlgorithmNames.RsaPkcs1);

            // Now import the desired KeyPair.
            CryptographicKey key = provider.ImportKeyPair(_keyPairBlob, CryptographicPrivateKeyBlobType.Pkcs1RsaPrivateKey);

			// Decrypt data
			byte[] decrypted = CryptographicEngine.Decrypt(key, _input.AsBuffer(), _iv.AsBuffer()).ToArray();

			return decrypted;
		}
	}
}
