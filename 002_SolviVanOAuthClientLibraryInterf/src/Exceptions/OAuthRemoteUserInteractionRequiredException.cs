/*
 * Thrown when remote user interaction is required; it carries a fixed message and also implements
 * IOAuthNotLoggedException.
 */
using System;
using System.Security.Permissions;
using System.Diagnostics.CodeAnalysis;

namespace SolviVan.OAuthClientLibrary.Interfaces.Exceptions
{
    [Serializable]
    public class OAuthRemoteUserInteractionRequiredException : OAuthException, IOAuthNotLoggedException
    {
        public OAuthRemoteUserInteractionRequiredException() : base("Remote User Interaction Required")
        {
        }
    }
}
