/*
 * Persists refresh tokens in an encrypted file store per client ID, one file for each scope and
 * storage partition. The file name comes from joining scope and partition, hashing the result with
 * the GetSHA1 extension and inserting that hash into the RefreshTokenFileName format from
 * EncryptedFileStorage. Read and Store run under one static lock shared by all instances, and both
 * treat an expired token as absent and delete its file. ClearAll removes everything in the
 * client's store.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using SolviVan.OAuthClientLibrary.Extensions;
using SolviVan.OAuthClientLibrary.Interfaces;
using SolviVan.OAuthClientLibrary.Storage.Internal;

namespace SolviVan.OAuthClientLibrary.Storage
{
    public class PersistentOAuthRefreshTokenStorage : IOAuthRefreshTokenStorageOverride
    {
        /// <summary>
        /// Static, so reads and stores from different instances in the same process are serialized,
        /// not only calls on one object.
        /// </summary>
        private static readonly object _refreshTokenLock = new object();

        public string StorageLocation { get; private set; }

        public PersistentOAuthRefreshTokenStorage(string storageLocation = null)
        {
            StorageLocation = storageLocation;
        }

        public Token Read(string clientID, string scope, string storagePartition, OAuthOptions options)
        {
            // The hash and file name are worked out before taking the lock, so a blank scope
            // throws ArgumentNullException without locking or opening the store.
            var storageKeyHash = GenerateStorageKeyHash(scope, storagePartition);

			var refreshTokenFileName = GetRefreshTokenFileName(storageKeyHash);

            lock (_refreshTokenLock)
            {
                using (var encryptedFileStorage = GetEncryptedFileStorage(clientID))
                {
                    var refreshToken = encryptedFileStorage.ReadToken(refreshTokenFileName);

                    if (refreshToken == null)
                        return null;

                    // An expired token found on disk is deleted here, so later reads find no file
                    // instead of checking expiry again.
                    if (refreshToken.Expiry.HasExpired)
                    {
                        encryptedFileStorage.DeleteValue(refreshTokenFileName);
                        return null;
                    }

                    return refreshToken;
                }
            }
        }

        public void Store(string clientID, string scope, string storagePartition, Token refreshToken, OAuthOptions options)
        {
            var storageKeyHash = GenerateStorageKeyHash(scope, storagePartition);

			var refreshTokenFileName = GetRefreshTokenFileName(storageKeyHash);

            lock (_refreshTokenLock)
            {
                using (var encryptedFileStorage = GetEncryptedFileStorage(clientID))
                {
                    // A null or expired token deletes the file instead of writing it, so storing
                    // either clears the entry for this scope and partition.
                    if ((refreshToken == null) || (refreshToken.Expiry.HasExpired))
                    {
                        encryptedFileStorage.DeleteValue(refreshTokenFileName);
                    }
                    else
                    {
                        encryptedFileStorage.StoreValue(refreshTokenFileName, refreshToken, true);
                    }
                }

            }
        }

        public void Clear(string clientID, string scope, string storagePartition)
        {
            var storageKeyHash = GenerateStorageKeyHash(scope, storagePartition);
			var refreshTokenFileName = GetRefreshTokenFileName(storageKeyHash);

            using (var encryptedFileStorage = GetEncryptedFileStorage(clientID))
            {
                encryptedFileStorage.DeleteValue(refreshTokenFileName);
            }
        }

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
        /// Only scope and partition feed the hash; the client ID is kept apart by choosing which
        /// store GetEncryptedFileStorage opens.
        /// </summary>
        protected virtual string GenerateStorageKeyHash(string scope, string storagePartition)
        {
            var storageKey = GenerateStorageKey(scope, storagePartition);

            return storageKey.GetSHA1(true, 12);
        }

        protected virtual string GenerateStorageKey(string scope, string storagePartition)
        {
            if (String.IsNullOrWhiteSpace(scope))
                throw new ArgumentNullException("scope");

            storagePartition = storagePartition ?? String.Empty;

            // For scope "read" and a null partition the key is "read:", the same as for an empty
            // partition.
            return scope + ":" + storagePartition;
        }

        [ExcludeFromCodeCoverage]
        protected virtual IEncryptedFileStorage GetEncryptedFileStorage(string clientID)
        {
            return new EncryptedFileStorage(clientID, StorageLocation);
        }

        [ExcludeFromCodeCoverage]
        protected virtual string GetRefreshTokenFileName(string storageKeyHash)
        {
	    // RefreshTokenFileName is used as a format string with the key hash as its single
	    // argument.
	    return String.Format(EncryptedFileStorage.RefreshTokenFileName, storageKeyHash);
        }
    }
}
