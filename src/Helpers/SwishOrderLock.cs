/*
 * Makes async work for the same order GUID run one caller at a time. A caller awaits LockAsync and
 * disposes the returned handle to release it. Each GUID maps to a one-slot semaphore, and its
 * entry counts waiters plus the holder, so the entry is removed once the last of them leaves.
 */
namespace MelveVo.Plugin.Payments.SwishPayment.Helpers;

public static class SwishOrderLock
{
	private sealed class LockEntry
	{
		public readonly SemaphoreSlim Semaphore = new SemaphoreSlim(1, 1);
		public int ReferenceCount;
	}

	private static readonly Dictionary<Guid, LockEntry> _locks = new Dictionary<Guid, LockEntry>();

	public static async Task<IDisposable> LockAsync(Guid orderGuid, int timeoutMs = 30000)
	{
		LockEntry entry;

		lock (_locks)
		{
			if (!_locks.TryGetValue(orderGuid, out entry!))
			{
				entry = new LockEntry();
				_locks[orderGuid] = entry;
			}
			// The count goes up before waiting so that a release happening at the same time cannot
			// remove the entry this caller is about to wait on.
			entry.ReferenceCount++;
		}

		var entered = false;

		try
		{
			entered = await entry.Semaphore.WaitAsync(timeoutMs);
		}
		finally
		{
			// This runs on timeout and also when WaitAsync throws, so the reference taken above is
			// given back in both cases.
			if (!entered)
			{
				ReleaseLockEntry(orderGuid, entry, lockHeldBySemaphore: false);
			}
		}

		if (!entered)
		{
			throw new TimeoutException($"Timed out waiting for order lock. OrderGuid={orderGuid}");
		}

		return new LockHandle(orderGuid, entry);
	}

	private static void ReleaseLockEntry(Guid orderGuid, LockEntry entry, bool lockHeldBySemaphore)
	{
		if (lockHeldBySemaphore)
		{
			entry.Semaphore.Release();
		}

		lock (_locks)
		{
			entry.ReferenceCount--;

			if (entry.ReferenceCount <= 0
				&& _locks.TryGetValue(orderGuid, out var currentEntry)
				&& ReferenceEquals(currentEntry, entry))
			{
				_locks.Remove(orderGuid);
			}
		}
	}

	private sealed class LockHandle : IDisposable
	{
		private readonly Guid _orderGuid;
		private readonly LockEntry _entry;
		private int _disposed;

		public LockHandle(Guid orderGuid, LockEntry entry)
		{
			_orderGuid = orderGuid;
			_entry = entry;
		}

		public void Dispose()
		{
			// A second Dispose returns early, so the semaphore is not released twice.
			if (Interlocked.Exchange(ref _disposed, 1) == 1)
			{
				return;
			}

			ReleaseLockEntry(_orderGuid, _entry, lockHeldBySemaphore: true);
		}
	}
}
