/*
 * Saves a client's credential secret and instance ID as two separate values in an encrypted file
 * store opened per client ID under an optional storage location. Each call opens a fresh store
 * from GetEncryptedFileStorage and disposes it at the end of its using block, so no store object
 * lives between calls. Store writes or deletes the secret and writes the instance ID only when one
 * is set; Read rebuilds a ClientCredential from whichever values it finds. Clear deletes the two
 * named values, while ClearAll calls DeleteAll on the client's store.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Security;
using SolviVan.OAuthClientLibrary.Extensions;
using SolviVan.OAuthClientLibrary.Interfaces;
using SolviVan.OAuthClientLibrary.Interfaces.LowLevel;
using SolviVan.OAuthClientLibrary.Storage.Internal;

namespace SolviVan.OAuthClientLibrary.Storage
{
    public class PersistentOAuthClientCredentialStorage : IOAuthClientCredentialStorageOverride
    {
        /// <summary>
        /// Handed to each EncryptedFileStorage as it is; null is accepted by the constructor.
        /// </summary>
        public string StorageLocation { get; private set; }

        public PersistentOAuthClientCredentialStorage(string storageLocation = null)
        {
            StorageLocation = storageLocation;
        }

        public ClientCredential Read(string clientID, OAuthOptions options)
        {
            if (String.IsNullOrWhiteSpace(clientID))
                throw new ArgumentNullException("clientID");

            using (var encryptedFileStorage = GetEncryptedFileStorage(clientID))
            {
                SecureString secret = encryptedFileStorage.ReadValue(GetSecretFileName()).ToSecureString();
                SecureString instanceID = encryptedFileStorage.ReadValue(GetInstanceIDFileName()).ToSecureString();

                // A credential is returned when either value is present, so one part may be null;
                // for example a stored secret with no instance ID yields a credential whose
                // InstanceID is null.
                if ((secret != null) || (instanceID != null))
                {
                    return new ClientCredential
                    {
                        Secret = secret,
                        InstanceID = instanceID,
                    };
                }
            }

            return null;
        }

        public void Store(string clientID, ClientCredential clientCredential, OAuthOptions options)
        {
            if (String.IsNullOrWhiteSpace(clientID))
                throw new ArgumentNullException("clientID");

            if (clientCredential == null)
                throw new ArgumentNullException("clientCredential");

            using (var encryptedFileStorage = GetEncryptedFileStorage(clientID))
            {
                // A null secret deletes the stored value, so storing a credential without a secret
                // removes the earlier one.
                if (clientCredential.Secret == null)
                {
                    encryptedFileStorage.DeleteValue(GetSecretFileName());
                }
                else
                {
                    encryptedFileStorage.StoreValue(GetSecretFileName(), clientCredential.Secret.FromSecureString(), true);
                }

                // The OAuth server does not always return an instnce ID so only store it if received.
                if (clientCredential.InstanceID != null)
                    encryptedFileStorage.StoreValue(GetInstanceIDFileName(), clientCredential.InstanceID.FromSecureString(), true);
            }
        }

        public void Clear(string clientID)
        {
            if (String.IsNullOrWhiteSpace(clientID))
                throw new ArgumentNullException("clientID");

            using (var encryptedFileStorage = GetEncryptedFileStorage(clientID))
            {
                encryptedFileStorage.DeleteValue(GetSecretFileName());
                encryptedFileStorage.DeleteValue(GetInstanceIDFileName());
            }

        }

        /// <summary>
        /// Calls DeleteAll on the whole store for this client ID, rather than deleting only the two
        /// named values as Clear does.
        /// </summary>
        public void ClearAll(string clientID)
        {
            if (String.IsNullOrWhiteSpace(clientID))
                throw new ArgumentNullException("clientID");

            using (var encryptedFileStorage = GetEncryptedFileStorage(clientID))
            {
                encryptedFileStorage.DeleteAll();
            }
        }

        /// <summary>
        /// Virtual factory for the store, so a subclass can substitute another
        /// IEncryptedFileStorage.
        /// </summary>
        [ExcludeFromCodeCoverage]
        protected virtual IEncryptedFileStorage GetEncryptedFileStorage(string clientID)
        {
            return new EncryptedFileStorage(clientID, StorageLocation);
        }

        /// <summary>
        /// File names come from EncryptedFileStorage constants unless a subclass overrides these
        /// methods.
        /// </summary>
        [ExcludeFromCodeCoverage]
        protected virtual string GetSecretFileName()
        {
            return EncryptedFileStorage.ClientCredentialFileName;
        }

        [ExcludeFromCodeCoverage]
        protected virtual string GetInstanceIDFileName()
        {
            return EncryptedFileStorage.InstanceIDFileName;
        }
    }
}
