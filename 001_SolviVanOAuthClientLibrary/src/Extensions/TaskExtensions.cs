/*
 * Lets a caller stop awaiting a task once a token is cancelled. The task itself keeps running and
 * its outcome is ignored.
 */
namespace SolviVan.OAuthClientLibrary.Extensions
{
	using System.Threading;
	using System.Threading.Tasks;

	public static class TaskExtensions
	{
		// http://stackoverflow.com/a/18672893
		public static async Task<TResult> WithCancellation<TResult>(this Task<TResult> task, CancellationToken cancellationToken)
		{
			if (cancellationToken == CancellationToken.None)
				return await task;

			var tcs = new TaskCompletionSource<bool>();
			using (cancellationToken.Register(state => ((TaskCompletionSource<bool>)state).TrySetResult(true), tcs))
			{
				// If the token fires first, whether before or during the wait,
				// OperationCanceledException is thrown instead.
				if (task != await Task.WhenAny(task, tcs.Task))
					throw new System.OperationCanceledException(cancellationToken);

				return await task;
			}
		}
	}
}
