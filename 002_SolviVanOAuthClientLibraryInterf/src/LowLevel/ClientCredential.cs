/*
 * Mutable pair of a secret and an instance ID, each held as a SecureString.
 */
using System.Security;

namespace SolviVan.OAuthClientLibrary.Interfaces.LowLevel
{
    public class ClientCredential
    {
        public SecureString Secret;

        public SecureString InstanceID;
    }
}
