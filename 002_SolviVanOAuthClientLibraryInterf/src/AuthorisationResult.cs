using System;

namespace SolviVan.OAuthClientLibrary.Interfaces
{
    /// <summary>
    /// Holds the access token and the overall lifetime of the sign-in.
    /// </summary>
    public class AuthorisationResult
    {
        public Token AccessToken { get; private set; }

        public Expiry AuthorisationExpiry { get; private set; }

        /// <summary>
        /// accessToken must not be null, because its expiry is always read.
        /// </summary>
        public AuthorisationResult(Token accessToken, Token refreshToken = null)
        {
            AccessToken = accessToken;

            // The authorisation is valid for only as long the longest lived accompanying token
            AuthorisationExpiry = new Expiry(refreshToken != null ? new DateTime(Math.Max(accessToken.Expiry.ExpiryUTC.Ticks, refreshToken.Expiry.ExpiryUTC.Ticks), DateTimeKind.Utc) : accessToken.Expiry.ExpiryUTC);
        }
    }
}
