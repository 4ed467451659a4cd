using SolviVan.OAuthClientLibrary.Interfaces;
using SolviVan.OAuthClientLibrary.Interfaces.Exceptions;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SolviVan.OAuthClientLibrary.UserInteraction
{
    /// <summary>
    /// Overrides the default requirement, which is to open up a browser control, and simply finishes with an exception
    /// indicating that remote user interaction is required.
    ///
    /// This can then be captured by the library consumer, who probably then stored the loginData. This will then contain
    /// the FinalURLHelper, and authorisation code when re-instantiated by the consumer.
    /// </summary>
    public class ServerWebBrowserOverride : IOAuthWebBrowserOverride
    {
        /// <summary>
        /// Set when the consumer re-creates this override after the user has finished interacting
        /// remotely.
        /// </summary>
        private readonly FinalURLResult _finalURLResult;

        public virtual Uri InitialURL { get; private set; }

        public virtual IFinalURLHelper FinalURLHelper { get; private set; }

        public ServerWebBrowserOverride(FinalURLResult finalURLResult = null)
        {
            _finalURLResult = finalURLResult;
        }

        #region IOAuthWebBrowserOverride

        /// <summary>
        /// Contascts the initial URL in a web browser control, to cause the user to interact with the site. Later
        /// uses the final redirect URI that contains the authorisation code, and is seen by the library consumer to continue
        /// the authorisation flow. In this case, this method just throws an OAuthRemoteUserInteractionRequiredException, which
        /// signals to the library consumer that they should prompt the user.
        /// </summary>
        /// <param name="initialURL">The initial URI to contact in a browser control.</param>
        /// <param name="finalURLHelper">Helper class for examining a URL and determining if it's final callback redirect.</param>
        /// <param name="options">OAuth options.</param>
        /// <returns>Task tracking the operation. Result will be the final redirect URI form the authorisation server.</returns>
        public Task<FinalURLResult> Start(Uri initialURL, IFinalURLHelper finalURLHelper, OAuthOptions options, CancellationToken cancellationToken)
        {
            // On the second pass the saved result completes the flow at once, with no browser and
            // no exception.
            if (_finalURLResult != null)
            {
                return Task.FromResult(_finalURLResult);
            }

            // These are recorded before faulting so the consumer can read them from this object,
            // store them and send the user to the initial URL.
            this.InitialURL = initialURL;
            this.FinalURLHelper = finalURLHelper;
            var tcs = new TaskCompletionSource<FinalURLResult>();
            // The task is returned already faulted rather than thrown from here, so the exception
            // reaches the caller when it awaits the task.
            tcs.SetException(new OAuthRemoteUserInteractionRequiredException());
            return tcs.Task;
        }

        #endregion
    }
}
