namespace SolviVan.OAuthClientLibrary.JSONModels
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.Serialization;
    using System.Security;
    using System.Text;

    using Extensions;

    /// <summary>
    /// Response containing a client credential
    /// </summary>
    [DataContract]
    public class SolviVanGetClientCredentialResponse
    {
        #region Data Members

        /// <summary>
        /// An embedded secret key, only included in response when type = "secretkey.
        /// Spec https://tools.ietf.org/html/draft-ietf-oauth-mac-05#appendix-A.2
        /// </summary>
        [DataMember(Name = "credential")]
        [ExcludeFromCodeCoverage]
        public string Credential { get; set; }

        /// <summary>
        /// Type of the credential, I.E. secretkey
        /// </summary>
        [DataMember(Name = "type")]
        [ExcludeFromCodeCoverage]
        public string Type { get; set; }

        /// <summary>
        /// Format of the credential
        /// </summary>
        [DataMember(Name = "format")]
        [ExcludeFromCodeCoverage]
        public string Format { get; set; }

        /// <summary>
        /// Instance ID of this client, will always be present in a response
        /// </summary>
        [DataMember(Name = "instance_id")]
        [ExcludeFromCodeCoverage]
        public string InstanceID { get; set; }


        /// <summary>
        /// Extract InstanceID as a <see cref="SecureString"/>
        /// </summary>
        /// <returns><see cref="SecureString"/> or null</returns>
        public SecureString GetInstanceID()
        {
            // Whitespace counts as absent, so callers get null rather than an empty SecureString.
            return string.IsNullOrWhiteSpace(InstanceID) ? null : InstanceID.ToSecureString();
        }

        /// <summary>
        /// Extract an embedded secret key from the <see cref="Credential"/> field, this function checks the type is secretkey
        /// and converts from base64 to the appropriate string.
        /// 
        /// Embedded secret keys should be stored alongside other client credential information for future refresh operations
        /// </summary>
        /// <returns>Secret key as a <see cref="SecureString"/>, or null if no credential is set</returns>
        public SecureString GetEmbeddedSecretKey()
        {
            // A missing credential returns null before the type is checked, so a reply with no
            // credential never throws here.
            if (string.IsNullOrWhiteSpace(Credential)) return null;

            // The type match ignores case, so "SecretKey" is accepted; a null type is reported in
            // the message as empty.
            if (Type == null || !Type.Equals("secretkey", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(string.Format(
                    "Tried to extract secret key from client credential of type {0}", Type));

            // Throws FormatException when the credential is not valid base64. The decoded bytes
            // are read as UTF-8 text.
            byte[] rawData = Convert.FromBase64String(Credential);
            // The decoded plain string stays in managed memory until collected; only the returned
            // copy is protected.
            return Encoding.UTF8.GetString(rawData).ToSecureString();
        }

        #endregion
    }
}
