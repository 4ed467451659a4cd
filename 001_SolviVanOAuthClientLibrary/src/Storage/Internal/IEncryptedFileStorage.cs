/*
 * Contract for encrypted, key-based storage of strings and tokens, with removal of one value or
 * all values; it is disposable because implementations hold key material.
 */
using System;
using SolviVan.OAuthClientLibrary.Interfaces;

namespace SolviVan.OAuthClientLibrary.Storage.Internal
{
    public interface IEncryptedFileStorage : IDisposable
    {
        Token ReadToken(string key);

        string ReadValue(string key);

        void StoreValue(string key, Token token, bool overwrite = true);

        void StoreValue(string key, string value, bool overwrite = true);

        bool DeleteValue(string key);

        bool DeleteAll();
    }
}
