/*
 * Stores strings and tokens as encrypted files, one file per key, inside a per-client folder. A
 * write encrypts the value to base64 text with EncryptionHelper, encodes it as UTF-8 and writes it
 * through FileStreamContext. A read does the reverse, and tokens pass through SerialisableToken to
 * become strings first. Read and store failures come back as OAuthStorageException, while the
 * delete methods return false instead. The instance owns both helpers and disposes them.
 */
using SolviVan.OAuthClientLibrary.Interfaces;
using SolviVan.OAuthClientLibrary.Interfaces.Exceptions;
using System;
using System.Text;

namespace SolviVan.OAuthClientLibrary.Storage.Internal
{
    public class EncryptedFileStorage : IEncryptedFileStorage
    {
        /// <summary>
        /// The key file sits in the same client folder as the values, so DeleteAll removes it too
        /// and a later instance generates a new key.
        /// </summary>
        private const string EncryptionKeyFileName = "ek.oa.sid";

        public const string RefreshTokenFileName = "rt-{0}.oa.sid";

        public const string ClientCredentialFileName = "cc.oa.sid";

        public const string InstanceIDFileName = "ii.oa.sid";

        private readonly FileStreamContext _fileStreamContext;

        private readonly EncryptionHelper _encryptionHelper;

        /// <summary>
        /// The client ID sets the folder name (through its hash) and also the DPAPI entropy that
        /// protects the key file.
        /// </summary>
        public EncryptedFileStorage(string clientID, string storageLocation = null)
        {
            if (string.IsNullOrWhiteSpace(clientID))
            {
                throw new ArgumentNullException(nameof(clientID));
            }

            // A blank location becomes null, which selects isolated storage; any other value means
            // plain files under that directory.
            if (string.IsNullOrWhiteSpace(storageLocation))
            {
                storageLocation = null;
            }

            _fileStreamContext = new FileStreamContext(clientID, storageLocation == null, storageLocation);
            // Building the helper reads the key file, or creates it on first use, so the folder
            // must already exist.
            _encryptionHelper = new EncryptionHelper(_fileStreamContext, EncryptionKeyFileName, clientID);
        }

        /// <summary>
        /// Ownership passes to this instance: disposing it disposes both arguments.
        /// </summary>
        public EncryptedFileStorage(FileStreamContext fileStreamContext, EncryptionHelper encryptionHelper)
        {
            if (fileStreamContext == null)
            {
                throw new ArgumentNullException(nameof(fileStreamContext));
            }

            if (encryptionHelper == null)
            {
                throw new ArgumentNullException(nameof(encryptionHelper));
            }

            _fileStreamContext = fileStreamContext;
            _encryptionHelper = encryptionHelper;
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
                if (_encryptionHelper != null)
                {
                    _encryptionHelper.Dispose();
                }

                if (_fileStreamContext != null)
                {
                    _fileStreamContext.Dispose();
                }
            }
        }

        #region IEncryptedFileStorage

        public virtual Token ReadToken(string key)
        {
            var data = this.ReadValue(key);
            var token = SerialisableToken.Deserialise(data);
            // Missing or blank data deserialises to null, so an absent key gives a null token
            // rather than an exception.
            return token?.ToToken();
        }

        public virtual string ReadValue(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                throw new ArgumentNullException(nameof(key));
            }

            try
            {
                // A missing file returns null; a decryption failure (wrong key, bad base64) is
                // wrapped as OAuthStorageException.
                if (!_fileStreamContext.FileExists(key))
                {
                    // Not found, return null
                    return null;
                }

                using (var fileStream = _fileStreamContext.OpenRead(key))
                {
                    return _encryptionHelper.Decrypt(fileStream);
                }
            }
            catch (OAuthStorageException)
            {
                // Just rethrow
                throw;
            }
            catch (Exception ex)
            {
                // Let others flow back up the chain wrapped inside an OAuthStorageException
                throw new OAuthStorageException(ex);
            }
        }

        public virtual void StoreValue(string key, Token token, bool overwrite = true)
        {
            if (token == null)
            {
                throw new ArgumentNullException(nameof(token));
            }

            var serialised = new SerialisableToken(token);
            // The token's base64 serialisation is encrypted, so the file holds base64 ciphertext
            // of base64 text.
            this.StoreValue(key, serialised.Serialise(), overwrite);
        }

        /// <summary>
        /// With overwrite false the file opens in CreateNew mode, so an existing key raises an
        /// IOException that surfaces wrapped.
        /// </summary>
        public virtual void StoreValue(string key, string value, bool overwrite = true)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                throw new ArgumentNullException(nameof(key));
            }

            try
            {
                // A null value fails in Encoding.GetBytes and is wrapped like any other failure.
                var encrypted = _encryptionHelper.Encrypt(value);
                var data = Encoding.UTF8.GetBytes(encrypted);

                using (var fileStream = _fileStreamContext.OpenWrite(key, overwrite))
                {
                    fileStream.Write(data, 0, data.Length);
                }
            }
            catch (OAuthStorageException)
            {
                // Just rethrow
                throw;
            }
            catch (Exception ex)
            {
                // Let others flow back up the chain wrapped inside an OAuthStorageException
                throw new OAuthStorageException(ex);
            }
        }

        public virtual bool DeleteValue(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                throw new ArgumentNullException(nameof(key));
            }

            try
            {
                // Deleting an absent key still counts as success; only a blank key throws, because
                // that check runs outside the try.
                if (!_fileStreamContext.FileExists(key))
                {
                    // Not found, nothing to do
                    return true;
                }

                _fileStreamContext.Delete(key);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// An empty path resolves to the client folder itself, so the whole folder is removed; the
        /// next write recreates it through OpenWrite.
        /// </summary>
        public virtual bool DeleteAll()
        {
            try
            {
                _fileStreamContext.DeleteTree(string.Empty);
                return true;
            }
            catch
            {
                return false;
            }
        }

        #endregion
    }
}
