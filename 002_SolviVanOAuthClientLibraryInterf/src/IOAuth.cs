/*
 * Top-level authorisation for a client ID and scope, in an asynchronous form that can be cancelled
 * and in a blocking form.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SolviVan.OAuthClientLibrary.Interfaces
{
    public interface IOAuth
    {
        Task<AuthorisationResult> Authorise(string clientID, string scope, OAuthOptions options = null, CancellationToken? cancellationToken = null);

        AuthorisationResult AuthoriseSync(string clientID, string scope, OAuthOptions options = null);
    }
}
