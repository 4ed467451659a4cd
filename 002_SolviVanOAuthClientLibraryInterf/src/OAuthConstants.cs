/*
 * Shared values for the flow: the client library version header, standard OAuth parameter values,
 * and the keys read from the redirect URI.
 */
using System;
using System.Reflection;

namespace SolviVan.OAuthClientLibrary.Interfaces
{
    public static class OAuthConstants
    {
        public const string SolviVanClientLibraryVersionHeaderName = "X-SolviVanClientLibraryVersion";
        /// <summary>
        /// This is computed once from the executing assembly's version, which is appended after the
        /// final dot of the fixed prefix.
        /// </summary>
        public static readonly string SolviVanClientLibraryVersionHeaderValue = string.Format("SolviVan.OfficialOAuthClient.NET.{0}", Assembly.GetExecutingAssembly().GetName().Version);

        public const string StartAuthorisationResponseType = "code";
        public const string GetClientCredentialFormat = "secretkey";
        /// <summary>
        /// These are the standard OAuth 2.0 grant types for the code exchange and for the refresh
        /// request.
        /// </summary>
        public const string GetAccessTokenGrantType = "authorization_code";
        public const string RefreshAccessTokenGrantType = "refresh_token";

        /// <summary>
        /// These keys appear in the redirect URI query; the error pair follows the standard OAuth
        /// error fields.
        /// </summary>
        public const string StartAuthorisationRedirectURIQueryKeyState = "state";
        public const string StartAuthorisationRedirectURIQueryKeyRequestClientCredential = "cred";
        public const string StartAuthorisationRedirectURIQueryKeyError = "error";
        public const string StartAuthorisationRedirectURIQueryKeyErrorDescription = "error_description";
        public const string StartAuthorisationRedirectURIErrorPattern = "/error/";
    }
}
