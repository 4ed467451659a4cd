/*
 * Lets callers supply the endpoint URI for each step of the flow, named by EndpointType, including
 * the redirect URI.
 */
using System;
using System.Security;

namespace SolviVan.OAuthClientLibrary.Interfaces
{
    public enum EndpointType
    {
        StartAuthorisationAttempt,
        RedirectURI,
        GetClientCredential,
        GetAccessToken,
        RefreshAccessToken
    }

    public interface IOAuthEndpointResolverOverride
    {
        Uri ResolveEndpoint(EndpointType endpointType);
    }
}
