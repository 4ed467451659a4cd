/*
 * Two-step authorisation: StartAuthorise returns a ServerAuthorisationResult, and EndAuthorise
 * then completes the flow from the FinalURLResult that the interactive step produces.
 */
using System.Security;
using System.Threading;
using System.Threading.Tasks;

namespace SolviVan.OAuthClientLibrary.Interfaces
{
    public interface IOAuthClientService
    {
        Task<ServerAuthorisationResult> StartAuthorise(string clientID, string scope, OAuthOptions options = null, CancellationToken? cancellationToken = null);

        Task<AuthorisationResult> EndAuthorise(string clientID, string scope, FinalURLResult finalURLresult, OAuthOptions options = null, CancellationToken? cancellationToken = null);
    }
}
