/*
 * Encrypts and decrypts byte arrays with Windows DPAPI, scoped to the current user account, so
 * only that same user can decrypt them.
 */
using System.Security.Cryptography;
using SolviVan.OAuthClientLibrary.Interfaces.Storage.Internal;

namespace SolviVan.OAuthClientLibrary.Storage.Internal
{
    public class EncryptionHandler : IEncryptionHandler
    {
        public byte[] Encrypt(byte[] data, byte[] entropy = null)
        {
            return ProtectedData.Protect(data, entropy, DataProtectionScope.CurrentUser);
        }

        public byte[] Decrypt(byte[] encryptedData, byte[] entropy = null)
        {
            // The entropy must match the value passed to Encrypt; otherwise Unprotect throws a
            // CryptographicException.
            return ProtectedData.Unprotect(encryptedData, entropy, DataProtectionScope.CurrentUser);
        }
    }
}
