namespace Galvotec.Pos.Server.Insights;

/// <summary>
/// Tiny thread-safe keyed cache: <see cref="GetAsync"/> returns the stored value while it is younger than
/// the TTL, otherwise awaits the producer and stores the result. <see cref="OperationCanceledException"/> from the
/// producer propagates and leaves the cache untouched; any other exception is reported (optional callback) and the
/// last stored value (null on first failure) is served instead.
/// </summary>
public sealed class InsightsSlowCache
{
    /// <summary>
    /// One lock guards the dictionary; it is never held across the await.
    /// </summary>
    private readonly object sync = new();
    private readonly Dictionary<string, (DateTimeOffset At, object Value)> values = new();

    public async Task<T?> GetAsync<T>(string key, DateTimeOffset now, TimeSpan ttl, Func<Task<T>> produce,
        Action<Exception>? onError = null) where T : class
    {
        lock (sync)
        {
            // The age check uses the caller's clock value, so a value stored at time t is fresh
            // while now is before t + ttl.
            if (values.TryGetValue(key, out var entry) && now - entry.At < ttl)
                return (T)entry.Value;
        }
        // Concurrent misses on the same key may each run the producer; the last write wins.
        try
        {
            var value = await produce();
            // The entry is stamped with the caller's now from before the await, so slow producers
            // shorten the effective lifetime.
            lock (sync) values[key] = (now, value);
            return value;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            onError?.Invoke(exception);
            // A failed refresh keeps the old timestamp, so the next call tries the producer again
            // instead of waiting out a new TTL.
            lock (sync)
                return values.TryGetValue(key, out var entry) ? (T)entry.Value : null;
        }
    }
}
