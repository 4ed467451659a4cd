/*
 * Plays the browser for OAuth sign-ins. When opened, it walks the chain of sign-in addresses on a
 * background task, using an HttpClient that does not follow redirects by itself. Each address,
 * after rewriting, goes to OnBeforeNavigateToURL, and that result decides whether the walk goes
 * on.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using SolviVan.OAuthClientLibrary.Interfaces;

namespace SolviVan.OAuthClientLibrary.Tests
{
    /// <summary>
    /// Plays the browser control that a desktop app hosts, following redirects; rewrite changes
    /// each address before the library sees it.
    /// </summary>
    public class TestWebBrowser : BaseOAuthWebBrowserOverride
    {
        private readonly Func<string, string> _rewrite;

        public bool Opened { get; private set; }

        public TestWebBrowser(Func<string, string> rewrite = null)
        {
            // With no rewrite given, each address passes through unchanged.
            _rewrite = rewrite ?? (url => url);
        }

        protected override void OpenWebBrowser(Uri initialURL, OAuthOptions options)
        {
            Opened = true;
            // The walk runs on its own task so that OpenWebBrowser returns at once; Opened is kept
            // for tests that check whether a sign-in needed the browser.
            Task.Run(() => Browse(initialURL, url => OnBeforeNavigateToURL(new Uri(_rewrite(url.AbsoluteUri)))));
        }

        protected override void CloseWebBrowser(OAuthOptions options)
        {
        }

        public static async Task Browse(Uri url, Func<Uri, bool> navigate)
        {
            using (var httpClient = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
            {
                // navigate sees each address before it is fetched; false stops without fetching.
                // The walk also ends when a response carries no Location header, such as a 404 or
                // a plain page.
                while (url != null && navigate(url))
                {
                    using (var response = await httpClient.GetAsync(url).ConfigureAwait(false))
                    {
                        url = response.Headers.Location;
                    }
                }
            }
        }
    }
}
