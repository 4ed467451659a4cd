/*
 * Web error reported by SolviVan, carrying its error code and description. The constructor builds
 * the text through GetMessage before the base constructor runs, then stores Error and
 * ErrorDescription. Both values are also added to serialised data.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace SolviVan.OAuthClientLibrary.Interfaces.Exceptions
{
    [Serializable]
    public class OAuthSolviVanWebException : OAuthWebException
    {
        private const string DefaultError = "unknown";
        private const string DefaultErrorDescription = "unknown";

        public string Error { get; private set; }

        public string ErrorDescription { get; private set; }

        public OAuthSolviVanWebException(string message, string error = null, string errorDescription = null) : base(GetMessage(message, error, errorDescription))
        {
            // A missing error code also discards any description, so both become "unknown"
            // together.
            if (string.IsNullOrWhiteSpace(error))
            {
                Error = DefaultError;
                ErrorDescription = DefaultErrorDescription;
            }
            else
            {
                Error = error;
                ErrorDescription = errorDescription;
            }
        }

        private static string GetMessage(string message, string error, string errorDescription)
        {
            // A blank message falls back to a generic SolviVan text before any error is appended.
            if (string.IsNullOrWhiteSpace(message))
            {
                message = "Error received from SolviVan";
            }

            // With no error code, the message stays unchanged and no separator is added.
            if (string.IsNullOrWhiteSpace(error))
            {
                return message;
            }

            // For example, message "Failed" and error "invalid_grant" give "Failed:
            // invalid_grant"; adding description "expired" gives "Failed: invalid_grant /
            // expired".
            return string.IsNullOrWhiteSpace(errorDescription) ? string.Format("{0}: {1}", message, error) : string.Format("{0}: {1} / {2}", message, error, errorDescription);
        }

        [ExcludeFromCodeCoverage]
        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);

            // Only Error and ErrorDescription are written here; no deserialising constructor
            // reads them back.
            info.AddValue("Error", Error);
            info.AddValue("ErrorDescription", ErrorDescription);
        }
    }
}
