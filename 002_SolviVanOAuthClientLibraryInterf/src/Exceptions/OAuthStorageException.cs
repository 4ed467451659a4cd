/*
 * OAuth exception for storage failures, built from a format string or by wrapping an inner
 * exception, whose message is used when none is given.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Security.Permissions;

namespace SolviVan.OAuthClientLibrary.Interfaces.Exceptions
{
    [Serializable]
    public class OAuthStorageException : OAuthException
    {
        public OAuthStorageException(string message, params object[] parameters) : base(message, parameters)
        {
        }

        public OAuthStorageException(Exception innerException, string message = null, params object[] parameters) : base(innerException, message, parameters)
        {
        }
    }
}
