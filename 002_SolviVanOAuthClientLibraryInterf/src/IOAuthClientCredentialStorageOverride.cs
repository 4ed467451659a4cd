/*
 * Replaceable store for a client ID's LowLevel.ClientCredential; unlike the token stores, it has
 * no scope or partition key.
 */
namespace SolviVan.OAuthClientLibrary.Interfaces
{
    public interface IOAuthClientCredentialStorageOverride
    {
        LowLevel.ClientCredential Read(string clientID, OAuthOptions options);

        void Store(string clientID, LowLevel.ClientCredential clientCredential, OAuthOptions options);
    }
}
