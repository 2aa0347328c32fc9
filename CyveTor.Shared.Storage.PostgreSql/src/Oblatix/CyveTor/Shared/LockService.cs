using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Shared
{
    /// <summary>
    /// Named in-process locks: each name maps to a one-slot semaphore, and its entry lives only
    /// while someone holds or awaits it.
    /// </summary>
    public class LockService
    {
        private readonly Dictionary<string, LockEntry> _locks = new Dictionary<string, LockEntry>();

        public async Task<IDisposable> LockSingleAsync(string name, TimeSpan timeout, CancellationToken cancellationToken)
        {
            LockEntry entry;
            lock (_locks)
            {
                if (!_locks.TryGetValue(name, out entry))
                {
                    entry = new LockEntry();
                    _locks.Add(name, entry);
                }
                // Counted under the dictionary lock before waiting, so Release cannot remove the
                // entry while this caller still waits on it.
                entry.UserCount++;
            }

            bool entered = false;
            try
            {
                entered = await entry.Semaphore.WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
                if (!entered)
                    throw new TimeoutException($"Timeout waiting for lock: {name}");
                // Disposing the result releases the lock; Disposable makes repeated disposal
                // harmless.
                return Disposable.Create(() => Release(name, entry, true));
            }
            catch
            {
                // On timeout or cancellation the use count still drops, and a semaphore never
                // entered is not released.
                if (!entered)
                    Release(name, entry, false);
                throw;
            }
        }

        private void Release(string name, LockEntry entry, bool entered)
        {
            if (entered)
                entry.Semaphore.Release();
            lock (_locks)
            {
                if (--entry.UserCount == 0)
                    _locks.Remove(name);
            }
        }

        private class LockEntry
        {
            public readonly SemaphoreSlim Semaphore = new SemaphoreSlim(1, 1);

            public int UserCount;
        }
    }
}
