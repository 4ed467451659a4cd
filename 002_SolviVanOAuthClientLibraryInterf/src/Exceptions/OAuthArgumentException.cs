/*
 * Wraps an ArgumentException as an OAuth exception that reuses its message, and exposes the
 * wrapped argument's parameter name.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Security.Permissions;

namespace SolviVan.OAuthClientLibrary.Interfaces.Exceptions
{
    [Serializable]
    public class OAuthArgumentException : OAuthException
    {
        public string ParameterName
        {
            get
            {
                ArgumentException argumentException = InnerException as ArgumentException;
                // This is an empty string, not null, when the inner exception is absent or of
                // another type.
                return (argumentException != null ? argumentException.ParamName : string.Empty);
            }
        }

        public OAuthArgumentException(ArgumentException argumentException) : base(argumentException)
        {
        }
    }
}
