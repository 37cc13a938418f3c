/*
 * Gives one async lock per key. Each key's entry counts the callers that hold it or wait on it and
 * is removed when that count reaches zero, so the dictionary only keeps keys in use. OrderLease
 * wraps such a releaser: the releaser is either handed on once or released on dispose.
 */
using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Server.Integration.Fiscal;

internal sealed class OrderLocks<T> where T : notnull
{
    private readonly Dictionary<T, Entry> entries = [];

    public async Task<IDisposable?> TryAcquireAsync(T key, TimeSpan wait, CancellationToken ct)
    {
        Entry? entry;
        lock (entries)
        {
            if (!entries.TryGetValue(key, out entry))
                entries[key] = entry = new();
            // The holder count rises before waiting, so a concurrent release cannot remove the
            // entry while this caller is queued on its semaphore.
            entry.Holders++;
        }

        bool acquired = false;
        try
        {
            // WaitAsync returns false on timeout and throws on cancellation; in both cases the
            // finally undoes the holder count.
            acquired = await entry.Mutex.WaitAsync(wait, ct).ConfigureAwait(false);
        }
        finally
        {
            if (!acquired)
                Release(key, entry);
        }
        // Null means the wait timed out without the lock.
        return acquired ? new Lease(this, key, entry) : null;
    }

    private void Release(T key, Entry entry)
    {
        lock (entries)
            if (--entry.Holders == 0)
                entries.Remove(key);
    }

    private sealed class Entry
    {
        public readonly SemaphoreSlim Mutex = new(1, 1);
        public int Holders;
    }

    private sealed class Lease(OrderLocks<T> owner, T key, Entry entry) : IDisposable
    {
        private int disposed;

        public void Dispose()
        {
            // Only the first Dispose releases the semaphore and the count; later calls return
            // here.
            if (Interlocked.Exchange(ref disposed, 1) == 1)
                return;
            entry.Mutex.Release();
            owner.Release(key, entry);
        }
    }
}

public sealed class OrderLease : IAsyncDisposable
{
    private IDisposable? releaser;

    internal OrderLease(IDisposable releaser)
    {
        this.releaser = releaser;
    }

    /// <summary>
    /// The releaser can be taken only once, and a second call throws; once it has been taken,
    /// DisposeAsync has nothing to release.
    /// </summary>
    internal IDisposable Releaser() => Interlocked.Exchange(ref releaser, null)
        ?? throw new InvalidOperationException(PosText.OrderMutationLeaseAlreadyConsumed);

    public ValueTask DisposeAsync()
    {
        Interlocked.Exchange(ref releaser, null)?.Dispose();
        return ValueTask.CompletedTask;
    }
}
