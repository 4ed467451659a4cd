/*
 * Caches access tokens in a process-wide dictionary keyed by client ID, scope and optional storage
 * partition, so every instance of the class sees the same tokens. Each read, store and clear first
 * builds its key through GenerateStorageKey and then touches the dictionary only while holding one
 * shared lock. Expired tokens are never handed out: Read evicts any it finds, and Store declines
 * to keep them.
 */
using System;
using System.Collections.Generic;
using SolviVan.OAuthClientLibrary.Interfaces;

namespace SolviVan.OAuthClientLibrary.Storage
{
    public class InMemoryOAuthAccessTokenStorage : IOAuthAccessTokenStorageOverride
    {
        /// <summary>
        /// Static, so all instances share one cache; Dictionary is not thread-safe by itself, which
        /// is why every access goes through _accessTokensLock.
        /// </summary>
        private static readonly Dictionary<string, Token> _accessTokens = new Dictionary<string, Token>();
        private static readonly object _accessTokensLock = new object();

        /// <summary>
        /// See interface notes.
        /// </summary>
        /// <param name="clientID"></param>
        /// <param name="scope"></param>
        /// <param name="storagePartition"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public Token Read(string clientID, string scope, string storagePartition, OAuthOptions options)
        {
            var storageKey = GenerateStorageKey(clientID, scope, storagePartition);

            Token accessToken;
            // The lookup and the eviction run under one lock, so another thread cannot store a
            // fresh token between the expiry check and the Remove.
            lock (_accessTokensLock)
            {
                if (!_accessTokens.TryGetValue(storageKey, out accessToken))
                    return null;

                // An expired entry is removed as soon as a read finds it, so callers see it as
                // missing and later reads do not meet it again.
                if (accessToken.Expiry.HasExpired)
                {
                    _accessTokens.Remove(storageKey);
                    return null;
                }
            }

            return accessToken;
        }

        /// <summary>
        /// See interface notes.
        /// </summary>
        /// <param name="clientID"></param>
        /// <param name="scope"></param>
        /// <param name="storagePartition"></param>
        /// <param name="accessToken"></param>
        /// <param name="options"></param>
        public void Store(string clientID, string scope, string storagePartition, Token accessToken, OAuthOptions options)
        {
            var storageKey = GenerateStorageKey(clientID, scope, storagePartition);

            lock (_accessTokensLock)
            {
                // Replace any existing.
                _accessTokens.Remove(storageKey);

                // Removing first and adding only a live token means that passing null or an
                // expired token works as a clear for that key.
                if (accessToken != null && !accessToken.Expiry.HasExpired)
                {
                    _accessTokens.Add(storageKey, accessToken);
                }
            }
        }

        /// <summary>
        /// See interface notes.
        /// </summary>
        public void Clear()
        {
            lock (_accessTokensLock)
            {
                _accessTokens.Clear();
            }
        }

        /// <summary>
        /// See interface notes.
        /// </summary>
        /// <param name="clientID"></param>
        /// <param name="scope"></param>
        /// <param name="storagePartition"></param>
        public void Clear(string clientID, string scope, string storagePartition)
        {
            var storageKey = GenerateStorageKey(clientID, scope, storagePartition);

            lock (_accessTokensLock)
            {
                _accessTokens.Remove(storageKey);
            }
        }

        /// <summary>
        /// Generates the storage key.
        /// </summary>
        /// <param name="clientID"></param>
        /// <param name="scope"></param>
        /// <param name="storagePartition"></param>
        /// <returns></returns>
        protected virtual string GenerateStorageKey(string clientID, string scope, string storagePartition)
        {
            // Blank client IDs or scopes are rejected here, so every public method that builds a
            // key throws ArgumentNullException for them before taking the lock.
            if (String.IsNullOrWhiteSpace(clientID))
                throw new ArgumentNullException("clientID");

            if (String.IsNullOrWhiteSpace(scope))
                throw new ArgumentNullException("scope");

            storagePartition = storagePartition ?? String.Empty;

            // For client "app1", scope "read" and no partition the key is "app1:read:"; a null
            // partition and an empty one give the same key.
            return clientID + ":" + scope + ":" + storagePartition;
        }
    }
}
