/*
 * Raw token value held as a SecureString, paired with the Expiry that AuthorisationResult reads to
 * set its own expiry; the constructor rejects a null for either with ArgumentNullException.
 */
using System;
using System.Security;

namespace SolviVan.OAuthClientLibrary.Interfaces
{
    public class Token
    {
        public SecureString RAWToken { get; private set; }

        public Expiry Expiry { get; private set; }

        public Token(SecureString rawToken, Expiry expiry)
        {
            if (rawToken == null)
            {
                throw new ArgumentNullException("rawToken");
            }

            if (expiry == null)
            {
                throw new ArgumentNullException("expiry");
            }

            RAWToken = rawToken;
            Expiry = expiry;
        }
    }
}
