/*
 * Checks that DefaultOAuthEndpointResolver builds each endpoint URI from a base URI and a prefix,
 * and that a redirect URI override changes only the redirect endpoint. GetAccessToken and
 * RefreshAccessToken both resolve to the same WebGetAccessToken address.
 */
using System;
using SolviVan.OAuthClientLibrary.Interfaces;
using Xunit;

namespace SolviVan.OAuthClientLibrary.Tests
{
    public class DefaultOAuthEndpointResolverTests
    {
        [Theory]
        [InlineData(EndpointType.StartAuthorisationAttempt, "https://eu-signon.example/SSO/OAuthService/WebStartAuthorisationAttempt")]
        [InlineData(EndpointType.RedirectURI, "https://eu-signon.example/oauth/native")]
        [InlineData(EndpointType.GetClientCredential, "https://eu-signon.example/SSO/OAuthService/WebGetClientCredential")]
        [InlineData(EndpointType.GetAccessToken, "https://eu-signon.example/SSO/OAuthService/WebGetAccessToken")]
        [InlineData(EndpointType.RefreshAccessToken, "https://eu-signon.example/SSO/OAuthService/WebGetAccessToken")]
        public void EachEndpointIsBuiltFromTheBaseURIAndThePrefix(EndpointType endpointType, string expected)
        {
            // The prefix goes in front of the host name, so the base "signon.example" with "eu-"
            // gives "eu-signon.example", and each endpoint's path is added to that host.
            var resolver = new DefaultOAuthEndpointResolver(new Uri("https://signon.example/"), "eu-");

            Assert.Equal(new Uri(expected), resolver.ResolveEndpoint(endpointType));
        }

        [Fact]
        public void TheRedirectURIOverrideReplacesOnlyTheRedirectURI()
        {
            // A null prefix leaves the host as given, as the GetAccessToken assertion shows. Only
            // the redirect endpoint takes the override.
            var resolver = new DefaultOAuthEndpointResolver(new Uri("https://signon.example/"), null, new Uri("http://localhost:8765/callback"));

            Assert.Equal(new Uri("http://localhost:8765/callback"), resolver.ResolveEndpoint(EndpointType.RedirectURI));
            Assert.Equal(new Uri("https://signon.example/SSO/OAuthService/WebGetAccessToken"), resolver.ResolveEndpoint(EndpointType.GetAccessToken));
        }
    }
}
