/*
 * Runs whole sign-ins against a SignOnServer started on a free local port, with a fresh client ID
 * and a temporary storage folder for each test instance; Dispose stops the server and removes the
 * folder. Desktop sign-ins go through OAuth with a TestWebBrowser, and server sign-ins go through
 * OAuthClientService in two steps. The tests check which stored tokens are reused, when the
 * browser opens, and how cancellations and service errors come out.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SolviVan.OAuthClientLibrary.Extensions;
using SolviVan.OAuthClientLibrary.Interfaces;
using SolviVan.OAuthClientLibrary.Interfaces.Exceptions;
using SolviVan.OAuthClientLibrary.Storage;
using SolviVan.OAuthClientLibrary.Stubs;
using Xunit;

namespace SolviVan.OAuthClientLibrary.Tests
{
    /// <summary>
    /// Signs in through OAuth and OAuthClientService against the sign-on stand-in.
    /// </summary>
    public class SignInTests : IDisposable
    {
        private const string Scope = "read";

        /// <summary>
        /// A new client ID per test keeps tokens from one test out of another. This matters because
        /// the in-memory access token storage is shared: clearing it through a fresh instance
        /// affects later Authorise calls.
        /// </summary>
        private readonly string _clientID = "sign-in-" + Guid.NewGuid().ToString("N");

        private readonly string _storageLocation = Path.Combine(Path.GetTempPath(), "oauth-sign-in-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Not readonly, because StartServer replaces the server in the middle of a test.
        /// </summary>
        private SignOnServer _server;

        private string _baseURI;

        public SignInTests()
        {
            StartServer();
        }

        public void Dispose()
        {
            _server.Stop();
            if (Directory.Exists(_storageLocation))
                Directory.Delete(_storageLocation, true);
        }

        private void StartServer()
        {
            // Binding to port 0 lets the system pick a free port. The listener is stopped again at
            // once so that SignOnServer can take that port.
            var portFinder = new TcpListener(IPAddress.Loopback, 0);
            portFinder.Start();
            _baseURI = string.Format("http://localhost:{0}/", ((IPEndPoint)portFinder.LocalEndpoint).Port);
            portFinder.Stop();

            _server = new SignOnServer(_baseURI);
            _server.Start();
        }

        private DefaultOAuthEndpointResolver Resolver()
        {
            // An empty prefix leaves the stub's host as it is, and the redirect URI is put on the
            // same base. Because _baseURI is read on each call, this follows a restarted server.
            return new DefaultOAuthEndpointResolver(new Uri(_baseURI), "", new Uri(_baseURI + "oauth/native"));
        }

        private Task<AuthorisationResult> Authorise(BaseOAuthWebBrowserOverride browser, OAuthOptions options = null, CancellationToken? cancellationToken = null)
        {
            // Each call builds a new OAuth that shares only the storage location with earlier
            // calls, so any reuse between calls comes from stored tokens.
            return new OAuth(browser, endpointResolverOverride: Resolver(), persistentStorageLocation: _storageLocation).Authorise(_clientID, Scope, options, cancellationToken);
        }

        private OAuthClientService Service()
        {
            return new OAuthClientService(endpointResolverOverride: Resolver(), persistentStorageLocation: _storageLocation);
        }

        private Token StoredRefreshToken()
        {
            // Reads with the same client ID and scope that Authorise uses; it gives null once the
            // stored token has been cleared, as checked after the server restart.
            return new PersistentOAuthRefreshTokenStorage(_storageLocation).Read(_clientID, Scope, "", null);
        }

        private static string Raw(AuthorisationResult result)
        {
            return result.AccessToken.RAWToken.FromSecureString();
        }

        [Fact]
        public async Task DesktopSignInStoresTheTokensAndTheClientCredential()
        {
            var browser = new TestWebBrowser();

            var result = await Authorise(browser);

            Assert.True(browser.Opened);
            Assert.NotNull(Raw(result));
            Assert.NotNull(StoredRefreshToken());
            // A client ID with no instance part makes the stub send cred=true, so the first
            // sign-in also gets and stores a client credential.
            Assert.NotNull(new PersistentOAuthClientCredentialStorage(_storageLocation).Read(_clientID, null).Secret);
        }

        [Fact]
        public async Task ASecondAuthoriseReusesTheStoredAccessToken()
        {
            var first = await Authorise(new TestWebBrowser());
            var browser = new TestWebBrowser();

            var second = await Authorise(browser);

            // The stored access token is reused, so the browser is never opened and the same raw
            // token comes back.
            Assert.False(browser.Opened);
            Assert.Equal(Raw(first), Raw(second));
        }

        [Fact]
        public async Task WithNoAccessTokenTheRefreshTokenIsUsedUntilTheServiceRefusesIt()
        {
            var first = await Authorise(new TestWebBrowser());
            // Only access tokens are cleared. The next Authorise must therefore use the stored
            // refresh token, and the stub issues a new random access token for it.
            new InMemoryOAuthAccessTokenStorage().Clear(_clientID, Scope, "");
            var browser = new TestWebBrowser();

            var refreshed = await Authorise(browser);

            Assert.False(browser.Opened);
            Assert.NotEqual(Raw(first), Raw(refreshed));

            // A new service never issued the stored refresh token or client credential.
            new InMemoryOAuthAccessTokenStorage().Clear(_clientID, Scope, "");
            // The restarted server has empty state and a new port, so it rejects the stored client
            // credential. With user interaction suppressed, this throws and the stored refresh
            // token is dropped.
            _server.Stop();
            StartServer();

            await Assert.ThrowsAsync<OAuthUserInteractionSuppressedException>(() => Authorise(browser, new OAuthOptions { SupressUserInteraction = true }));
            Assert.Null(StoredRefreshToken());

            // Without suppression, the sign-in falls back to the browser; this is the first time
            // this browser instance is opened.
            await Authorise(browser);
            Assert.True(browser.Opened);
        }

        [Fact]
        public async Task ServerSignInRunsInTwoStepsAndThenFindsTheStoredTokens()
        {
            var service = Service();

            var start = await service.StartAuthorise(_clientID, Scope);
            Assert.True(start.UserInteractionIsRequired);

            IFinalURLHelper finalURLHelper;
            using (var stream = new MemoryStream())
            {
                // A round trip through BinaryFormatter checks that the FinalURLHelper from the
                // first step can be kept between the two steps. The restored copy is then the one
                // that checks the URLs.
                new BinaryFormatter().Serialize(stream, start.FinalURLHelper);
                stream.Position = 0;
                finalURLHelper = (IFinalURLHelper)new BinaryFormatter().Deserialize(stream);
            }

            FinalURLResult finalURLResult = null;
            // Browse keeps fetching and following the stub's redirects while CheckForFinalURL
            // gives null. It stops at the callback address without fetching it, leaving its result
            // in finalURLResult.
            await TestWebBrowser.Browse(start.InitialURL, url => (finalURLResult = finalURLHelper.CheckForFinalURL(url)) == null);
            var result = await service.EndAuthorise(_clientID, Scope, finalURLResult);

            var later = await service.StartAuthorise(_clientID, Scope);
            // The stored tokens from EndAuthorise are found, so no user interaction is asked for
            // and the same access token is returned.
            Assert.False(later.UserInteractionIsRequired);
            Assert.Equal(Raw(result), Raw(later.AuthorisationResult));
        }

        [Fact]
        public async Task SuppressedUserInteractionWithNothingStoredThrows()
        {
            var browser = new TestWebBrowser();

            await Assert.ThrowsAsync<OAuthUserInteractionSuppressedException>(() => Authorise(browser, new OAuthOptions { SupressUserInteraction = true }));
            Assert.False(browser.Opened);
        }

        [Fact]
        public async Task TheUserCancellingOnTheSignInPageIsACancellationByTheUser()
        {
            // The code in the callback the stub redirects to is swapped for error parameters, as
            // if the user had refused on the sign-in page.
            var browser = new TestWebBrowser(url => Regex.Replace(url, "code=[^&]+", "error=access_denied&error_description=user_cancelled"));

            var exception = await Assert.ThrowsAsync<OAuthCancelledException>(() => Authorise(browser));

            Assert.True(exception.CancelledByUser);
        }

        [Fact]
        public async Task ACancelledTokenCancelsOnTheDesktopAndOnTheServer()
        {
            // A token that is already cancelled gives CancelledByUser false, unlike the user
            // refusing.
            var exception = await Assert.ThrowsAsync<OAuthCancelledException>(() => Authorise(new TestWebBrowser(), cancellationToken: new CancellationToken(true)));

            Assert.False(exception.CancelledByUser);
            await Assert.ThrowsAsync<OAuthCancelledException>(() => Service().StartAuthorise(_clientID, Scope, cancellationToken: new CancellationToken(true)));
        }

        [Fact]
        public async Task TheAppCancellingAsTheUserClosesTheWindowEndsTheSignIn()
        {
            using (var cancellation = new CancellationTokenSource())
            {
                var signIn = Task.Run(() => Authorise(new ClosedWebBrowser(cancellation), cancellationToken: cancellation.Token));

                // The sign-in must finish within 10 seconds, so a hang fails the test instead of
                // blocking it.
                Assert.Same(signIn, await Task.WhenAny(signIn, Task.Delay(10000)));
                await Assert.ThrowsAsync<OAuthCancelledException>(() => signIn);
            }
        }

        [Fact]
        public async Task ACodeThatTheServiceNeverIssuedGivesItsError()
        {
            // A code the stub never issued gets its invalid_grant answer, which comes back as the
            // exception's Error.
            var browser = new TestWebBrowser(url => Regex.Replace(url, "code=[^&]+", "code=never-issued"));

            var exception = await Assert.ThrowsAsync<OAuthSolviVanWebException>(() => Authorise(browser));

            Assert.Equal("invalid_grant", exception.Error);
        }

        /// <summary>
        /// A window that the user closes as it opens, while the app cancels the sign-in on another
        /// thread.
        /// </summary>
        private class ClosedWebBrowser : BaseOAuthWebBrowserOverride
        {
            private readonly CancellationTokenSource _cancellation;

            public ClosedWebBrowser(CancellationTokenSource cancellation)
            {
                _cancellation = cancellation;
            }

            /// <summary>
            /// The app's cancellation is requested on another thread first. After a 200 ms pause,
            /// the window reports being closed, so both reach the sign-in close together; the test
            /// only needs it to end cancelled.
            /// </summary>
            protected override void OpenWebBrowser(Uri initialURL, OAuthOptions options)
            {
                Task.Run(() => _cancellation.Cancel());
                SpinWait.SpinUntil(() => _cancellation.IsCancellationRequested);
                Thread.Sleep(200);
                CancelExisting();
            }

            /// <summary>
            /// There is no window to close.
            /// </summary>
            protected override void CloseWebBrowser(OAuthOptions options)
            {
            }
        }
    }
}
