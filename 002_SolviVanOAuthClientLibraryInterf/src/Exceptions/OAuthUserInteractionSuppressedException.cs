/*
 * OAuth exception for suppressed user interaction; its message is formatted from the given
 * parameters, as in the base type.
 */
using System;
using System.Security.Permissions;
using System.Diagnostics.CodeAnalysis;

namespace SolviVan.OAuthClientLibrary.Interfaces.Exceptions
{
    [Serializable]
    public class OAuthUserInteractionSuppressedException : OAuthException
    {
        public OAuthUserInteractionSuppressedException(string message, params object[] parameters) : base(message, parameters)
        {
        }
    }
}
