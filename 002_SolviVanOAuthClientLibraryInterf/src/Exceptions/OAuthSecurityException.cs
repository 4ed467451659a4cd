/*
 * OAuth exception for security failures; the message is a format string filled from the
 * parameters.
 */
using System;
using System.Security.Permissions;
using System.Diagnostics.CodeAnalysis;

namespace SolviVan.OAuthClientLibrary.Interfaces.Exceptions
{
    [Serializable]
    public class OAuthSecurityException : OAuthException
    {
        public OAuthSecurityException(string message, params object[] parameters) : base(message, parameters)
        {
        }
    }
}
