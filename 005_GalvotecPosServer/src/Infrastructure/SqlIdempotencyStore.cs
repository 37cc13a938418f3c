/*
 * Stores idempotency entries in the `IdempotencyRecords` table, opening a fresh scope and
 * `PosDbContext` for each call. `GetAsync` and `UpsertAsync` treat a record as live only while
 * `ExpiresAt` is later than the supplied `now`. `UpsertAsync` either updates the live entry or
 * inserts a new one, retrying the insert.
 */
using Galvotec.Pos.Data;
using Galvotec.Pos.Data.Idempotency;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Infrastructure;

/// <summary>
/// IIdempotencyStore baca `IdempotencyRecords` — EF entitet Data projekta.
///
/// Svaki upit ide kroz svježi DbContext scope (IServiceScopeFactory). Singleton store
/// tako ne drži connection preko vremena i zaobilazi EF context concurrency zamku.
/// </summary>
public sealed partial class SqlIdempotencyStore : IIdempotencyStore
{
    private readonly IServiceScopeFactory _scopes;
    private readonly TimeSpan _ttl;

    public SqlIdempotencyStore(IServiceScopeFactory scopes, IConfiguration configuration)
    {
        _scopes = scopes;
        // A missing or null setting falls back to 24 hours. The clamp keeps the TTL between 15
        // minutes and 7 days, so 500 becomes 168 hours.
        double hours = configuration.GetValue<double?>("Idempotency:TtlHours") ?? 24;
        _ttl = TimeSpan.FromHours(Math.Clamp(hours, 0.25, 168));
    }

    public TimeSpan Retention => _ttl;

    public async Task<IdempotencyEntry?> GetAsync(string scopeKey, DateTimeOffset now, CancellationToken ct)
    {
        using IServiceScope scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();

        // A record whose `ExpiresAt` equals `now` is already excluded here. This matches the `<=`
        // condition in `PurgeExpiredAsync`.
        return await db.IdempotencyRecords
            .AsNoTracking()
            .Where(r => r.ScopeKey == scopeKey && r.ExpiresAt > now)
            .Select(r => new IdempotencyEntry(r.Fingerprint, r.StatusCode, r.ResponseJson, r.FiscalJobId))
            .FirstOrDefaultAsync(ct);
    }

    public async Task UpsertAsync(string scopeKey, IdempotencyEntry entry, DateTimeOffset now, CancellationToken ct)
    {
        // A null result from `TrySaveAsync` ends the method. Any other result starts a new attempt
        // that re-reads the record, so a row written in the meantime reaches the update branch.
        // The loop stops after three attempts.
        for (int attempt = 1; attempt <= 3; attempt++)
        {
            // The read scope is disposed before `TrySaveAsync` runs.
            using (IServiceScope scope = _scopes.CreateScope())
            {
                var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();

                IdempotencyRecord? existing = await db.IdempotencyRecords
                    .FirstOrDefaultAsync(r => r.ScopeKey == scopeKey && r.ExpiresAt > now, ct);

                if (existing is not null)
                {
                    // A live record with a different fingerprint is left unchanged, and the method
                    // returns without signalling.
                    if (existing.Fingerprint != entry.Fingerprint)
                        return;

                    // The entity is tracked because no `AsNoTracking` is used, so
                    // `SaveChangesAsync` writes the replaced fields.
                    existing.Replace(entry.StatusCode, entry.ResponseJson, entry.FiscalJobId);
                    await db.SaveChangesAsync(ct);
                    return;
                }
            }

            if (await TrySaveAsync(scopeKey, entry, now, ct) is null)
                return;
        }
    }

    public async Task RemoveAsync(string scopeKey, CancellationToken ct)
    {
        using IServiceScope scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
        // Deletes the record whether or not it has expired, as a set-based delete without loading
        // entities.
        await db.IdempotencyRecords.Where(r => r.ScopeKey == scopeKey).ExecuteDeleteAsync(ct);
    }

    /// <summary>Briše zapise s ExpiresAt&lt;=now; GetAsync ionako preskače istekle — ovdje se samo štedi prostor.</summary>
    public async Task<int> PurgeExpiredAsync(DateTimeOffset now, CancellationToken ct)
    {
        using IServiceScope scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
        return await db.IdempotencyRecords.Where(r => r.ExpiresAt <= now).ExecuteDeleteAsync(ct);
    }
}
