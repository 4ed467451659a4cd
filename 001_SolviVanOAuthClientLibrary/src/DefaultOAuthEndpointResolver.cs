using System;
using System.Configuration;
using SolviVan.OAuthClientLibrary.Interfaces;

namespace SolviVan.OAuthClientLibrary
{
    /// <summary>
    /// Builds sign-on service URLs from a base address, an optional host prefix and an optional
    /// fixed redirect URI.
    /// </summary>
    public class DefaultOAuthEndpointResolver : IOAuthEndpointResolverOverride
    {
        public Uri BaseURI { get; set; }
        public string RegionPrefix { get; set; }
        public Uri RedirectURIOverride { get; set; }

        /// <summary>
        /// NOT TO BE USED IN YOUR LIBRARY.
        /// </summary>
        public DefaultOAuthEndpointResolver()
            :
            this(
                new Uri(ConfigurationManager.AppSettings["Endpoint.BaseURI"] ?? "https://signon.sso.staging.services.example/"),
                ConfigurationManager.AppSettings["Endpoint.RegionPrefix"] ?? "eu-",
                new Uri(ConfigurationManager.AppSettings["Endpoint.RedirectURIOverride"] ?? "https://signon.sso.staging.services.example/oauth/native")
            )
        { }

        /// <summary>
        /// MAIN CONSTRUCTOR:
        /// Creates a new instance of <see cref="DefaultOAuthEndpointResolver"/>.
        /// </summary>
        /// <param name="baseURI">The SSO Platform OAuth Authorisation Service.</param>
        /// <param name="regionPrefix">Prefixes the hostname. Do not include full stop.</param>
        /// <param name="redirectURIOverride"></param>
        public DefaultOAuthEndpointResolver(Uri baseURI, string regionPrefix = null, Uri redirectURIOverride = null)
        {
            if (baseURI == null)
                throw new ArgumentNullException("baseURI");

            BaseURI = baseURI;

            RegionPrefix = regionPrefix;

            RedirectURIOverride = redirectURIOverride;
        }

        /// <summary>
        /// See interface notes.
        /// </summary>
        /// <param name="endpointType"></param>
        /// <returns></returns>
        public virtual Uri ResolveEndpoint(EndpointType endpointType)
        {
            Uri overrideURI;
            if (HandleEndpointOverrides(endpointType, out overrideURI))
                return overrideURI;

            var endpoint = new UriBuilder(BaseURI);

            // The prefix is prepended to the host as is, e.g. "eu-" with host "signon.example"
            // gives "eu-signon.example"; it must carry its own separator.
            if (!String.IsNullOrWhiteSpace(RegionPrefix))
                endpoint.Host = RegionPrefix + endpoint.Host;

            // Setting Path replaces any path already in BaseURI.
            endpoint.Path = ResolveEndpointPath(endpointType);

            return endpoint.Uri;
        }

        /// <summary>
        /// Refactored into its own overridable method for unit testing purposes.
        /// </summary>
        /// <param name="endpointType"></param>
        /// <param name="overrideURI"></param>
        /// <returns></returns>
        protected virtual bool HandleEndpointOverrides(EndpointType endpointType, out Uri overrideURI)
        {
            overrideURI = null;

            // Only the native app redirect can be overridden; all other endpoints are always built
            // from BaseURI.
            if (endpointType == EndpointType.RedirectURI)
            {
                if (RedirectURIOverride != null)
                {
                    overrideURI = RedirectURIOverride;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Refactored into its own overridable method for unit testing purposes.
        /// </summary>
        /// <param name="endpointType"></param>
        /// <returns></returns>
        protected virtual string ResolveEndpointPath(EndpointType endpointType)
        {
            switch (endpointType)
            {
                case EndpointType.StartAuthorisationAttempt:
                    return "SSO/OAuthService/WebStartAuthorisationAttempt";
                case EndpointType.RedirectURI:
                    return "oauth/native";
                case EndpointType.GetClientCredential:
                    return "SSO/OAuthService/WebGetClientCredential";
                // The code exchange and the refresh grant share one path.
                case EndpointType.GetAccessToken:
                case EndpointType.RefreshAccessToken:
                    return "SSO/OAuthService/WebGetAccessToken";
                default:
                    // Any endpoint type not listed here throws.
                    throw new ArgumentOutOfRangeException("endpointType");
            }
        }
    }
}
