// Stand-in for Orchard Core's distributed lock (OrchardCore.Locking, OrchardCore.Locking.Distributed): named locks held within this process.
using System.Collections.Concurrent;

namespace OrchardCore.Locking
{
    public interface ILocker : IAsyncDisposable
    {
    }
}

namespace OrchardCore.Locking.Distributed
{
    using OrchardCore.Locking;

    public interface IDistributedLock
    {
        Task<ILocker> AcquireLockAsync(string key);

        Task<(ILocker locker, bool locked)> TryAcquireLockAsync(string key, TimeSpan timeout, TimeSpan expiration);
    }

    /// <summary>One semaphore per key; a lock is released when its locker is disposed or its expiration passes.</summary>
    internal sealed class LocalLock : IDistributedLock
    {
        private readonly ConcurrentDictionary<string, SemaphoreSlim> _semaphores = new(StringComparer.Ordinal);

        public async Task<ILocker> AcquireLockAsync(string key)
        {
            var semaphore = _semaphores.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
            await semaphore.WaitAsync();
            return new Locker(semaphore, null);
        }

        public async Task<(ILocker locker, bool locked)> TryAcquireLockAsync(string key, TimeSpan timeout, TimeSpan expiration)
        {
            var semaphore = _semaphores.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
            if (!await semaphore.WaitAsync(timeout))
            {
                return (null!, false);
            }

            return (new Locker(semaphore, expiration), true);
        }

        private sealed class Locker : ILocker
        {
            private readonly SemaphoreSlim _semaphore;
            private readonly Timer? _expiration;
            private int _released;

            public Locker(SemaphoreSlim semaphore, TimeSpan? expiration)
            {
                _semaphore = semaphore;
                if (expiration is { } after && after > TimeSpan.Zero)
                {
                    _expiration = new Timer(_ => Release(), null, after, Timeout.InfiniteTimeSpan);
                }
            }

            public ValueTask DisposeAsync()
            {
                _expiration?.Dispose();
                Release();
                return ValueTask.CompletedTask;
            }

            private void Release()
            {
                if (Interlocked.Exchange(ref _released, 1) == 0)
                {
                    _semaphore.Release();
                }
            }
        }
    }
}
