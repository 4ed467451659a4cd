/*
 * Decides whether a URI reached during authorisation is the final redirect and, if it is, pulls
 * out the authorisation code. CheckForFinalURL returns null for ordinary pages. It throws for
 * error pages, for server-reported errors and for a state mismatch. It returns a FinalURLResult
 * only for a callback that carries a code. The callback URI and expected state are fixed at
 * construction and also round-trip through ISerializable, so a helper can be saved and rebuilt
 * between steps.
 */
using System;
using System.Runtime.Serialization;
using System.Security;
using System.Web;
using SolviVan.OAuthClientLibrary.Extensions;
using SolviVan.OAuthClientLibrary.Interfaces;
using SolviVan.OAuthClientLibrary.Interfaces.Exceptions;

namespace SolviVan.OAuthClientLibrary
{
    /// <summary>
    /// Helper class to examine URLs and attempt to find final redirect URL with authorisation code.
    /// </summary>
    [Serializable]
    public class FinalURLHelper : IFinalURLHelper, ISerializable
    {
        private Uri _callbackURI;

        /// <summary>
        /// A blank expected state turns off the state check in CheckForFinalURL.
        /// </summary>
        private string _expectedState;

        public Uri CallbackUri
        {
            get
            {
                return _callbackURI;
            }
        }

        public string ExpectedState
        {
            get
            {
                return _expectedState;
            }
        }

        public FinalURLHelper(Uri callbackURI, string expectedState)
        {
            _callbackURI = callbackURI;
            _expectedState = expectedState;
        }

        public FinalURLResult CheckForFinalURL(Uri uri)
        {
            if (uri == null)
            {
                throw new ArgumentNullException(nameof(uri));
            }

            var isCallback = StringComparer.OrdinalIgnoreCase.Equals(uri.GetLeftPart(UriPartial.Path), _callbackURI.GetLeftPart(UriPartial.Path));
            // Callback matching wins; a URI counts as an error page only if it isn't the callback
            // and its absolute URI holds the error pattern at an index above zero.
            var isErrorPage = !isCallback && uri.AbsoluteUri.IndexOf(OAuthConstants.StartAuthorisationRedirectURIErrorPattern, StringComparison.OrdinalIgnoreCase) > 0;

            if (isCallback || isErrorPage)
            {
                // Redirect URI has been seen - validate we have the correct information
                if (string.IsNullOrWhiteSpace(uri.Query))
                {
                    // A callback without a query can't carry a code, so it fails with a more
                    // specific message than an error page does.
                    if (isCallback)
                    {
                        throw new OAuthSolviVanWebException("Redirect URI found without valid query string");
                    }
                    else
                    {
                        throw new OAuthSolviVanWebException("Authorisation error");
                    }
                }

                // ParseQueryString accepts the leading '?' of Uri.Query and URL-decodes the
                // values.
                var serverResponse = HttpUtility.ParseQueryString(uri.Query);
                var errorMessage = serverResponse[OAuthConstants.StartAuthorisationRedirectURIQueryKeyError];
                // A server-sent error is checked before state, for both callbacks and error pages,
                // and carries the error and its description.
                if (!string.IsNullOrWhiteSpace(errorMessage))
                {
                    var errorDescription = serverResponse[OAuthConstants.StartAuthorisationRedirectURIQueryKeyErrorDescription];
                    throw new OAuthSolviVanWebException("Authorisation error", errorMessage, errorDescription);
                }

                if (isCallback)
                {
                    var receivedState = serverResponse[OAuthConstants.StartAuthorisationRedirectURIQueryKeyState];
                    // The comparison is ordinal and case-sensitive, so a missing state (null) or
                    // "ABC" against "abc" both fail.
                    if (!string.IsNullOrWhiteSpace(_expectedState) && _expectedState != receivedState)
                    {
                        throw new OAuthSecurityException("Invalid state - Expected: {0}, Received: {1}", _expectedState, receivedState);
                    }

                    var code = serverResponse["code"];
                    if (!string.IsNullOrWhiteSpace(code))
                    {
                        bool credentialRequest = false;
                        // TryParse leaves false when the value is missing or isn't "true"/"false"
                        // (any case); "yes", for example, gives false.
                        bool.TryParse(serverResponse[OAuthConstants.StartAuthorisationRedirectURIQueryKeyRequestClientCredential], out credentialRequest);
                        return new FinalURLResult(code.ToSecureString(), credentialRequest);
                    }
                }

                // Reached by an error page with no error key, or by a callback with no code.
                throw new OAuthSolviVanWebException("Authorisation error");
            }

            // Null means this URI is neither the callback nor an error page.
            return null;
        }

        #region Serialisation

        /// <summary>
        /// The keys "callbackURI" and "state" must match those read by the serialisation
        /// constructor below.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("callbackURI", _callbackURI, typeof(Uri));
            info.AddValue("state", _expectedState, typeof(string));
        }

        public FinalURLHelper(SerializationInfo info, StreamingContext context)
        {
            _callbackURI = (Uri)info.GetValue("callbackURI", typeof(Uri));
            _expectedState = (string)info.GetValue("state", typeof(string));
        }

        #endregion
    }
}
