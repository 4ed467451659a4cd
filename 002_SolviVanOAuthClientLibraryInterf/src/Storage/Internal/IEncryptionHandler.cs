/*
 * Defines a contract for encrypting and decrypting byte arrays, each taking optional entropy that
 * defaults to null.
 */
namespace SolviVan.OAuthClientLibrary.Interfaces.Storage.Internal
{
    #region Public Interfaces

    public interface IEncryptionHandler
    {
        byte[] Encrypt(byte[] data, byte[] entropy = null);
        byte[] Decrypt(byte[] encryptedData, byte[] entropy = null);
    }

    #endregion
}
