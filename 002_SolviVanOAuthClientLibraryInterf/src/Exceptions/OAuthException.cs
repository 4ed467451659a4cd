/*
 * Base of the library's OAuth exceptions; every message passes through string.Format, so literal
 * braces must be doubled.
 */
using System;
using System.Security.Permissions;
using System.Diagnostics.CodeAnalysis;

namespace SolviVan.OAuthClientLibrary.Interfaces.Exceptions
{
    [Serializable]
    public class OAuthException : Exception
    {
        public OAuthException(string message, params object[] parameters) : base(string.Format(message, parameters))
        {
        }

        /// <summary>
        /// A null, empty or whitespace message takes the inner exception's message and ignores the
        /// parameters.
        /// </summary>
        public OAuthException(Exception innerException, string message = null, params object[] parameters) : base(string.IsNullOrWhiteSpace(message) ? innerException.Message : string.Format(message, parameters), innerException)
        {
        }
    }
}
