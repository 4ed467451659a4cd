/*
 * Runs the interactive step from the initial URL and returns the FinalURLResult that the helper
 * recognises, honouring cancellation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SolviVan.OAuthClientLibrary.Interfaces
{
    public interface IOAuthWebBrowserOverride
    {
        Task<FinalURLResult> Start(Uri initialURL, IFinalURLHelper finalURLHelper, OAuthOptions options, CancellationToken cancellationToken);
    }
}
