/*
 * Declares a contract that stores IdempotencyEntry values under a scope key, with a Retention
 * span, where reads, saves and upserts all take the current time.
 */
namespace Galvotec.Pos.Server.Infrastructure;

public interface IIdempotencyStore
{
    TimeSpan Retention { get; }

    Task<IdempotencyEntry?> GetAsync(
        string scopeKey,
        DateTimeOffset now,
        CancellationToken ct);

    Task<IdempotencyEntry?> TrySaveAsync(
        string scopeKey,
        IdempotencyEntry entry,
        DateTimeOffset now,
        CancellationToken ct);

    Task UpsertAsync(
        string scopeKey,
        IdempotencyEntry entry,
        DateTimeOffset now,
        CancellationToken ct);

    Task RemoveAsync(string scopeKey, CancellationToken ct);

    /// <summary>
    /// Returns an int after purging entries against the supplied time.
    /// </summary>
    Task<int> PurgeExpiredAsync(DateTimeOffset now, CancellationToken ct);
}
