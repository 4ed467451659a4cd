namespace SolviVan.OAuthClientLibrary.JSONModels
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.Serialization;
    using System.Security;

    using Extensions;
    using Interfaces;

    /// <summary>
    /// Response from using a refresh token to acquire an access token, each access token corresponds to a given scope, if no refresh token is supplied, only the access token will be populated
    /// </summary>
    [DataContract]
    public class SolviVanGetRefreshAccessTokenResponse
    {
        #region Data Members

        /// <summary>
        /// The acquired OAuth access token
        /// </summary>
        [DataMember(Name = "access_token")]
        [ExcludeFromCodeCoverage]
        public string AccessToken { get; set; }

        /// <summary>
        /// Type of token
        /// </summary>
        [DataMember(Name = "token_type")]
        [ExcludeFromCodeCoverage]
        public string TokenType { get; set; }
        
        /// <summary>
        /// Expiry of the access token
        /// </summary>
        [IgnoreDataMember]
        [ExcludeFromCodeCoverage]
        public Expiry Expiry { get; set; }
        
        /// <summary>
        /// Number of seconds until the token expires
        /// </summary>
        [DataMember(Name = "expires_in")]
        public int ExpiresInSeconds
        {
            // Reading this before expires_in has been set fails on a null Expiry. Fractional
            // seconds are cut off, e.g. 59.9 seconds remaining reads as 59.
            get { return (int)Expiry.ExpiresIn.TotalSeconds; }
            set
            {
                // The expiry is computed from when deserialisation runs, so response latency is
                // not subtracted; expires_in 3600 means one hour from parsing.
                Expiry = new Expiry(TimeSpan.FromSeconds(value));
            }
        }

        /// <summary>
        /// The OAuth refresh token (this must be saved and used to get new access tokens)
        /// </summary>
        [DataMember(Name = "refresh_token")]
        [ExcludeFromCodeCoverage]
        public string RefreshToken { get; set; }
        
        /// <summary>
        /// Expiry of the refresh token
        /// </summary>
        [IgnoreDataMember]
        [ExcludeFromCodeCoverage]
        public Expiry RefreshTokenExpiry { get; set; }

        /// <summary>
        /// Number of seconds until the refresh token expires
        /// </summary>
        [DataMember(Name = "refresh_token_expires_in", EmitDefaultValue = false)]
        public int RefreshTokenExpiresInSeconds
        {
            // A reply without refresh_token_expires_in reads as 0, and so is left out again when
            // serialised.
            get { return RefreshTokenExpiry == null ? 0 : (int)RefreshTokenExpiry.ExpiresIn.TotalSeconds; }
            set
            {
                // As with the access token, the refresh expiry is counted from the moment this
                // setter runs.
                RefreshTokenExpiry = new Expiry(TimeSpan.FromSeconds(value));
            }
        }

        /// <summary>
        /// The OAuth scope the token was acquired for
        /// </summary>
        [DataMember(Name = "scope")]
        [ExcludeFromCodeCoverage]
        public string Scope { get; set; }

        #endregion
        
        /// <summary>
        /// Populate a <see cref="Token"/> object with the acquired access token
        /// </summary>
        /// <returns>Populated <see cref="Token"/> object</returns>
        /// <exception cref="InvalidOperationException">AccessToken is not set</exception>
        public Token GetAccessToken()
        {
            // Whitespace-only tokens count as absent, matching ToSecureString, which would return
            // null for them.
            if (string.IsNullOrWhiteSpace(AccessToken))
                throw new InvalidOperationException("Access token is not set");

            return new Token(AccessToken.ToSecureString(), Expiry);
        }

        /// <summary>
        /// Populate a <see cref="Token"/> object with the acquired refresh token
        /// </summary>
        /// <returns>Populated <see cref="Token"/> object, or null if refresh token isn't set</returns>
        public Token GetRefreshToken()
        {
            // If refresh_token is present but its expiry field is not, the Token constructor
            // throws ArgumentNullException for the missing expiry.
            return string.IsNullOrWhiteSpace(RefreshToken) ? null : new Token(RefreshToken.ToSecureString(), RefreshTokenExpiry);
        }
    }
}
