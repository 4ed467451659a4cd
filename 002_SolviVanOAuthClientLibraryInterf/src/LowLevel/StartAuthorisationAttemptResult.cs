/*
 * Mutable outcome of StartAuthorisationAttempt: callback redirect URI, state, and interactive
 * authorisation URI.
 */
using System;
using System.Security;

namespace SolviVan.OAuthClientLibrary.Interfaces.LowLevel
{
    public class StartAuthorisationAttemptResult
    {
        public Uri CallbackRedirectURI;
        public string State;
        public Uri InteractiveAuthorisationUri;
    }
}
