using Galvotec.Pos.Data;
using Galvotec.Pos.Data.Idempotency;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Infrastructure;

public sealed partial class SqlIdempotencyStore
{
    /// <summary>
    /// Inserts the entry under the key for one retention period. The unique key index decides a
    /// race: the losing call gets the entry the winner stored.
    /// </summary>
    public async Task<IdempotencyEntry?> TrySaveAsync(string scopeKey, IdempotencyEntry entry, DateTimeOffset now, CancellationToken ct)
    {
        using (IServiceScope scope = _scopes.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
            // An expired row still holds the unique key, so it is cleared first.
            await db.IdempotencyRecords.Where(r => r.ScopeKey == scopeKey && r.ExpiresAt <= now).ExecuteDeleteAsync(ct);

            var record = new IdempotencyRecord(scopeKey, entry.Fingerprint, entry.StatusCode, entry.ResponseJson, now, now + _ttl);
            record.Replace(entry.StatusCode, entry.ResponseJson, entry.FiscalJobId);
            db.IdempotencyRecords.Add(record);
            try
            {
                await db.SaveChangesAsync(ct);
                return null;
            }
            catch (DbUpdateException)
            {
                // Another request stored the key first; its entry is read below.
            }
        }

        // Should the winner's row already be gone, the given entry is reported as not saved.
        return await GetAsync(scopeKey, now, ct) ?? entry;
    }
}
