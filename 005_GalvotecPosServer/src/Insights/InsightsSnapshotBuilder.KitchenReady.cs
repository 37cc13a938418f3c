/*
 * Builds dashboard insight data from the builder's shared fields. The first method maps each
 * order's earliest kitchen-ready audit time, counted from the business-day start, into one
 * dictionary, and then adds the earliest cash-register opening per user for that date. The second
 * method runs slow analytics through an optional cache.
 */
using Galvotec.Pos.Contracts.Insights;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Core.Auditing;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Server.Insights;

// The constructor and fields are in InsightsSnapshotBuilder.cs.
public sealed partial class InsightsSnapshotBuilder
{
    public async Task<Dictionary<Guid, DateTimeOffset>> LoadDashboardKitchenReadyInfoAsync(DateOnly day, int dayStartHour, CancellationToken ct)
    {
        // The hour is clamped to 0–23, so 30 becomes 23 and -2 becomes 0, and the current local
        // UTC offset is applied.
        var start = new DateTimeOffset(day.ToDateTime(new TimeOnly(Math.Clamp(dayStartHour,0,23), 0)),
                                       _time.GetLocalNow().Offset);
        // There is no upper time bound. Grouping by entity keeps only each order's earliest ready
        // event.
        var ready = await _db.AuditLogs.AsNoTracking()
            .Where(a => a.Timestamp >= start && a.Operation == PosEventOps.KitchenReady && a.EntityType == PosEventEntities.Order)
            .GroupBy(a => a.EntityId)
            .Select(g => new { Key = g.Key, At = g.Min(a => a.Timestamp) })
            .ToListAsync(ct);
        var map = new Dictionary<Guid, DateTimeOffset>();
        foreach (var r in ready)
            if (Guid.TryParse(r.Key, out var g))
                map[g] = r.At;

        var open = await _db.CashRegisterSessions.AsNoTracking()
            .Where(s => s.BusinessDate == day)
            .GroupBy(s => s.OpenedByUserId)
            .Select(g => new { Key = g.Key, At = g.Min(s => s.OpenedAt) })
            .ToListAsync(ct);
        // User entries share the map with order entries and overwrite any entry with the same Guid
        // key.
        foreach (var o in open)
            map[o.Key] = o.At;
        return map;
    }

    /// <summary>Cache wolnych analityk; bez zarejestrowanego cache liczy zawsze na żywo:</summary>
    private async Task<T?> AttachSlow<T>(string what, Func<Task<T?>> produce, string key, DateTimeOffset now)
        where T : class
    {
        // Missing options give 300 seconds, and a negative setting becomes a zero TTL.
        var ttl = System.TimeSpan.FromSeconds(System.Math.Max(0, _options?.Value.SlowDataCacheSeconds ?? 300));
        var log = _services.GetService<Microsoft.Extensions.Logging.ILogger<InsightsSnapshotBuilder>>();
        var slowCache = _services.GetService<InsightsSlowCache>();
        if (slowCache == null) return await produce();
        // Exceptions the cache hands to the callback are logged as warnings tagged with what.
        return await slowCache.GetAsync(key, now, ttl, produce,
            e => log?.LogWarning(e, "Pomijam dane analityki: {What}", what));
    }
}
