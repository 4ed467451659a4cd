/*
 * Replaceable store for access tokens, keyed by client ID, scope and storage partition, with
 * options passed through.
 */
namespace SolviVan.OAuthClientLibrary.Interfaces
{
    public interface IOAuthAccessTokenStorageOverride
    {
        Token Read(string clientID, string scope, string storagePartition, OAuthOptions options);

        void Store(string clientID, string scope, string storagePartition, Token accessToken, OAuthOptions options);
    }
}
