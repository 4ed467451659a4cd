/*
 * Runs the steps of an OAuth authorisation-code flow against endpoints that an endpoint resolver
 * supplies: starting an attempt to get an interactive authorisation URI, getting a client
 * credential, exchanging a code for access and refresh tokens, and refreshing an access token.
 * Each public operation sanitises the client ID, scope and storage partition in the same way, so
 * the storage overrides are always keyed consistently. All requests go through SendHTTPRequest,
 * which puts the parameters in a GET query string or a POST form body and can add Basic
 * authentication. Both token exchanges share PerformGetRefreshAccessToken and write their results
 * to the access- and refresh-token stores. Failures are routed through ProcessThrownException,
 * which maps them to OAuth exception types and logs them. GetAccessToken needs a client
 * credential, which GetClientCredential either obtains from the server or passes through.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SolviVan.OAuthClientLibrary.Extensions;
using SolviVan.OAuthClientLibrary.Interfaces;
using SolviVan.OAuthClientLibrary.Interfaces.Exceptions;
using SolviVan.OAuthClientLibrary.Interfaces.LowLevel;
using SolviVan.OAuthClientLibrary.JSONModels;
using SolviVan.OAuthClientLibrary.Storage;

namespace SolviVan.OAuthClientLibrary.LowLevel
{
    public class OAuthLowLevel : IOAuthLowLevel
    {
        #region Instance Variables

        /// <summary>
        /// Receives every fully formatted log line; when it is null, both Log overloads return
        /// without doing anything.
        /// </summary>
        private readonly Action<LogLevel, string> _loggingOverride;

        /// <summary>
        /// Maps each EndpointType to a URI, including the redirect URI that
        /// StartAuthorisationAttempt hands back to the caller.
        /// </summary>
        private readonly IOAuthEndpointResolverOverride _endpointResolverOverride;

        /// <summary>
        /// Keyed by client ID, scope and partition, all sanitised before use; the refresh-token
        /// store below uses the same key.
        /// </summary>
        private readonly IOAuthAccessTokenStorageOverride _accessTokenStorageOverride;

        private readonly IOAuthRefreshTokenStorageOverride _refreshTokenStorageOverride;

        /// <summary>
        /// Unlike the token stores, this one is keyed by client ID alone.
        /// </summary>
        private readonly IOAuthClientCredentialStorageOverride _clientCredentialStorageOverride;

        /// <summary>
        /// One handler is shared by every HttpClient that CreateHTTPClient creates; the constructor
        /// always replaces this initial null.
        /// </summary>
        private readonly HttpClientHandler _httpClientHandler = null;

        #endregion

        #region Constructors and Factories

        public OAuthLowLevel(
            Action<LogLevel, string> loggingOverride = null,
            IOAuthEndpointResolverOverride endpointResolverOverride = null,
            IOAuthAccessTokenStorageOverride accessTokenStorageOverride = null,
            IOAuthRefreshTokenStorageOverride refreshTokenStorageOverride = null,
            IOAuthClientCredentialStorageOverride clientCredentialStorageOverride = null,
            string persistentStorageLocation = null,
            HttpClientHandler httpClientHandler = null)
        {
            this._loggingOverride = loggingOverride;

            // Defaults
            this._endpointResolverOverride = endpointResolverOverride ?? new DefaultOAuthEndpointResolver();
            // Each override left null gets a default implementation; both persistent defaults get
            // the same persistentStorageLocation, even when it is null.
            this._accessTokenStorageOverride = accessTokenStorageOverride ?? new InMemoryOAuthAccessTokenStorage();
            this._refreshTokenStorageOverride = refreshTokenStorageOverride ?? new PersistentOAuthRefreshTokenStorage(persistentStorageLocation);
            this._clientCredentialStorageOverride = clientCredentialStorageOverride ?? new PersistentOAuthClientCredentialStorage(persistentStorageLocation);

            this._httpClientHandler = httpClientHandler ??
                new HttpClientHandler()
                {
                    Proxy = null
                };
            // This is set even on a handler the caller passes in, because
            // StartAuthorisationAttempt must see the 302 Found response and read its Location
            // header itself; a followed redirect would hide it.
            this._httpClientHandler.AllowAutoRedirect = false;
        }

        #endregion

        #region Public Instance Methods

        #region Utility Operations

        /// <summary>
        /// Puts the category in front of the message before formatting. For example, category "Get
        /// Access Token" and message "Sending request" give "[Get Access Token] Sending request". A
        /// blank category leaves the message as it is, and a blank message logs nothing.
        /// </summary>
        public void Log(string logCategory, LogLevel logLevel, string message, params object[] parameters)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(logCategory))
            {
                message = string.Format("[{0}] {1}", logCategory, message);
            }

            this.Log(logLevel, message, parameters);
        }

        /// <summary>
        /// The message is always passed through string.Format, even with no parameters, so any
        /// literal braces in it must be doubled or formatting fails.
        /// </summary>
        public void Log(LogLevel logLevel, string message, params object[] parameters)
        {
            if (this._loggingOverride == null || string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            this._loggingOverride(logLevel, string.Format(message, parameters));
        }

        /// <summary>
        /// Builds a new client for each call on the shared handler with disposeHandler set to
        /// false, so disposing one client leaves the handler usable for the others. The timeout
        /// comes from the options.
        /// </summary>
        public HttpClient CreateHTTPClient(OAuthOptions options)
        {
            if (options == null)
            {
                throw new ArgumentNullException("options");
            }

            HttpClient httpClient = new HttpClient(this._httpClientHandler, false)
            {
                Timeout = options.SolviVanConnectionTimeout
            };

            httpClient.DefaultRequestHeaders.Add(OAuthConstants.SolviVanClientLibraryVersionHeaderName, OAuthConstants.SolviVanClientLibraryVersionHeaderValue);

            if (!string.IsNullOrWhiteSpace(options.UserAgent))
            {
                // ParseAdd throws a FormatException when the user agent string is not a valid
                // header value.
                httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(options.UserAgent);
            }

            return httpClient;
        }

        /// <summary>
        /// Resolves the logical endpoint to a URI and hands off to the Uri overload; being virtual,
        /// either step can be replaced in a subclass.
        /// </summary>
        protected virtual Task<HttpResponseMessage> SendHTTPRequest(HttpClient httpClient, CancellationToken cancellationToken, EndpointType endpoint, Dictionary<string, string> parameters, HttpMethod method, string clientID = null, ClientCredential clientCredential = null)
        {
            Uri uri = this._endpointResolverOverride.ResolveEndpoint(endpoint);

            return this.SendHTTPRequest(httpClient, cancellationToken, uri, parameters, method, clientID, clientCredential);
        }

        /// <summary>
        /// Validates the arguments, builds a single encoded parameter string, adds Basic
        /// authentication when both a client ID and a credential are given, then places the
        /// parameters by HTTP method. The response is returned unawaited, and the callers dispose
        /// it in their using blocks.
        /// </summary>
        protected virtual Task<HttpResponseMessage> SendHTTPRequest(HttpClient httpClient, CancellationToken cancellationToken, Uri uri, Dictionary<string, string> parameters, HttpMethod method, string clientID = null, ClientCredential clientCredential = null)
        {
            if (httpClient == null)
            {
                throw new ArgumentNullException("httpClient");
            }
            else if (uri == null)
            {
                throw new ArgumentNullException("uri");
            }
            else if (method == null)
            {
                throw new ArgumentNullException("method");
            }

            // The parameters are encoded before the method is checked, so the same string serves
            // as either the GET query or the POST body.
            string queryString = parameters.BuildQueryString(true);

            HttpRequestMessage httpRequestMessage = new HttpRequestMessage(method, uri);

            if (!string.IsNullOrWhiteSpace(clientID) && clientCredential != null)
            {
                string authString = null;
                // The user part of the Basic credential is either the client ID alone or the
                // client ID and instance ID joined by a dot. For example, client "abc", instance
                // "42" and secret "s" give "abc.42:s".
                if (clientCredential.InstanceID == null)
                {
                    authString = string.Format(
                        "{0}:{1}",
                        clientID,
                        clientCredential.Secret.FromSecureString()
                    );
                }
                else
                {
                    authString = string.Format(
                        "{0}.{1}:{2}",
                        clientID,
                        clientCredential.InstanceID.FromSecureString(),
                        clientCredential.Secret.FromSecureString()
                    );
                }

                // Encoding.ASCII turns each non-ASCII character into '?' before the Base64 step.
                string basicCredentialString = Convert.ToBase64String(Encoding.ASCII.GetBytes(authString));

                httpRequestMessage.Headers.Authorization = new AuthenticationHeaderValue(
                    "Basic",
                    basicCredentialString
                );
            }

            // GET: Parameters are added as Query String Variables
            if (method == HttpMethod.Get)
            {
                httpRequestMessage.RequestUri = uri.SetQueryString(queryString);
            }
            // POST: Parameters are added as content
            else if (method == HttpMethod.Post)
            {
                // POST bodies are sent as form URL-encoded content, which is what the token and
                // credential requests use.
                httpRequestMessage.Content = new StringContent(queryString, Encoding.ASCII, "application/x-www-form-urlencoded");
            }
            else
            {
                // Only GET and POST are supported. This check runs after any Authorization header
                // has been set on the request message.
                throw new ArgumentOutOfRangeException("method");
            }

            return httpClient.SendAsync(httpRequestMessage, cancellationToken);
        }

        #endregion

        #region Error Handling

        /// <summary>
        /// The order of the checks matters. Cancellation types are converted first, then an
        /// access_denied error with the description user_cancelled becomes a user cancellation,
        /// then argument errors are converted; anything else is wrapped as an OAuthException. The
        /// exception is returned, not thrown, so each caller writes "throw
        /// ProcessThrownException(...)". A null input becomes an OAuthException with the message
        /// "Unknown error".
        /// </summary>
        public virtual Exception ProcessThrownException(Exception exception, string logCategory = null)
        {
            if (exception == null)
            {
                exception = new OAuthException("Unknown error");
            }

            // Convert TaskCanceled and OperationCancelled to cancellation
            if (exception is TaskCanceledException || exception is OperationCanceledException)
            {
                // TaskCanceledException derives from OperationCanceledException. An HttpClient
                // timeout also surfaces as TaskCanceledException, so a timeout is reported here as
                // a cancellation not made by the user.
                exception = new OAuthCancelledException(false);
            }

            // Convert a user cancellation 
            OAuthSolviVanWebException oAuthSolviVanWebException = exception as OAuthSolviVanWebException;
            if (oAuthSolviVanWebException != null)
            {
                // Only this exact pair of Error and ErrorDescription counts as a user
                // cancellation; any other web error goes on to the wrapping steps below.
                if (
                    oAuthSolviVanWebException.Error == "access_denied" &&
                    oAuthSolviVanWebException.ErrorDescription == "user_cancelled"
                )
                {
                    exception = new OAuthCancelledException(true);
                }
            }

            // Handle a cancellation exception
            OAuthCancelledException oAuthCancelledException = exception as OAuthCancelledException;
            // A cancellation is logged at Info level only and returned unwrapped, so it never
            // reaches the warning log below.
            if (oAuthCancelledException != null)
            {
                this.Log(logCategory, LogLevel.Info, oAuthCancelledException.CancelledByUser ? "Authorisation cancelled by user" : "Authorisation cancelled");
                return oAuthCancelledException;
            }

            // Convert Argument Exception to OAuthArgumentException
            ArgumentException argumentException = exception as ArgumentException;
            // ArgumentNullException and ArgumentOutOfRangeException both derive from
            // ArgumentException. So every argument check in this class, including those in the
            // Sanitise methods, ends up here as an OAuthArgumentException.
            if (argumentException != null)
            {
                exception = new OAuthArgumentException(argumentException);
            }

            // Handle an arguments exception
            OAuthArgumentException oAuthArgumentException = exception as OAuthArgumentException;
            if (oAuthArgumentException != null)
            {
                // The exception message is passed as a format parameter, not as the format string,
                // so braces in it cannot break formatting.
                this.Log(logCategory, LogLevel.Info, "Invalid arguments: {0}", exception.Message);
                return oAuthArgumentException;
            }

            // Ensure is an OAuthException
            if (!(exception is OAuthException))
            {
                exception = new OAuthException(exception);
            }

            // Log unless already logged
            if (!(exception is IOAuthNotLoggedException))
            {
                // The warning is written only for exceptions that do not implement
                // IOAuthNotLoggedException.
                this.Log(logCategory, LogLevel.Warning, "Error: {0}", exception.Message);
            }

            // Done
            return exception;
        }

        #endregion

        #region Getting and Sanitising Storage Partitions

        /// <summary>
        /// A null, empty or whitespace-only ID throws ArgumentNullException, which the public
        /// callers turn into an OAuthArgumentException. Otherwise only the outer whitespace is
        /// trimmed and case is kept, so "  App1 " becomes "App1".
        /// </summary>
        public virtual string SanitiseClientID(string clientID)
        {
            if (string.IsNullOrWhiteSpace(clientID))
            {
                throw new ArgumentNullException("clientID");
            }

            return clientID.Trim();
        }

        /// <summary>
        /// Same rule as the client ID. Spaces inside the scope are kept, so "a  b" and "a b" become
        /// different storage keys.
        /// </summary>
        public virtual string SanitiseScope(string scope)
        {
            if (string.IsNullOrWhiteSpace(scope))
            {
                throw new ArgumentNullException("scope");
            }

            return scope.Trim();
        }

        /// <summary>
        /// Never throws: null or blank becomes an empty string. Otherwise the value is trimmed and
        /// lower-cased with the current culture, so " Work " and "work" share one partition.
        /// </summary>
        public virtual string SanitiseStoragePartition(string storagePartition)
        {
            return (storagePartition ?? string.Empty).Trim().ToLower();
        }

        #endregion

        #region Access Token Storage

        /// <summary>
        /// The null checks run first, then the client ID and scope are validated while they are
        /// sanitised. The code is exchanged at the GetAccessToken endpoint using Basic
        /// authentication with the credential, and both tokens are stored under the same key.
        /// Options are only passed on to the stores.
        /// </summary>
        public async Task<AuthorisationResult> GetAccessToken(HttpClient httpClient, CancellationToken cancellationToken, SecureString authorisationCode, Uri callbackRedirectURI, string clientID, string scope, ClientCredential clientCredential, string storagePartition, OAuthOptions options)
        {
            const string SolviVanLogCategoryName = "Get Access Token";

            try
            {
                // Arguments
                if (httpClient == null)
                {
                    throw new ArgumentNullException("httpClient");
                }
                else if (authorisationCode == null)
                {
                    throw new ArgumentNullException("authorisationCode");
                }
                else if (callbackRedirectURI == null)
                {
                    throw new ArgumentNullException("callbackRedirectURI");
                }
                else if (clientCredential == null)
                {
                    throw new ArgumentNullException("clientCredential");
                }

                // Calculate storage partition
                clientID = this.SanitiseClientID(clientID);
                scope = this.SanitiseScope(scope);
                storagePartition = this.SanitiseStoragePartition(storagePartition);

                // Get the access token for the client and scope
                this.Log(SolviVanLogCategoryName, LogLevel.Debug, "Sending request");

                // No scope is sent in this exchange; the sanitised scope is used only as the
                // storage key and as the fallback scope for logging. The code is copied out of its
                // SecureString into the plain form body here.
                Dictionary<string, string> getAccessTokenParameters = new Dictionary<string, string>
                {
                    { "grant_type", OAuthConstants.GetAccessTokenGrantType },
                    { "code", authorisationCode.FromSecureString() },
                    { "redirect_uri", callbackRedirectURI.ToString() }
                };

                GetRefreshAccessTokenResult getAccessTokenResult = await this.PerformGetRefreshAccessToken(httpClient, cancellationToken, EndpointType.GetAccessToken, SolviVanLogCategoryName, getAccessTokenParameters, clientID, scope, clientCredential).ConfigureAwait(false);

                // The access token is stored before the refresh token. If the second Store throws,
                // the new access token stays stored while the exception is converted. A missing
                // refresh token is passed to storage as null.
                this._accessTokenStorageOverride.Store(clientID, scope, storagePartition, getAccessTokenResult.AccessToken, options);

                this._refreshTokenStorageOverride.Store(clientID, scope, storagePartition, getAccessTokenResult.RefreshToken, options);

                this.Log(SolviVanLogCategoryName, LogLevel.Debug, "Authorisation successful: Access Token Expiry = {0}, Scope = {1}, Refresh Token Obtained = {2}", getAccessTokenResult.AccessToken.Expiry, getAccessTokenResult.RetrievedScope, getAccessTokenResult.RefreshToken != null ? "Yes" : "No");

                return getAccessTokenResult.ToAuthorisationResult();
            }
            catch (Exception exception)
            {
                throw this.ProcessThrownException(exception, SolviVanLogCategoryName);
            }
        }

        /// <summary>
        /// Returns null both when nothing is stored and when the stored token has expired. This
        /// method never refreshes; a caller wanting a new token must use RefreshAccessToken with
        /// the result of RetrieveExistingRefreshToken.
        /// </summary>
        public Token RetrieveExistingAccessToken(string clientID, string scope, string storagePartition, OAuthOptions options)
        {
            try
            {
                // Calculate storage partition
                clientID = this.SanitiseClientID(clientID);
                scope = this.SanitiseScope(scope);
                storagePartition = this.SanitiseStoragePartition(storagePartition);

                // Get existing access token
                Token accessToken = this._accessTokenStorageOverride.Read(clientID, scope, storagePartition, options);
                if (accessToken == null || accessToken.Expiry.HasExpired)
                {
                    return null;
                }

                return accessToken;
            }
            catch (Exception exception)
            {
                throw this.ProcessThrownException(exception, "Retrieve existing access token");
            }
        }

        /// <summary>
        /// Expired refresh tokens are only filtered out of the result; they are not removed from
        /// storage here.
        /// </summary>
        public Token RetrieveExistingRefreshToken(string clientID, string scope, string storagePartition, OAuthOptions options)
        {
            try
            {
                // Calculate storage partition
                clientID = this.SanitiseClientID(clientID);
                scope = this.SanitiseScope(scope);
                storagePartition = this.SanitiseStoragePartition(storagePartition);

                // Get existing refresh token
                Token refreshToken = this._refreshTokenStorageOverride.Read(clientID, scope, storagePartition, options);
                if (refreshToken == null || refreshToken.Expiry.HasExpired)
                {
                    return null;
                }

                return refreshToken;
            }
            catch (Exception exception)
            {
                throw this.ProcessThrownException(exception, "Retrieve existing refresh token");
            }
        }

        /// <summary>
        /// Returns null when there is nothing to refresh with, when no credential is available, or
        /// when the server rejects the refresh with an OAuthSolviVanWebException. The last two
        /// cases also store null in place of the refresh token. A null result tells the caller to
        /// fall back to interactive authorisation.
        /// </summary>
        public async Task<AuthorisationResult> RefreshAccessToken(HttpClient httpClient, CancellationToken cancellationToken, Token refreshToken, string clientID, string scope, ClientCredential clientCredential, string storagePartition, OAuthOptions options)
        {
            const string SolviVanLogCategoryName = "Refresh Access Token";

            if (refreshToken == null)
            {
                // This check runs before argument validation, so a null refresh token returns null
                // even when httpClient is null.
                return null;
            }

            try
            {
                // Arguments
                if (httpClient == null)
                {
                    throw new ArgumentNullException("httpClient");
                }

                // Calculate storage partition
                clientID = this.SanitiseClientID(clientID);
                scope = this.SanitiseScope(scope);
                storagePartition = this.SanitiseStoragePartition(storagePartition);

                // Don't bother refreshing if there's no client credential
                if (clientCredential == null)
                {
                    this.Log(SolviVanLogCategoryName, LogLevel.Info, "No client credential available for refresh of access token, continuing");

                    this._refreshTokenStorageOverride.Store(clientID, scope, storagePartition, null, options);

                    return null;
                }

                // The inner catch handles only OAuthSolviVanWebException. Cancellations and other
                // failures pass to the outer catch and are converted and thrown.
                try
                {

                    this.Log(SolviVanLogCategoryName, LogLevel.Debug, "Attempting to refresh access token");

                    // Unlike the code exchange, the refresh request sends the sanitised scope.
                    Dictionary<string, string> refreshAccessTokenParameters = new Dictionary<string, string>()
                    {
                        { "grant_type", OAuthConstants.RefreshAccessTokenGrantType },
                        { "refresh_token", refreshToken.RAWToken.FromSecureString() },
                        { "scope", scope }
                    };

                    GetRefreshAccessTokenResult refreshAccess = await this.PerformGetRefreshAccessToken(httpClient, cancellationToken, EndpointType.RefreshAccessToken, SolviVanLogCategoryName, refreshAccessTokenParameters, clientID, scope, clientCredential).ConfigureAwait(false);

                    // Storage order and the null-refresh-token handling are the same as in
                    // GetAccessToken.
                    this._accessTokenStorageOverride.Store(clientID, scope, storagePartition, refreshAccess.AccessToken, options);

                    this._refreshTokenStorageOverride.Store(clientID, scope, storagePartition, refreshAccess.RefreshToken, options);

                    this.Log(SolviVanLogCategoryName, LogLevel.Debug, "Authorisation successful (Via refresh): Access Token Expiry = {0}, Scope = {1}, Refresh Token Obtained = {2}", refreshAccess.AccessToken.Expiry, refreshAccess.RetrievedScope, refreshAccess.RefreshToken != null ? "Yes" : "No");

                    return refreshAccess.ToAuthorisationResult();
                }
                catch (OAuthSolviVanWebException oAuthSolviVanWebException)
                {
                    // Refresh failed, but wouldn't halt processing
                    this.Log(SolviVanLogCategoryName, LogLevel.Info, "Refresh of access token failed, continuing: {0}", oAuthSolviVanWebException.Message);

                    // Clear down refresh token
                    this._refreshTokenStorageOverride.Store(clientID, scope, storagePartition, null, options);

                    // Must continue to authorisation by login
                    return null;
                }
            }
            catch (Exception exception)
            {
                throw this.ProcessThrownException(exception, SolviVanLogCategoryName);
            }
        }

        /// <summary>
        /// Holds the parsed tokens together with the scope in effect; RetrievedScope is used only
        /// in the success log messages.
        /// </summary>
        private class GetRefreshAccessTokenResult
        {
            public string RetrievedScope;
            public Token AccessToken;
            public Token RefreshToken;

            public AuthorisationResult ToAuthorisationResult()
            {
                return new AuthorisationResult(this.AccessToken, this.RefreshToken);
            }
        }

        /// <summary>
        /// Always sends a POST with Basic authentication. The response is parsed inside the using
        /// block, before it is disposed. When the response carries no scope, the requested one is
        /// reported instead: a request for "read write" with an empty response scope gives a
        /// RetrievedScope of "read write".
        /// </summary>
        private async Task<GetRefreshAccessTokenResult> PerformGetRefreshAccessToken(HttpClient httpClient, CancellationToken cancellationToken, EndpointType endpointType, string logCategory, Dictionary<string, string> getRefreshAccessTokenParameters, string clientID, string requestedScope, ClientCredential clientCredential)
        {
            SolviVanGetRefreshAccessTokenResponse getRefreshAccessTokenResponse;

            using (HttpResponseMessage response = await this.SendHTTPRequest(
                httpClient,
                cancellationToken,
                endpointType,
                getRefreshAccessTokenParameters,
                HttpMethod.Post,
                clientID,
                clientCredential
            ).ConfigureAwait(false))
            {
                getRefreshAccessTokenResponse = await response.ParseJSONResponse<SolviVanGetRefreshAccessTokenResponse>().ConfigureAwait(false);
            }

            this.Log(logCategory, LogLevel.Debug, "Received access token: Access Token Expiry = {0}, Refresh Token Obtained = {1}", getRefreshAccessTokenResponse.Expiry, !string.IsNullOrWhiteSpace(getRefreshAccessTokenResponse.RefreshToken) ? "Yes" : "No");

            return new GetRefreshAccessTokenResult
            {
                RetrievedScope = string.IsNullOrWhiteSpace(getRefreshAccessTokenResponse.Scope) ? requestedScope : getRefreshAccessTokenResponse.Scope,
                AccessToken = getRefreshAccessTokenResponse.GetAccessToken(),
                RefreshToken = getRefreshAccessTokenResponse.GetRefreshToken()
            };
        }

        #endregion

        #region Establishing authorisation

        /// <summary>
        /// Sends a GET with a new state value and expects a 302 Found; the returned result holds
        /// the redirect URI, the state and the Location header. No credential is passed to
        /// SendHTTPRequest, so this request has no Authorization header.
        /// </summary>
        public async Task<StartAuthorisationAttemptResult> StartAuthorisationAttempt(HttpClient httpClient, CancellationToken cancellationToken, string clientID, string scope, ClientCredential clientCredential, OAuthOptions options)
        {
            const string SolviVanLogCategoryName = "Start Authorisation Attempt";

            try
            {
                // Arguments
                if (httpClient == null)
                {
                    throw new ArgumentNullException("httpClient");
                }

                // Tidy up arguments
                clientID = this.SanitiseClientID(clientID);
                scope = this.SanitiseScope(scope);

                // Append instance ID, if present
                clientID = clientCredential != null && clientCredential.InstanceID != null
                    ? string.Format(
                        "{0}.{1}",
                        clientID,
                        clientCredential.InstanceID.FromSecureString()
                    )
                    : clientID;

                // Send HTTP request
                this.Log(SolviVanLogCategoryName, LogLevel.Debug, "Sending request");

                // Each attempt gets a new GUID in its default hyphenated form as its state value.
                StartAuthorisationAttemptResult authorisationAttemptResult = new StartAuthorisationAttemptResult
                {
                    CallbackRedirectURI = this._endpointResolverOverride.ResolveEndpoint(EndpointType.RedirectURI),
                    State = Guid.NewGuid().ToString()
                };

                Dictionary<string, string> startAuthorisationAttemptParameters = new Dictionary<string, string>()
                {
                    { "response_type", OAuthConstants.StartAuthorisationResponseType },
                    { "client_id", clientID },
                    { "redirect_uri", authorisationAttemptResult.CallbackRedirectURI.ToString() },
                    { "scope", scope },
                    { "state", authorisationAttemptResult.State }
                };

                // The optional parameters are added after the base set; Dictionary.Add throws on a
                // duplicate key, and none of the optional keys match the base keys.
                this.AddDeviceIDParameter(startAuthorisationAttemptParameters);
                this.AddStartAuthorisationAttemptOptionParameters(startAuthorisationAttemptParameters, options);

                using (HttpResponseMessage response = await this.SendHTTPRequest(httpClient, cancellationToken, EndpointType.StartAuthorisationAttempt, startAuthorisationAttemptParameters, HttpMethod.Get, clientID).ConfigureAwait(false))
                {
                    // Redirects are disabled in the constructor, so the 302 arrives here. Any
                    // other status, including 200, is treated as a failure.
                    if (response.StatusCode != HttpStatusCode.Found)
                    {
                        throw new OAuthWebException("Status code of type Found expected, got: {0}",
                            response.StatusCode);
                    }

                    // Location is read while the response is still inside the using block, before
                    // it is disposed.
                    authorisationAttemptResult.InteractiveAuthorisationUri = response.Headers.Location;
                }

                if (authorisationAttemptResult.InteractiveAuthorisationUri == null)
                {
                    throw new OAuthWebException("No interactive authorisation location header found");
                }

                this.Log(SolviVanLogCategoryName, LogLevel.Debug, "Received response: Interactive Authorisation URI = {0}", authorisationAttemptResult.InteractiveAuthorisationUri);

                return authorisationAttemptResult;
            }
            catch (Exception exception)
            {
                throw this.ProcessThrownException(exception, SolviVanLogCategoryName);
            }
        }

        /// <summary>
        /// Virtual so a subclass can supply a fixed identifier; returning a blank value means no
        /// device_id is sent.
        /// </summary>
        [ExcludeFromCodeCoverage]
        protected virtual string GetUniqueIdentfier()
        {
            return Utilities.GetUniqueIdentifier();
        }

        /// <summary>
        /// The hash of the identifier is sent, never the raw value, and nothing is added when the
        /// identifier is blank.
        /// </summary>
        private void AddDeviceIDParameter(Dictionary<string, string> startAuthorisationAttemptParameters)
        {
            string deviceID = this.GetUniqueIdentfier();
            if (string.IsNullOrWhiteSpace(deviceID))
            {
                return; // No device ID available
            }

            startAuthorisationAttemptParameters.Add(
                "device_id",
                deviceID.GetMD5() // MD5 for GDPR
            );
        }

        /// <summary>
        /// Null options add nothing. Each option is sent only when it is set, and the culture is
        /// sent as its Name, for example "en-GB".
        /// </summary>
        private void AddStartAuthorisationAttemptOptionParameters(Dictionary<string, string> startAuthorisationAttemptParameters, OAuthOptions options)
        {
            if (options == null)
            {
                return;
            }

            if (options.Culture != null)
            {
                startAuthorisationAttemptParameters.Add("culture", options.Culture.Name);
            }

            if (!string.IsNullOrWhiteSpace(options.EmailAddress))
            {
                startAuthorisationAttemptParameters.Add("email", options.EmailAddress);
            }

            if (!string.IsNullOrWhiteSpace(options.TemplateName))
            {
                startAuthorisationAttemptParameters.Add("template_name", options.TemplateName);
            }

            if (!string.IsNullOrWhiteSpace(options.CAPTCHATheme))
            {
                startAuthorisationAttemptParameters.Add("captcha_theme", options.CAPTCHATheme);
            }

            if (!string.IsNullOrWhiteSpace(options.EmailTemplateName))
            {
                startAuthorisationAttemptParameters.Add("email_template_name", options.EmailTemplateName);
            }

            // The default mode Off is not sent. Any other mode is sent by its enum name.
            if (options.ForceCAPTCHADisplay != ForceCAPTCHADisplayMode.Off)
            {
                startAuthorisationAttemptParameters.Add("force_captcha_display", options.ForceCAPTCHADisplay.ToString());
            }
        }

        /// <summary>
        /// When the callback result says a credential must be requested, one is fetched with the
        /// authorisation code and stored. Otherwise the credential passed in is returned, and it
        /// must not be null. On the request path, options must be non-null because DeviceName is
        /// read from it.
        /// </summary>
        public async Task<ClientCredential> GetClientCredential(HttpClient httpClient, CancellationToken cancellationToken, FinalURLResult startAuthorisationCallbackResult, ClientCredential clientCredential, string clientID, OAuthOptions options)
        {
            const string SolviVanLogCategoryName = "Get Client Credential";

            try
            {
                // Arguments
                if (httpClient == null)
                {
                    throw new ArgumentNullException("httpClient");
                }

                if (startAuthorisationCallbackResult == null)
                {
                    throw new ArgumentNullException("startAuthorisationCallbackResult");
                }
                else if (startAuthorisationCallbackResult.AuthorisationCode == null)
                {
                    // This ArgumentNullException is converted to an OAuthArgumentException by the
                    // catch below.
                    throw new ArgumentNullException("startAuthorisationCallbackResult", "StartAuthorisationCallbackResult.AuthorisationCode is not set");
                }

                // Tidy up arguments
                clientID = this.SanitiseClientID(clientID);

                // Request client credential if one is required
                if (startAuthorisationCallbackResult.MustRequestClientCredential)
                {
                    this.Log(SolviVanLogCategoryName, LogLevel.Debug, "Client credential retrieval required - Sending request");

                    Dictionary<string, string> clientCredentialRetrievalParameters = new Dictionary<string, string>
                    {
                        { "code", startAuthorisationCallbackResult.AuthorisationCode.FromSecureString() },
                        { "format", OAuthConstants.GetClientCredentialFormat },
                        { "devicename", options.DeviceName },
                        { "password", string.Empty },
                        { "clientutctime", string.Empty }
                    };

                    SolviVanGetClientCredentialResponse getClientCredentialResponse;

                    // The existing credential, if there is one, authenticates this request; when
                    // it is null, SendHTTPRequest adds no Authorization header.
                    using (HttpResponseMessage response = await this.SendHTTPRequest(httpClient, cancellationToken, EndpointType.GetClientCredential, clientCredentialRetrievalParameters, HttpMethod.Post, clientID, clientCredential).ConfigureAwait(false))
                    {
                        getClientCredentialResponse = await response.ParseJSONResponse<SolviVanGetClientCredentialResponse>().ConfigureAwait(false);
                    }

                    SecureString clientCredentialSecretKey = getClientCredentialResponse.GetEmbeddedSecretKey();
                    SecureString instanceID = getClientCredentialResponse.GetInstanceID();

                    this.Log(SolviVanLogCategoryName, LogLevel.Debug, "New client credential obtained");

                    ClientCredential newClientCredential = new ClientCredential
                    {
                        Secret = clientCredentialSecretKey,
                        InstanceID = instanceID
                    };

                    // Store for future use
                    this._clientCredentialStorageOverride.Store(clientID, newClientCredential, options);

                    return newClientCredential;
                }
                else
                {
                    if (clientCredential == null)
                    {
                        throw new OAuthSecurityException("Existing client credential expected but not found");
                    }

                    this.Log(SolviVanLogCategoryName, LogLevel.Debug, "Client credential retrieval not required");
                    return clientCredential;
                }
            }
            catch (Exception exception)
            {
                throw this.ProcessThrownException(exception, SolviVanLogCategoryName);
            }
        }

        /// <summary>
        /// Returns whatever the store holds for the sanitised client ID, possibly null; unlike the
        /// token lookups, there is no expiry filtering here.
        /// </summary>
        public ClientCredential RetrieveExistingClientCredential(string clientID, OAuthOptions options)
        {
            try
            {
                clientID = this.SanitiseClientID(clientID);

                // Get existing client scope credential
                return this._clientCredentialStorageOverride.Read(clientID, options);
            }
            catch (Exception exception)
            {
                throw this.ProcessThrownException(exception, "Retrieve existing client credential");
            }
        }

        #endregion

        #endregion
    }
}
