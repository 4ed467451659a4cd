/*
 * Result returned by IFinalURLHelper.CheckForFinalURL: the authorisation code as a SecureString,
 * plus a flag saying a client credential must be requested.
 */
using System.Security;

namespace SolviVan.OAuthClientLibrary.Interfaces
{
    public class FinalURLResult
    {
        public SecureString AuthorisationCode { get; private set; }

        public bool MustRequestClientCredential { get; private set; }

        public FinalURLResult(SecureString authorisationCode, bool mustRequestClientCredential)
        {
            AuthorisationCode = authorisationCode;
            MustRequestClientCredential = mustRequestClientCredential;
        }
    }
}
