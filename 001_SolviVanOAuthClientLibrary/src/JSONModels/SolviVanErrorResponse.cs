namespace SolviVan.OAuthClientLibrary.JSONModels
{
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.Serialization;

    /// <summary>
    /// A generic error response, returned by SolviVan
    /// </summary>
    [DataContract]
    public class SolviVanErrorResponse
    {
        #region Data Members

        /// <summary>
        /// Error summary, I.E. invalid_grant
        /// </summary>
        [DataMember(Name = "error")]
        [ExcludeFromCodeCoverage]
        public string Error { get; set; }

        /// <summary>
        /// Error description, I.E. Authorization code is expired.
        /// </summary>
        [DataMember(Name = "error_description")]
        [ExcludeFromCodeCoverage]
        public string ErrorDescription { get; set; }

        #endregion
    }
}
