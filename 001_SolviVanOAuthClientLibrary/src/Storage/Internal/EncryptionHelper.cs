/*
 * Encrypts and decrypts strings with the per-client key and IV, which are loaded or created
 * through EncryptionKeyHelper at construction and held as SecureStrings. Each call builds a new
 * Rijndael instance from them, so the same key and IV apply to every value. Encrypt yields base64
 * text, and Decrypt reads a whole stream as UTF-8 and expects that same base64 form.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using SolviVan.OAuthClientLibrary.Extensions;

namespace SolviVan.OAuthClientLibrary.Storage.Internal
{
    [ExcludeFromCodeCoverage]
    public class EncryptionHelper : IDisposable
    {
        private readonly SecureString _key;
        private readonly SecureString _iv;

        public EncryptionHelper(FileStreamContext fileStreamContext, string keyFilePath, string entropy)
        {
            // If the key file is missing, this call generates and writes it before returning.
            EncryptionKeyHelper.ReadKeyFile(fileStreamContext, keyFilePath, entropy, out _key, out _iv);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_key != null)
                {
                    _key.Dispose();
                }

                if (_iv != null)
                {
                    _iv.Dispose();
                }
            }
        }

        public virtual string Encrypt(string data)
        {
            return Encrypt(data, _key, _iv);
        }

        public virtual string Decrypt(Stream stream)
        {
            // Disposing the reader also closes the caller's stream.
            using (var streamReader = new StreamReader(stream, Encoding.UTF8, true))
            {
                return Decrypt(streamReader.ReadToEnd(), _key, _iv);
            }
        }

        private static string Encrypt(string plainText, SecureString key, SecureString iv)
        {
            using (var managedEncryption = EncryptionKeyHelper.GetRijndaelManaged(key, iv))
            {
                var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
                using (var encryptor = managedEncryption.CreateEncryptor())
                {
                    // PKCS7 pads to the 32-byte block: 10 plaintext bytes become 32 cipher bytes
                    // (44 base64 characters), and exactly 32 bytes become 64, because a full
                    // padding block is added.
                    var cipherTextBytes = encryptor.TransformFinalBlock(plainTextBytes, 0, plainTextBytes.Length);
                    return Convert.ToBase64String(cipherTextBytes);
                }
            }
        }

        private static string Decrypt(string cipherText, SecureString key, SecureString iv)
        {
            using (var managedDecryption = EncryptionKeyHelper.GetRijndaelManaged(key, iv))
            {
                // Non-base64 text throws FormatException; a wrong key or corrupt data usually
                // fails padding removal with CryptographicException.
                var decodedCipherText = Convert.FromBase64String(cipherText);
                using (var decryptor = managedDecryption.CreateDecryptor())
                {
                    var decryptedText = decryptor.TransformFinalBlock(decodedCipherText, 0, decodedCipherText.Length);
                    return Encoding.UTF8.GetString(decryptedText);
                }
            }
        }
    }
}
