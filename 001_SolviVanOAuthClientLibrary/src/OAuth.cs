/*
 * Runs an OAuth 2 authorisation for a client ID and scope by combining a low-level API with a web
 * browser abstraction. Authorise first tries a stored access token, then a stored refresh token,
 * and only then runs the interactive flow: start an attempt, show the browser, obtain a client
 * credential, and exchange the authorisation code for an access token. A static keyed async lock
 * makes concurrent calls for the same client, scope and storage partition run one at a time. Every
 * exception raised inside Authorise passes through the low-level API before it reaches the caller.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using SolviVan.OAuthClientLibrary.AsyncHelpers;
using SolviVan.OAuthClientLibrary.Extensions;
using SolviVan.OAuthClientLibrary.Interfaces;
using SolviVan.OAuthClientLibrary.Interfaces.Exceptions;
using SolviVan.OAuthClientLibrary.Interfaces.LowLevel;
using SolviVan.OAuthClientLibrary.LowLevel;

namespace SolviVan.OAuthClientLibrary
{
    /// <summary>
    /// Allows easier communication with an OAuth 2 server from .Net client applications.
    /// </summary>
    public class OAuth : IOAuth
    {
        /// <summary>
        /// Used only by PerformUserInteraction, to show the interactive authorisation URI and
        /// return the result read from the final URL.
        /// </summary>
        private readonly IOAuthWebBrowserOverride _webBrowserOverride;
        /// <summary>
        /// Handles all sanitising, storage lookups, HTTP calls, logging and exception mapping; this
        /// class only decides the order of those calls.
        /// </summary>
        private readonly IOAuthLowLevel _lowLevelAPI;
        /// <summary>
        /// Initialises a new instance of the <see cref="T:SolviVan.OAuthClientLibrary.OAuth"/> class.
        /// </summary>
        /// <param name="webBrowserOverride">Web browser override.</param>
        /// <param name="loggingOverride">Logging override.</param>
        /// <param name="endpointResolverOverride">Endpoint resolver override.</param>
        /// <param name="accessTokenStorageOverride">Access token storage override.</param>
        /// <param name="refreshTokenStorageOverride">Refresh token storage override.</param>
        /// <param name="clientCredentialStorageOverride">Client credential storage override</param>
        /// <param name="persistentStorageLocation">Persistent storage location.</param>
        /// <param name="httpClientHandler">HTTP client handler.</param>
        public OAuth(
            IOAuthWebBrowserOverride webBrowserOverride,
            Action<LogLevel, string> loggingOverride = null,
            IOAuthEndpointResolverOverride endpointResolverOverride = null,
            IOAuthAccessTokenStorageOverride accessTokenStorageOverride = null,
            IOAuthRefreshTokenStorageOverride refreshTokenStorageOverride = null,
            IOAuthClientCredentialStorageOverride clientCredentialStorageOverride = null,
            string persistentStorageLocation = null,
            HttpClientHandler httpClientHandler = null)
            : this(
                webBrowserOverride,
                new OAuthLowLevel(
                    loggingOverride,
                    endpointResolverOverride,
                    accessTokenStorageOverride,
                    refreshTokenStorageOverride,
                    clientCredentialStorageOverride,
                    persistentStorageLocation, 
                    httpClientHandler))
        {
        }

        /// <summary>
        /// Initialises a new instance of the <see cref="T:SolviVan.OAuthClientLibrary.OAuth"/> class.
        /// </summary>
        /// <param name="webBrowserOverride">Web browser override.</param>
        /// <param name="lowLevelAPI">Low level API override.</param>
        public OAuth(
            IOAuthWebBrowserOverride webBrowserOverride,
            IOAuthLowLevel lowLevelAPI)
        {
            // Both constructors end here. The public convenience constructor always passes a new
            // OAuthLowLevel, so the lowLevelAPI check can only fail when this constructor is
            // called directly.
            if (webBrowserOverride == null)
                throw new ArgumentNullException(nameof(webBrowserOverride));

            if (lowLevelAPI == null)
                throw new ArgumentNullException(nameof(lowLevelAPI));

            _webBrowserOverride = webBrowserOverride;
            _lowLevelAPI = lowLevelAPI;
        }

        /// <summary>
        /// Authorises the specified client with the specified scope.
        /// </summary>
        /// <returns>The authorisation result.</returns>
        /// <param name="clientID">Client ID.</param>
        /// <param name="scope">Scope.</param>
        /// <param name="options">Options.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        public virtual async Task<AuthorisationResult> Authorise(
            string clientID,
            string scope,
            OAuthOptions options = null,
            CancellationToken? cancellationToken = null)
        {
            // The try covers the lock wait and the cancellation as well. Any failure from any
            // step, including a cancelled wait, is handed to ProcessThrownException.
            try
            {
                // A null options or token becomes the default, so the code below can read options
                // members and call cancellationToken.Value without null checks.
                options = options ?? new OAuthOptions();
                cancellationToken = cancellationToken ?? CancellationToken.None;

                // Sanitising happens before the lock key is built, so the lock and every storage
                // lookup use the same normalised values.
                clientID = _lowLevelAPI.SanitiseClientID(clientID);
                scope = _lowLevelAPI.SanitiseScope(scope);
                var storagePartition = _lowLevelAPI.SanitiseStoragePartition(options.StoragePartition);

                _lowLevelAPI.Log(LogLevel.Info,
                    "Starting authorisation: Client ID = {0}, Scope = {1}, Storage Partition = {2}, Force User Interaction = {3}",
                            clientID, scope, storagePartition, options.ForceUserInteraction ? "Yes" : "No");

                // For example, client ID "abc", scope "read" and partition "p1" give the key
                // "abc:read:p1". Calls that differ in any of the three parts do not block each
                // other.
                var key = clientID + ":" + scope + ":" + storagePartition;
                // The lock is held across stored-token checks, network calls and the browser
                // session. A second caller with the same key waits until the first releases it,
                // then runs the stored-token checks itself. The wait is bound to the caller's
                // cancellation token.
                using (await _keyedAsyncLock.LockAsync(key).WithCancellation(cancellationToken.Value).ConfigureAwait(false))
                {
                    Token accessToken = null;
                    Token refreshToken = null;

                    // When ForceUserInteraction is set, both lookups are skipped. refreshToken
                    // then stays null, so the refresh branch below is skipped too and the flow
                    // goes straight to the browser.
                    if (!options.ForceUserInteraction)
                    {
                        accessToken = _lowLevelAPI.RetrieveExistingAccessToken(
                                    clientID: clientID,
                                    scope: scope,
                                    storagePartition: storagePartition,
                                    options: options);

                        refreshToken = _lowLevelAPI.RetrieveExistingRefreshToken(
                                    clientID: clientID,
                                    scope: scope,
                                    storagePartition: storagePartition,
                                    options: options);

                        // A stored access token ends the call at once. It is returned with
                        // whatever refresh token was found, which may be null, and no HTTP client
                        // is created.
                        if (accessToken != null)
                        {
                            _lowLevelAPI.Log(LogLevel.Info,
                                "Existing access token retrieved: Access Token Expiry = {0}, Refresh Token Expiry = {1}",
                                        accessToken.Expiry, refreshToken != null ? refreshToken.Expiry.ToString() : "None");

                            return new AuthorisationResult(
                                accessToken: accessToken,
                                refreshToken: refreshToken);
                        }
                        else if (refreshToken != null)
                        {
                            // With only a refresh token, the code falls through and tries the
                            // refresh below.
                            _lowLevelAPI.Log(LogLevel.Info,
                                "Existing refresh token retrieved");
                        }
                    }

                    // One HTTP client serves the refresh, start, credential and token-exchange
                    // requests of this call, and it is disposed when the block exits by return or
                    // by throw.
                    using (var httpClient = _lowLevelAPI.CreateHTTPClient(options))
                    {
                        // The client credential is looked up even when user interaction is forced,
                        // because the start, credential and token-exchange steps all take it.
                        var clientCredential = _lowLevelAPI.RetrieveExistingClientCredential(
                            clientID: clientID,
                            options: options);

                        if (clientCredential != null)
                        {
                            _lowLevelAPI.Log(LogLevel.Info,
                                "Existing client credential retrieved");
                        }

                        if (!options.ForceUserInteraction && 
                            refreshToken != null)
                        {
                            var accessTokenRefreshResult = await _lowLevelAPI.RefreshAccessToken(
                                httpClient: httpClient,
                                cancellationToken: cancellationToken.Value,
                                refreshToken: refreshToken,
                                clientID: clientID,
                                scope: scope,
                                clientCredential: clientCredential,
                                storagePartition: storagePartition,
                                options: options).ConfigureAwait(false);

                            // A null refresh result is not an error: the code goes on to
                            // interactive authorisation instead.
                            if (accessTokenRefreshResult != null)
                            {
                                return accessTokenRefreshResult;
                            }
                        }

                        _lowLevelAPI.Log(LogLevel.Info,
                            "User interaction required for authorisation");

                        // With SupressUserInteraction set, the call fails rather than opening a
                        // browser. The exception still passes through the catch below.
                        if (options.SupressUserInteraction)
                        {
                            _lowLevelAPI.Log(LogLevel.Info,
                                "User interaction suppressed, throwing exception");

                            throw new OAuthUserInteractionSuppressedException(
                                    "User interaction suppressed");
                        }

                        // The result supplies the interactive URI, the callback redirect URI and
                        // the expected state used by the later steps.
                        var startAuthorisationAttemptResult = await _lowLevelAPI.StartAuthorisationAttempt(
                            httpClient: httpClient,
                            cancellationToken: cancellationToken.Value,
                            clientID: clientID,
                            scope: scope,
                            clientCredential: clientCredential,
                            options: options).ConfigureAwait(false);

                        var finalURLResult = await PerformUserInteraction(
                            cancellationToken: cancellationToken.Value,
                            startAuthorisationAttemptResult: startAuthorisationAttemptResult,
                            options: options).ConfigureAwait(false);

                        // The credential passed in may be replaced by the one returned here, and
                        // the returned value is the one used for the token exchange.
                        clientCredential = await _lowLevelAPI.GetClientCredential(
                            httpClient: httpClient,
                            cancellationToken: cancellationToken.Value,
                            startAuthorisationCallbackResult: finalURLResult,
                            clientCredential: clientCredential,
                            clientID: clientID,
                            options: options).ConfigureAwait(false);

                        // The code exchange reuses the callback redirect URI from the start
                        // attempt together with the code taken from the browser's final URL.
                        return await _lowLevelAPI.GetAccessToken(
                            httpClient: httpClient,
                            cancellationToken: cancellationToken.Value,
                            authorisationCode: finalURLResult.AuthorisationCode,
                            callbackRedirectURI: startAuthorisationAttemptResult.CallbackRedirectURI,
                            clientID: clientID,
                            scope: scope,
                            clientCredential: clientCredential,
                            storagePartition: storagePartition,
                            options: options).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception e)
            {
                // The low-level API decides which exception the caller finally sees.
                throw _lowLevelAPI.ProcessThrownException(e);
            }
        }

        /// <summary>
        /// Static, so all OAuth instances in the process share one lock table, even instances built
        /// with different low-level APIs.
        /// </summary>
        private static readonly KeyedAsyncLock<string> _keyedAsyncLock = new KeyedAsyncLock<string>();

        /// <summary>
        /// Authorises the specified client with the specified scope synchronously.
        /// </summary>
        /// <returns>The authorisation result.</returns>
        /// <param name="clientID">Client ID.</param>
        /// <param name="scope">Scope.</param>
        /// <param name="options">Options.</param>
        public virtual AuthorisationResult AuthoriseSync(
            string clientID,
            string scope,
            OAuthOptions options = null)
        {
            // Blocks the calling thread until Authorise completes. Because Task.Result is used,
            // failures arrive wrapped in an AggregateException, and the call cannot be cancelled.
            return Authorise(
                clientID: clientID,
                scope: scope,
                options: options).Result;
        }

        /// <summary>
        /// Performs the user interaction.
        /// </summary>
        /// <returns>The final URL result.</returns>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <param name="startAuthorisationAttemptResult">Start authorisation attempt result.</param>
        /// <param name="options">Options.</param>
        private async Task<FinalURLResult> PerformUserInteraction(
            CancellationToken cancellationToken,
            StartAuthorisationAttemptResult startAuthorisationAttemptResult,
            OAuthOptions options)
        {
            // Labels every log entry written by this method.
            var functionName = "User Interaction";

            _lowLevelAPI.Log(functionName, LogLevel.Info,
                                "Validating initial interactive authorisation URI");

            // Carries the callback URI and expected state, so the browser override can recognise
            // the redirect that ends the interaction.
            var finalURLHelper = new FinalURLHelper(
                callbackURI: startAuthorisationAttemptResult.CallbackRedirectURI,
                expectedState: startAuthorisationAttemptResult.State);

            // Called on the initial URI before the browser starts, and its return value is
            // ignored; it is made only for the checks it performs.
            finalURLHelper.CheckForFinalURL(startAuthorisationAttemptResult.InteractiveAuthorisationUri);

            _lowLevelAPI.Log(functionName, LogLevel.Info,
                    "Starting web browser");

            // The browser override receives the same cancellation token, so cancelling the call
            // can end the interaction.
            var finalURLResult = await _webBrowserOverride.Start(
                initialURL: startAuthorisationAttemptResult.InteractiveAuthorisationUri,
                finalURLHelper: finalURLHelper,
                options: options,
                cancellationToken: cancellationToken).ConfigureAwait(false);

            // A missing result or a result with no authorisation code stops the flow, because the
            // token exchange needs that code.
            if (finalURLResult == null || finalURLResult.AuthorisationCode == null)
            {
                throw new OAuthException("Invalid start authorisation callback result");
            }

            // Only logged here; GetClientCredential receives the whole result and acts on this
            // flag.
            _lowLevelAPI.Log(functionName, LogLevel.Info,
                "Callback result received: Must Request Client Credential = {0}",
                            finalURLResult.MustRequestClientCredential);

            return finalURLResult;
        }
    }
}
