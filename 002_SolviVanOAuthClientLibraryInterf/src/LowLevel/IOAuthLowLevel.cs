/*
 * Building blocks for the authorisation flow: logging, HTTP client creation, exception processing,
 * input sanitising, reading stored tokens and credentials, and four HTTP-based steps. Each step
 * takes the HttpClient and the cancellation token first. StartAuthorisationAttempt yields the
 * callback redirect URI and the state. GetClientCredential takes the FinalURLResult together with
 * any existing credential. GetAccessToken exchanges an authorisation code and passes that same
 * callback redirect URI, and RefreshAccessToken exchanges a stored refresh token instead.
 */
using System;
using System.Security;
using System.Threading;
using System.Threading.Tasks;

namespace SolviVan.OAuthClientLibrary.Interfaces.LowLevel
{
    public interface IOAuthLowLevel
    {
        void Log(string logCategory, LogLevel logLevel, string message, params object[] parameters);

        void Log(LogLevel logLevel, string message, params object[] parameters);

        System.Net.Http.HttpClient CreateHTTPClient(OAuthOptions options);

        /// <summary>
        /// Returns an Exception instead of throwing one, which leaves the throw to the caller.
        /// </summary>
        Exception ProcessThrownException(Exception exception, string logCategory = null);

        string SanitiseClientID(string clientID);

        string SanitiseScope(string scope);

        string SanitiseStoragePartition(string storagePartition);

        Token RetrieveExistingAccessToken(string clientID, string scope, string storagePartition, OAuthOptions options);

        Token RetrieveExistingRefreshToken(string clientID, string scope, string storagePartition, OAuthOptions options);

        /// <summary>
        /// Unlike token retrieval, this takes no scope or storage partition, which matches the
        /// credential storage override.
        /// </summary>
        ClientCredential RetrieveExistingClientCredential(string clientID, OAuthOptions options);

        Task<StartAuthorisationAttemptResult> StartAuthorisationAttempt(System.Net.Http.HttpClient httpClient, CancellationToken cancellationToken, string clientID, string scope, ClientCredential clientCredential, OAuthOptions options);

        Task<ClientCredential> GetClientCredential(System.Net.Http.HttpClient httpClient, CancellationToken cancellationToken, FinalURLResult startAuthorisationCallbackResult, ClientCredential clientCredential, string clientID, OAuthOptions options);

        Task<AuthorisationResult> GetAccessToken(System.Net.Http.HttpClient httpClient, CancellationToken cancellationToken, SecureString authorisationCode, Uri callbackRedirectURI, string clientID, string scope, ClientCredential clientCredential, string storagePartition, OAuthOptions options);

        Task<AuthorisationResult> RefreshAccessToken(System.Net.Http.HttpClient httpClient, CancellationToken cancellationToken, Token refreshToken, string clientID, string scope, ClientCredential clientCredential, string storagePartition, OAuthOptions options);
    }
}
