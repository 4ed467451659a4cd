namespace SolviVan.OAuthClientLibrary
{
	using System;
	using System.Threading;
	using System.Threading.Tasks;
	using SolviVan.OAuthClientLibrary.Interfaces;

	/// <summary>
	/// Runs one sign-in at a time. Starting another cancels the pending one. The result completes
	/// on the final URL, an error from the helper, or cancellation.
	/// </summary>
	public abstract class BaseOAuthWebBrowserOverride : IOAuthWebBrowserOverride
	{
		// Local state variables
		private readonly object _lock = new object();
		private IFinalURLHelper _finalURLHelper;
		private OAuthOptions _options;
		private CancellationTokenRegistration? _cancellationTokenRegistration;  // http://stackoverflow.com/a/25741845
		private TaskCompletionSource<FinalURLResult> _resultPromise;


		protected abstract void OpenWebBrowser(Uri initialURL, OAuthOptions options);

		protected abstract void CloseWebBrowser(OAuthOptions options);

		#region IDisposable Support

		public void Dispose()
		{
			Dispose(disposing: true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Disposing cancels any pending sign-in and closes its browser.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				CancelExisting();
			}
		}

		#endregion

		public Task<FinalURLResult> Start(Uri initialURL, IFinalURLHelper finalURLHelper, OAuthOptions options, CancellationToken cancellationToken)
		{
			if (initialURL == null)
				throw new ArgumentNullException("initialURL");

			if (finalURLHelper == null)
				throw new ArgumentNullException("finalURLHelper");

			lock (_lock)
			{
				// Any previous sign-in is cancelled and its browser closed before the new state is
				// stored.
				CancelExisting();

				if (cancellationToken.IsCancellationRequested)
				{
					var cancelledPromise = new TaskCompletionSource<FinalURLResult>();
					cancelledPromise.SetCanceled();
					return cancelledPromise.Task;
				}

				// Store our temporary state variables
				_finalURLHelper = finalURLHelper;
				_options = options;
				var resultPromise = new TaskCompletionSource<FinalURLResult>();
				// CancellationToken.None can never be cancelled, so no registration is needed.
				// The callback cancels this sign-in alone, on the thread pool: disposing the
				// registration under the lock waits for a running callback, so a callback that
				// waited for the lock on the cancelling thread would hang both threads.
				if (cancellationToken != CancellationToken.None)
					_cancellationTokenRegistration = cancellationToken.Register(() => Task.Run(() => { lock (_lock) { if (_resultPromise == resultPromise) CancelExisting(); } }));    // https://engineering.linkedin.com/blog/2016/01/csharp-async-await-gotcha--deadlocks-when-continuations-ar
				_resultPromise = resultPromise;

				// Open at the end of this block since opening causes the URL to be loaded.
				// In theory, this could cause the deadlock to occur very quickly (and, likely in the calling
				// thread), thereby breaking the internal state.
				OpenWebBrowser(initialURL, options);

				// Opening may already have ended the sign-in and cleared _resultPromise.
				return resultPromise.Task;
			}
		}

		protected void CancelExisting()
		{
			lock (_lock)
			{
				// Dispose the cancelationtoken-registration - we don't want to cancel something that's already it is, or that has been finished.
				if (_cancellationTokenRegistration != null)
				{
					_cancellationTokenRegistration.Value.Dispose();
					_cancellationTokenRegistration = null;
				}

				// If we have an existing open prompt, call it cancelled
				if (_resultPromise != null)
				{
					// Try form, so a promise that has already finished is not an error.
					_resultPromise.TrySetCanceled();
					CloseWebBrowser(_options);

					// Clear our state variables
					_resultPromise = null;
				}
			}
		}


		/// <summary>
		/// Returns true only while a sign-in is pending and the URL is not the final one. It
		/// returns false with nothing pending and after the final URL is handled.
		/// </summary>
		protected bool OnBeforeNavigateToURL(Uri url)
		{
			lock (_lock)
			{
				// If there's no open promise, nothing to do, let things open normally
				if (_resultPromise == null)
					return false;


				FinalURLResult finalResult;

				try
				{
					// Check for the final URL
					finalResult = _finalURLHelper.CheckForFinalURL(url);

					// If this is not the final URL, let the web-browser go to this URL
					if (finalResult == null)
						return true;

					// It was the final URL - communicate the data
					_resultPromise.SetResult(finalResult);
				}
				catch (Exception ex)
				{
					// An exception from the helper fails the result and ends the sign-in just as a
					// final URL would.
					_resultPromise.SetException(ex);
				}



				// Close-down our web-browser window
				CloseWebBrowser(_options);

				// Clear our state variables
				_resultPromise = null;

				// We're done - no need to process this page further
				return false;
			}
		}
	}
}
