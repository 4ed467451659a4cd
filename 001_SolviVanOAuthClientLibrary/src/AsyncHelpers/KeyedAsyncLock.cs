/*
 * Gives mutual exclusion per key. LockAsync creates or reuses a one-slot AsyncSemaphore for the
 * key and returns a Releaser whose Dispose calls Release. Release frees the slot and drops the
 * key's entry once nobody holds or awaits it.
 */
namespace SolviVan.OAuthClientLibrary.AsyncHelpers
{
	using System;
	using System.Collections.Generic;
	using System.Threading;
	using System.Threading.Tasks;

	public class KeyedAsyncLock<TKey>
	{
		#region Releaser


		public struct Releaser
			: IDisposable
		{
			private readonly KeyedAsyncLock<TKey> _manager;
			private readonly TKey _keyToRelease;

			internal Releaser(KeyedAsyncLock<TKey> manager, TKey keyToRelease)
			{
				_manager = manager;
				_keyToRelease = keyToRelease;
			}

			public void Dispose()
			{
				// A default Releaser has no manager, so disposing it does nothing.
				if (_manager != null)
				{
					_manager.Release(_keyToRelease);
				}
			}
		}
		#endregion



		#region Fields

		private readonly Dictionary<TKey, AsyncSemaphore> _asyncSemaphores = new Dictionary<TKey, AsyncSemaphore>();
		private readonly object _asyncSemaphoresLock = new object();

		#endregion



		#region Public Methods

		public Task<Releaser> LockAsync(TKey key)
		{
			AsyncSemaphore semaphore;

			lock (_asyncSemaphoresLock)
			{
				if (!_asyncSemaphores.TryGetValue(key, out semaphore))
				{
					semaphore = new AsyncSemaphore(1);
					_asyncSemaphores.Add(key, semaphore);
				}

				// Waiting inside the dictionary lock keeps Release from removing this semaphore
				// between the lookup and the wait.
				var acquireAsync = semaphore.WaitAsync();
				if (!acquireAsync.IsCompleted)
				{
					return acquireAsync.ContinueWith((c, state) => new Releaser((KeyedAsyncLock<TKey>)state, key),
													 this, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
				}

				return Task.FromResult(new Releaser(this, key));
			}
		}

		#endregion


		void Release(TKey key)
		{
			AsyncSemaphore semaphore;
			lock (_asyncSemaphoresLock)
			{
				if (_asyncSemaphores.TryGetValue(key, out semaphore))
				{
					semaphore.Release();

					// If Release handed the slot to a queued waiter, the semaphore is still in use
					// and stays. Otherwise its count is back at 1 and the entry is dropped.
					if (!semaphore.IsInUse)
						_asyncSemaphores.Remove(key);
				}
			}
		}
	}
}
