/*
 * Replaceable store for refresh tokens, keyed by client ID, scope and storage partition, like the
 * access token store.
 */
namespace SolviVan.OAuthClientLibrary.Interfaces
{
    public interface IOAuthRefreshTokenStorageOverride
    {
        Token Read(string clientID, string scope, string storagePartition, OAuthOptions options);

        void Store(string clientID, string scope, string storagePartition, Token refreshToken, OAuthOptions options);
    }
}
