/*
 * Caches the active promotion rules, engine options and branch code read from the database, plus a
 * per-product category lookup, so requests can reuse them. GetAsync returns the cached rule set
 * while its version matches the shared counter and it is under two minutes old. Otherwise it
 * reloads the set under a single-entry semaphore. Invalidate bumps that counter, drops the cached
 * set and notifies subscribers of the Invalidated event. CategoriesAsync serves
 * product-to-category pairs from a separate dictionary whose entries expire after sixty seconds,
 * and queries only the ids that are not fresh there.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Galvotec.Pos.Core.Promotions;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Promotions;

public sealed class PromotionRuleCache
{
    public const string SettingsKey = "promotions.settings";

    private static readonly TimeSpan LocalTtl = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan CategoryTtl = TimeSpan.FromSeconds(60);
    private readonly TimeProvider _time;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private PromotionRuleSet? _cached;
    private DateTimeOffset _cachedAt;
    /// <summary>
    /// Incremented by Invalidate. Each loaded set records the value read before its query, so a set
    /// built while an invalidation raced it carries an older number and is rejected on the next
    /// read.
    /// </summary>
    private long _version;
    private readonly ConcurrentDictionary<Guid, (Guid CategoryId, DateTimeOffset CheckedAt)> _categoryCache = new();
    private Action? _invalidated;
    public PromotionRuleCache(TimeProvider time)
        => _time = time;
    public long Version => Interlocked.Read(ref _version);
    public event Action? Invalidated
    {
        add
        {
            // Lock-free subscription: combines onto the observed delegate and retries against the
            // latest value whenever another thread swapped the field in between.
            var observed = _invalidated;
            while (true)
            {
                var expected = observed;
                var combined = (Action)Delegate.Combine(expected, value);
                observed = Interlocked.CompareExchange(ref _invalidated, combined, expected);
                if (ReferenceEquals(observed, expected))
                {
                    break;
                }
            }
        }
        remove
        {
            var observed = _invalidated;
            while (true)
            {
                var expected = observed;
                var reduced = (Action)Delegate.Remove(expected, value);
                observed = Interlocked.CompareExchange(ref _invalidated, reduced, expected);
                if (ReferenceEquals(observed, expected))
                {
                    break;
                }
            }
        }
    }
    public void Invalidate()
    {
        Interlocked.Increment(ref _version);
        _cached = null;
        // Handler exceptions never reach the caller, but a throwing handler stops the later
        // handlers in the invocation list from running.
        try { _invalidated?.Invoke(); } catch { }
    }
    public async Task<PromotionRuleSet> GetAsync(PosDbContext db, CancellationToken ct)
    {
        var local = _cached;
        if (local is not null && local.Version == Version && _time.GetUtcNow() - _cachedAt < LocalTtl)
        {
            return local;
        }
        // The check is repeated after waiting because another caller may have reloaded the set
        // while this one waited.
        await _gate.WaitAsync(ct);
        try
        {
            local = _cached;
            if (local is not null && local.Version == Version && _time.GetUtcNow() - _cachedAt < LocalTtl)
            {
                return local;
            }
            // Captured before the queries so that an Invalidate landing mid-load leaves this set
            // stale rather than current.
            var version = Version;
            var rows = await db.Set<Promotion>()
                .AsNoTracking()
                .Where(x => !x.IsArchived && x.IsActive)
                .ToListAsync(ct);
            var rules = new List<PromotionRule>(rows.Count);
            foreach (var row in rows)
            {
                try
                {
                    rules.Add(row.ToRule());
                }
                catch (JsonException)
                {
                    // A row whose conversion throws JsonException drops only that promotion, not
                    // the whole set.
                    continue;
                }
            }
            var options = await ReadOptionsAsync(db, ct);
            // The first branch profile's code, or null when that table has no rows.
            var branchCode = await db.BranchProfiles
                .AsNoTracking()
                .Select(x => x.BranchCode)
                .FirstOrDefaultAsync(ct);
            local = new PromotionRuleSet(rules, options, branchCode, version);
            _cached = local;
            _cachedAt = _time.GetUtcNow();
            return local;
        }
        finally
        {
            _gate.Release();
        }
    }
    public static async Task<PromotionEngineOptions> ReadOptionsAsync(
        PosDbContext db, CancellationToken ct)
    {
        var setting = await db.IntegrationSettings
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Key == SettingsKey, ct);
        // A missing row, JSON that deserializes to null, or malformed JSON all yield the default
        // options.
        if (setting is null)
        {
            return PromotionEngineOptions.Default;
        }
        try
        {
            return JsonSerializer.Deserialize<PromotionEngineOptions>(
                setting.ValueJson,
                PromotionJson.Options) ?? PromotionEngineOptions.Default;
        }
        catch (JsonException)
        {
            return PromotionEngineOptions.Default;
        }
    }
    public static string WriteOptions(PromotionEngineOptions options)
        => JsonSerializer.Serialize(options, PromotionJson.Options);
    public async Task<IReadOnlyDictionary<Guid, Guid>> CategoriesAsync(
        PosDbContext db, IEnumerable<Guid> productIds, CancellationToken ct)
    {
        var now = _time.GetUtcNow();
        var result = new Dictionary<Guid, Guid>();
        var missing = new List<Guid>();
        foreach (var id in productIds.Distinct())
        {
            // An entry checked at t=0 is served while now is under t=60s; from t=60s on it is
            // fetched again.
            if (_categoryCache.TryGetValue(id, out var cached)
                && now - cached.CheckedAt < CategoryTtl)
            {
                result[id] = cached.CategoryId;
            }
            else
            {
                missing.Add(id);
            }
        }
        if (missing.Count > 0)
        {
            var rows = await db.Products
                .AsNoTracking()
                .Where(x => missing.Contains(x.Id))
                .Select(x => new { x.Id, x.CategoryId })
                .ToListAsync(ct);
            // Ids with no matching product are left out of the result and never cached, so every
            // call queries them again.
            foreach (var row in rows)
            {
                result[row.Id] = row.CategoryId;
                _categoryCache[row.Id] = (row.CategoryId, now);
            }
        }
        return result;
    }
}
