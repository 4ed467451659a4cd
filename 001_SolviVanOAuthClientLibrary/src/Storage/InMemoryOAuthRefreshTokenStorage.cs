namespace SolviVan.OAuthClientLibrary.Storage
{
    using System;
    using System.Collections.Generic;

    using Interfaces;
    using Interfaces.Exceptions;

    /// <summary>
    /// Basic in memory storage for OAuth refresh tokens, useful for testing
    /// </summary>
    public class InMemoryOAuthRefreshTokenStorage : IOAuthRefreshTokenStorageOverride
    {
        #region storage

        /// <summary>
        /// The dictionary and its lock are static, so every instance of this class shares one token
        /// cache; every access must go through the lock.
        /// </summary>
        private static readonly Dictionary<string, Token> _refreshTokens = new Dictionary<string, Token>();
        private static readonly object _refreshTokensLock = new object();

        #endregion storage

        /// <summary>
        /// Retrieve a refresh token for the given client and scope
        /// </summary>
        /// <param name="clientID">OAuth clientID</param>
        /// <param name="scope">Scope for which the token is for</param>
        /// <param name="storagePartition">A string used to partition the storage, usually used to partition into different users - implementing
        ///  classes should handle a null value</param>
        /// <param name="options">OAuthOptions object, giving the storage engine access to any Option params that have been set</param>
        /// <returns>Refresh token, null if none found</returns>
        public Token Read(string clientID, string scope, string storagePartition, OAuthOptions options)
        {
            // The key is built before taking the lock, so invalid client or scope arguments throw
            // without touching the cache.
            string candidateKey = GenerateStorageKey(clientID, scope, storagePartition);

            Token candidateToken;
            lock (_refreshTokensLock)
            {
                // A miss returns null; an expired hit falls through, is removed and also returns
                // null, so callers cannot tell the two apart.
                if (!_refreshTokens.TryGetValue(candidateKey, out candidateToken))
                    return null;
                //If the token has expired, remove it from the cached responses, as it's no longer any use
                if (!candidateToken.Expiry.HasExpired)
                    return candidateToken;
                // Expired entries are only removed when read or overwritten, so an unread expired
                // token stays in memory until then.
                _refreshTokens.Remove(candidateKey);
            }

            return null;
        }

        /// <summary>
        /// Store a refresh token for the given client and paramters
        /// </summary>
        /// <param name="clientID">OAuth clientID</param>
        /// <param name="scope">Scope for which the token is for</param>
        /// <param name="storagePartition">A string used to partition the storage, usually used to partition into different users - implementing
        ///  classes should handle a null value</param>
        /// <param name="refreshToken">The refresh token to store</param>
        /// <param name="options">OAuthOptions object, giving the storage engine access to any Option params that have been set</param>
        public void Store(string clientID, string scope, string storagePartition, Token refreshToken, OAuthOptions options)
        {
            // Store removes and adds under one lock, so a concurrent Read sees either the old
            // token or the new one, never a half-updated entry.
            string candidateKey = GenerateStorageKey(clientID, scope, storagePartition);
            lock (_refreshTokensLock)
            {
                //Refresh tokens are always unique, so overwrite any existing values
                _refreshTokens.Remove(candidateKey);

                //If the token has expired, don't add it as it's useless
                if (refreshToken != null && !refreshToken.Expiry.HasExpired)
                    _refreshTokens.Add(candidateKey, refreshToken);
            }
        }

        /// <summary>
        /// Clear the OAuth refresh token cache for all clients
        /// </summary>
        public void Clear()
        {
            lock (_refreshTokensLock)
            {
                _refreshTokens.Clear();
            }
        }

        /// <summary>
        /// Clear an OAuth refresh token from the cache for a specific client and parameters
        /// </summary>
        /// <param name="clientID">OAuth clientID</param>
        /// <param name="scope">Scope for which the token is for</param>
        /// <param name="storagePartition">A string used to partition the storage, usually used to partition into different users - implementing
        ///  classes should handle a null value</param>
        public void Clear(string clientID, string scope, string storagePartition)
        {
            string candidateKey = GenerateStorageKey(clientID, scope, storagePartition);
            lock (_refreshTokensLock)
            {
                // Removing a missing key is a no-op, so clearing an unknown client, scope or
                // partition is allowed.
                _refreshTokens.Remove(candidateKey);
            }
        }

        /// <summary>
        /// Default storage implementations should generate a storage key from the client and partition information.
        /// This function can be overwritten by a custom implementation if multiple partitions or parameters are needed
        /// </summary>
        /// <param name="clientID">OAuth clientID</param>
        /// <param name="scope">Scope for which the token is for</param>
        /// <param name="storagePartition">A string used to partition the storage, usually used to partition into different users - implementing
        ///  classes should handle a null value</param>
        /// <returns>A derived storage key</returns>
        protected virtual string GenerateStorageKey(string clientID, string scope, string storagePartition)
        {
            // Clients and scopes that are null, empty or whitespace are rejected, so every stored
            // key has a real client and scope.
            if (string.IsNullOrWhiteSpace(clientID))
                throw new ArgumentNullException(nameof(clientID));

            if (string.IsNullOrWhiteSpace(scope))
                throw new ArgumentNullException(nameof(scope));

            //Ensure storage partition is valid, null means no partition
            storagePartition = storagePartition ?? string.Empty;

            // For example, client "abc", scope "read" and a null partition give "abc:read:".
            // Values containing ':' can collide, e.g. client "a:b", scope "c" matches client "a",
            // scope "b:c".
            return $"{clientID}:{scope}:{storagePartition}";
        }
    }
}
