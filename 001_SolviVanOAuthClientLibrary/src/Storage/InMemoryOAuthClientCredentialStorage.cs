/*
 * Holds client credentials in a process-wide ConcurrentDictionary keyed by client ID alone and
 * shared by all instances. Storing null removes the entry, and Read returns null when nothing is
 * stored for the client.
 */
using System;
using System.Collections.Concurrent;
using SolviVan.OAuthClientLibrary.Interfaces;
using SolviVan.OAuthClientLibrary.Interfaces.LowLevel;

namespace SolviVan.OAuthClientLibrary.Storage
{
    public class InMemoryOAuthClientCredentialStorage : IOAuthClientCredentialStorageOverride
    {
        /// <summary>
        /// ConcurrentDictionary makes each single operation thread-safe, so this class needs no
        /// lock of its own.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ClientCredential> _clientCredentials = new ConcurrentDictionary<string, ClientCredential>();

        /// <summary>
        /// See interface notes.
        /// </summary>
        /// <param name="clientID"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public ClientCredential Read(string clientID, OAuthOptions options)
        {
            var storageKey = GenerateStorageKey(clientID);

            ClientCredential clientCredential;
            if (!_clientCredentials.TryGetValue(storageKey, out clientCredential))
                return null;

            return clientCredential;
        }

        /// <summary>
        /// See interface notes.
        /// </summary>
        /// <param name="clientID"></param>
        /// <param name="clientCredential"></param>
        /// <param name="options"></param>
        public void Store(string clientID, ClientCredential clientCredential, OAuthOptions options)
        {
            var storageKey = GenerateStorageKey(clientID);

            // A null credential removes the key; TryRemove writes the removed value into
            // clientCredential, but the method ends right after, so that has no effect.
            if (clientCredential == null)
                _clientCredentials.TryRemove(storageKey, out clientCredential);
            else
                _clientCredentials.AddOrUpdate(storageKey, clientCredential, (k, c) => clientCredential);
        }

        /// <summary>
        /// See interface notes.
        /// </summary>
        public void Clear()
        {
            _clientCredentials.Clear();
        }

        /// <summary>
        /// See interface notes.
        /// </summary>
        /// <param name="clientID"></param>
        public void Clear(string clientID)
        {
            var storageKey = GenerateStorageKey(clientID);

            ClientCredential _;
            _clientCredentials.TryRemove(storageKey, out _);
        }

        /// <summary>
        /// Generates the storage key.
        /// </summary>
        /// <param name="clientID"></param>
        /// <returns></returns>
        protected virtual string GenerateStorageKey(string clientID)
        {
            // The key is the client ID unchanged; a blank ID throws before any dictionary access,
            // including from Clear(clientID).
            if (String.IsNullOrWhiteSpace(clientID))
                throw new ArgumentNullException("clientID");

            return clientID;
        }
    }
}
