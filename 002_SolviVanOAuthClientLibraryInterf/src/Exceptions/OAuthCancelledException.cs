/*
 * Signals a cancelled authorisation with the fixed message "Authorisation cancelled", and records
 * whether the user cancelled it.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;
using System.Diagnostics.CodeAnalysis;

namespace SolviVan.OAuthClientLibrary.Interfaces.Exceptions
{
    [Serializable]
    public class OAuthCancelledException : OAuthException
    {
        public bool CancelledByUser { get; private set; }

        /// <summary>
        /// The flag defaults to false, so callers must pass true for a cancel made by the user.
        /// </summary>
        public OAuthCancelledException(bool cancelledByUser = false) : base("Authorisation cancelled")
        {
            CancelledByUser = cancelledByUser;
        }


        [ExcludeFromCodeCoverage]
        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            // Base data goes first so the standard exception fields are kept beside the flag.
            info.AddValue("CancelledByUser", CancelledByUser);
        }
    }
}
