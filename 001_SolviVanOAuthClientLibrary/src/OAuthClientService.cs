using SolviVan.OAuthClientLibrary.Interfaces;
using SolviVan.OAuthClientLibrary.Interfaces.LowLevel;
using SolviVan.OAuthClientLibrary.LowLevel;
using SolviVan.OAuthClientLibrary.UserInteraction;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace SolviVan.OAuthClientLibrary
{
    /// <summary>
    /// Splits OAuth authorisation into a start call and an end call so that a server can show the
    /// sign-on page to a remote user between the two.
    /// </summary>
    public class OAuthClientService : IOAuthClientService
    {
        private readonly IOAuthLowLevel _lowLevelAPI;

        /// <summary>
        /// MAIN CONSTRUCTOR:
        /// Initializes a new <see cref="OAuthClientService"/>.
        /// <remarks>This constructor is overloadable for customisation and unit testing</remarks>
        /// </summary>
        /// <param name="loggingOverride"></param>
        /// <param name="endpointResolverOverride"></param>
        /// <param name="accessTokenStorageOverride"></param>
        /// <param name="refreshTokenStorageOverride"></param>
        /// <param name="clientCredentialStorageOverride"></param>
        /// <param name="persistentStorageLocation"></param>
        public OAuthClientService(Action<LogLevel, string> loggingOverride = null, IOAuthEndpointResolverOverride endpointResolverOverride = null, IOAuthAccessTokenStorageOverride accessTokenStorageOverride = null, IOAuthRefreshTokenStorageOverride refreshTokenStorageOverride = null, IOAuthClientCredentialStorageOverride clientCredentialStorageOverride = null, string persistentStorageLocation = null, HttpClientHandler httpClientHandler = null)
            :
            this(new OAuthLowLevel(loggingOverride, endpointResolverOverride, accessTokenStorageOverride, refreshTokenStorageOverride, clientCredentialStorageOverride, persistentStorageLocation, httpClientHandler))
        { }

        /// <summary>
        /// ALTERNATIVE CONSTRUCTOR:
        /// Initializes a new <see cref="OAuthClientService"/>.
        /// </summary>
        /// <remarks>This constructor is useful for unit testing.</remarks>
        /// <param name="lowLevelAPI"></param>
        public OAuthClientService(IOAuthLowLevel lowLevelAPI)
        {
            _lowLevelAPI = lowLevelAPI;
        }

        /// <summary>
        /// Creates an instance of <see cref="OAuth"/>. This virtual method can be overriden to change the instance
        /// returned or constructor arguments.
        /// </summary>
        /// <returns></returns>
        [ExcludeFromCodeCoverage]
        protected virtual IOAuth CreateOAuthAPI(ServerWebBrowserOverride browserOverride)
        {
            return new OAuth(browserOverride, _lowLevelAPI);
        }

        /// <summary>
        /// Creates an instanc of <see cref="ServerWebBrowserOverride"/>. This virtual method can be overriden to change
        /// the instance returned without changing the constructor arguments.
        /// </summary>
        /// <param name="finalURLResult"></param>
        /// <returns></returns>
        [ExcludeFromCodeCoverage]
        protected virtual ServerWebBrowserOverride CreateWebBrowserOverride(FinalURLResult finalURLResult = null)
        {
            return new ServerWebBrowserOverride(finalURLResult);
        }

        /// <summary>
        /// See interface notes.
        /// </summary>
        /// <param name="clientID"></param>
        /// <param name="scope"></param>
        /// <param name="options"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task<ServerAuthorisationResult> StartAuthorise(string clientID, string scope, OAuthOptions options = null, CancellationToken? cancellationToken = null)
        {
            var result = new ServerAuthorisationResult();

            // A fresh browser override is made per call; it records the URL the flow wanted to
            // open so the caller can show it elsewhere.
            var browserOverride = CreateWebBrowserOverride();

            var api = CreateOAuthAPI(browserOverride);

            try
            {
                // If tokens are already stored, or no user interaction is needed, this completes
                // and the result carries the authorisation result only.
                result.AuthorisationResult = await api.Authorise(clientID, scope, options, cancellationToken).ConfigureAwait(false);
            }
            catch (Interfaces.Exceptions.OAuthRemoteUserInteractionRequiredException)
            {
                // The interaction-required exception ends the first step; its URLs are handed back
                // so the caller can drive the sign-on page and later pass the outcome to
                // EndAuthorise.
                result.InitialURL = browserOverride.InitialURL;
                result.FinalURLHelper = browserOverride.FinalURLHelper;
            }

            return result;
        }

        /// <summary>
        /// See interface notes.
        /// </summary>
        /// <param name="clientID"></param>
        /// <param name="scope"></param>
        /// <param name="finalURLresult"></param>
        /// <param name="options"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task<AuthorisationResult> EndAuthorise(string clientID, string scope, FinalURLResult finalURLresult, OAuthOptions options = null, CancellationToken? cancellationToken = null)
        {
            // The override is seeded with the final URL result from the first step, so the same
            // Authorise call can finish without a browser.
            var browserOverride = CreateWebBrowserOverride(finalURLresult);
            var api = CreateOAuthAPI(browserOverride);

            // clientID, scope and options should match those given to StartAuthorise, otherwise
            // the flow resumes against different stored state.
            return await api.Authorise(clientID, scope, options, cancellationToken).ConfigureAwait(false);
        }
    }
}
