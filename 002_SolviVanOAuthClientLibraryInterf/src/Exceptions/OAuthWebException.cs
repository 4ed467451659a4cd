/*
 * Base exception for web errors, built from a format string or by wrapping an inner exception
 * whose message replaces a blank message.
 */
using System;
using System.Security.Permissions;
using System.Diagnostics.CodeAnalysis;

namespace SolviVan.OAuthClientLibrary.Interfaces.Exceptions
{
    [Serializable]
    public class OAuthWebException : OAuthException
    {
        public OAuthWebException(string message, params object[] parameters) : base(message, parameters)
        {
        }

        public OAuthWebException(Exception innerException, string message, params object[] parameters) : base(innerException, message, parameters)
        {
        }
    }
}
