using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Infrastructure;

/// <summary>
/// Keširan jednoslojni RestaurantSettings (60 s); Invalidate ga izbacuje iz cache-a.
/// </summary>
public sealed class SettingsCache
{
    private const string Key = "settings";
    private readonly IMemoryCache _cache;

    // Settings je u PosDbContext-u, pa dolazi iz db. Cache seje iz db po potrebi.
    public SettingsCache(IMemoryCache cache) => _cache = cache;

    public async Task<RestaurantSettings> GetAsync(PosDbContext db, CancellationToken ct)
    {
        // Both checks are needed: a hit holding null, or a value of another type, falls through
        // and reloads the settings from the database.
        if (_cache.TryGetValue(Key, out RestaurantSettings? cached) && cached is not null)
            return cached;

        // AsNoTracking keeps the cached entity detached from this request's context, so it stays
        // usable after that context is disposed.
        var settings = await db.Settings.AsNoTracking()
                           .FirstOrDefaultAsync(s => s.Id == RestaurantSettings.SingletonId, ct)
                       ?? throw new InvalidOperationException(
                           "RestaurantSettings singleton ne postoji — halo nije inicijalizovan.");

        // Changes to settings show up only after 60 seconds unless Invalidate is called.
        _cache.Set(Key, settings, TimeSpan.FromSeconds(60));
        return settings;
    }

    public void Invalidate() => _cache.Remove(Key);
}
