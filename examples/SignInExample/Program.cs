/*
 * Obtains OAuth tokens from the command line in one of two modes chosen by the first argument.
 * Desktop mode gives OAuth a browser override that follows redirects over HTTP, then authorises
 * twice on the same instance. Server mode starts authorisation and, if the user must take part,
 * follows redirects until the final-URL helper recognises an address, which it hands to
 * EndAuthorise. The exit code is 2 for bad usage, 1 for an OAuthException and 0 for success, and
 * other exceptions propagate.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using SolviVan.OAuthClientLibrary.Extensions;
using SolviVan.OAuthClientLibrary.Interfaces;
using SolviVan.OAuthClientLibrary.Interfaces.Exceptions;

namespace SolviVan.OAuthClientLibrary.Examples
{
    /// <summary>
    /// Signs in through the library as a desktop app or as a server does, against the endpoints in
    /// App.config.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Mode, clientID and scope are all required, so "server abc" (two arguments) prints
            // usage and returns 2.
            if (args.Length < 3 || (args[0] != "desktop" && args[0] != "server"))
            {
                Console.Error.WriteLine("Usage: SignInExample.exe desktop|server <clientID> <scope> [storageLocation]");
                return 2;
            }

            var clientID = args[1];
            var scope = args[2];
            // The fourth argument is optional and becomes null when absent.
            var storageLocation = args.Length > 3 ? args[3] : null;
            Action<LogLevel, string> log = (level, message) => Console.WriteLine("[{0}] {1}", level, message);

            try
            {
                if (args[0] == "desktop")
                {
                    var oauth = new OAuth(new ConsoleWebBrowser(), log, persistentStorageLocation: storageLocation);
                    Print(oauth.AuthoriseSync(clientID, scope));

                    Console.WriteLine("Asking again, as on the app's next request:");
                    Print(oauth.AuthoriseSync(clientID, scope));
                }
                else
                {
                    var service = new OAuthClientService(log, persistentStorageLocation: storageLocation);
                    // Blocking on Result wraps failures in AggregateException, which the catch
                    // below unwraps.
                    var serverResult = service.StartAuthorise(clientID, scope).Result;
                    if (serverResult.UserInteractionIsRequired)
                    {
                        Console.WriteLine("Send the user to: {0}", serverResult.InitialURL);

                        // Plays the remote user's browser; a server reads the address that the
                        // user comes back to.
                        FinalURLResult finalURLResult = null;
                        // The lambda stores each check's result and returns true while it is null,
                        // so Browse keeps following redirects until an address is recognised. If
                        // the redirects run out first, finalURLResult is still null when it is
                        // passed on.
                        Browse(serverResult.InitialURL, url => (finalURLResult = serverResult.FinalURLHelper.CheckForFinalURL(url)) == null).Wait();

                        Print(service.EndAuthorise(clientID, scope, finalURLResult).Result);
                    }
                    else
                    {
                        Console.WriteLine("Stored tokens were enough, no user interaction");
                        Print(serverResult.AuthorisationResult);
                    }
                }

                return 0;
            }
            catch (Exception exception)
            {
                // Unwraps one level of AggregateException from Result or Wait and also accepts a
                // bare OAuthException; anything else is rethrown by throw with its stack intact.
                var oauthException = (exception as AggregateException)?.InnerException as OAuthException ?? exception as OAuthException;
                if (oauthException == null)
                    throw;

                Console.WriteLine("{0}: {1}", oauthException.GetType().Name, oauthException.Message);
                return 1;
            }
        }

        private static void Print(AuthorisationResult result)
        {
            // Converts the SecureString token to plain text so it can be printed.
            Console.WriteLine("Access token: {0}", result.AccessToken.RAWToken.FromSecureString());
            Console.WriteLine("Access token expiry: {0}", result.AccessToken.Expiry);
            Console.WriteLine("Authorisation expiry: {0}", result.AuthorisationExpiry);
        }

        /// <summary>
        /// Loads each address while navigate allows it, and goes on to the address that it
        /// redirects to.
        /// </summary>
        private static async Task Browse(Uri url, Func<Uri, bool> navigate)
        {
            // Automatic redirects are off so that each hop's Location is first passed to navigate
            // and only requested if it returns true.
            using (var httpClient = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
            {
                while (url != null && navigate(url))
                {
                    using (var response = await httpClient.GetAsync(url).ConfigureAwait(false))
                    {
                        // Location is null when the response is not a redirect, which ends the
                        // loop.
                        url = response.Headers.Location;
                    }
                }
            }
        }

        /// <summary>
        /// Stands in for the browser control that a desktop app hosts: it loads its pages in the
        /// background and asks the library about each address first.
        /// </summary>
        private class ConsoleWebBrowser : BaseOAuthWebBrowserOverride
        {
            protected override void OpenWebBrowser(Uri initialURL, OAuthOptions options)
            {
                // Task.Run lets OpenWebBrowser return at once while OnBeforeNavigateToURL decides
                // whether each address is loaded.
                Task.Run(() => Browse(initialURL, OnBeforeNavigateToURL));
            }

            /// <summary>
            /// No window is opened, so there is nothing to close.
            /// </summary>
            protected override void CloseWebBrowser(OAuthOptions options)
            {
            }
        }
    }
}
