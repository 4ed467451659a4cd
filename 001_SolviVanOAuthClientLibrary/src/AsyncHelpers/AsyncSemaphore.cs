/*
 * Limits how many callers hold a slot at once without blocking threads. WaitAsync either takes a
 * free slot or queues a pending task, and Release either completes the oldest queued task or gives
 * the slot back. Both work under one lock over the count and the FIFO queue, so each finished
 * WaitAsync must be matched by exactly one Release.
 */
namespace SolviVan.OAuthClientLibrary.AsyncHelpers
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Threading.Tasks;

	[DebuggerTypeProxy(typeof(DebugView))]
	[DebuggerDisplay("InitialCount = {_initialCount}, CurrentCount = {_currentCount}, IsInUse = {IsInUse}")]
	public class AsyncSemaphore
	{
		#region Private Constants

		/// <summary>
		/// One shared, already finished task is handed out whenever a slot is free, so the fast
		/// path allocates nothing.
		/// </summary>
		private static readonly Task _completedTask = Task.FromResult(true);

		#endregion


		#region Fields

		// The number of times this semaphore was initialized with.
		private readonly int _initialCount;

		// The count remaining on this semaphore
		private int _currentCount;

		// The queue of waiters
		private readonly Queue<TaskCompletionSource<bool>> _waiters = new Queue<TaskCompletionSource<bool>>();

		// The lock on our queue of waiters
		private readonly object _waitersLock = new object();

		#endregion


		#region Properties

		/// <summary>
		/// True while at least one slot is taken. It is read without taking the lock.
		/// </summary>
		public bool IsInUse {
			get { return _currentCount < _initialCount; }
		}

		#endregion


		#region Constructors

		public AsyncSemaphore(int initialCount = 1)
		{
			if (initialCount <= 0)
				throw new ArgumentOutOfRangeException("initialCount");

			_currentCount = _initialCount = initialCount;
		}

		#endregion


		#region Public Methods

		public Task WaitAsync()
		{
			lock (_waitersLock)
			{
				if (_currentCount > 0)
				{
					_currentCount -= 1;
					return _completedTask;
				}
				else
				{
					var waiter = new TaskCompletionSource<bool>();
					_waiters.Enqueue(waiter);
					return waiter.Task;
				}
			}
		}

		public void Release()
		{
			TaskCompletionSource<bool> toRelease = null;
			lock (_waitersLock)
			{
				if (_waiters.Count > 0)
				{
					// The slot passes straight to the oldest waiter, so the count does not change.
					toRelease = _waiters.Dequeue();
				}
				else if (_currentCount < _initialCount)
				{
					_currentCount += 1;
				}
				else
				{
					// Reached when there are no waiters and the count is back at its starting
					// value. For example, with initial count 1, one WaitAsync followed by two
					// Releases throws on the second Release.
					throw new InvalidOperationException("Semaphore released too many times");
				}
			}
			// The task is completed outside the lock because the waiter's continuation may run
			// inline on this thread.
			if (toRelease != null)
				toRelease.SetResult(true);
		}

		#endregion


		#region Internal Classes

		[DebuggerNonUserCode]
		private sealed class DebugView
		{
			private readonly AsyncSemaphore _semaphore;

			public DebugView(AsyncSemaphore semaphore)
			{
				_semaphore = semaphore;
			}

			public int InitialCount { get { return _semaphore._initialCount; } }
			public int CurrentCount { get { return _semaphore._currentCount; } }
			public bool IsInUse { get { return _semaphore.IsInUse; } }
			public Queue<TaskCompletionSource<bool>> WaitQueue { get { return _semaphore._waiters; } }
		}

		#endregion
	}
}
