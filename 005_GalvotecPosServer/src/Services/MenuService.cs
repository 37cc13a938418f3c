using System.Security.Cryptography;
using System.Text.Json;

using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.QrMenu;
using Galvotec.Pos.Server.Realtime;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;

namespace Galvotec.Pos.Server.Services;

/// <summary>
/// Servis o meniju servirovanom kasi: poslednji snimak (<see cref="MenuSnapshotDto"/>), keširan
/// u memoriji zajedno sa njegovom verzijom. Keš se čisti kad god se meni izmeni
/// (<see cref="InvalidateAsync"/>) nakon čega se svim povezanim kasama šalje događaj o promeni
/// menija da povuku novi snimak.
/// </summary>
/// <remarks>
/// Podešavanja vage (<see cref="ScaleBarcodeSettingsStore"/>) ulaze u heš snimka — kasa njihovu
/// promenu vidi kao novu verziju menija.
/// </remarks>
public sealed class MenuService
{
    private const string CacheKey = "menu-snapshot";

    private readonly PosDbContext _db;
    private readonly IMemoryCache _cache;
    private readonly SettingsCache _settings;
    private readonly PosEventPublisher _events;
    private readonly TimeProvider _time;

    /// <summary>Opciono: signal QR menija koji se obaveštava o promeni.</summary>
    private readonly QrMenuSignal? _qrMenu;

    public MenuService(
        PosDbContext db,
        IMemoryCache cache,
        SettingsCache settings,
        PosEventPublisher events,
        TimeProvider time,
        QrMenuSignal? qr = null)
    {
        _db = db;
        _cache = cache;
        _settings = settings;
        _events = events;
        _time = time;
        _qrMenu = qr;
    }

    /// <summary>
    /// The gate is static, so every instance of this service shares one lock and only one snapshot
    /// is built at a time.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>Vraća poslednji snimak menija (pravi ga po potrebi i kešira do 12 h).</summary>
    /// <remarks>
    /// Pravljenje snimka ide kroz više upita (settings → porezi → kategorije → proizvodi → grupe
    /// modifikatora) ⇒ pod Gate-om se ponavlja provera keša, pa meni iz baze pravi
    /// jedan, ne N konkurentnih zahteva.
    /// </remarks>
    public async Task<MenuSnapshotEntry> GetSnapshotAsync(CancellationToken ct)
    {
        if (_cache.TryGetValue(CacheKey, out MenuSnapshotEntry? cached) && cached is not null)
            return cached;
        await Gate.WaitAsync(ct);
        try
        {
            // This check is repeated after the wait because another caller may have filled the
            // cache while this one was blocked.
            if (_cache.TryGetValue(CacheKey, out cached) && cached is not null)
                return cached;
            var snapshot = await BuildAsync(ct);
            // The absolute 12-hour expiry bounds how stale the menu can be if an invalidation is
            // ever missed.
            _cache.Set(CacheKey, snapshot, TimeSpan.FromHours(12));
            return snapshot;
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// Briše keširani snimak bez obaveštavanja kasa.
    /// </summary>
    public void InvalidateSilently() => _cache.Remove(CacheKey);

    /// <summary>
    /// Briše keš, pravi novi snimak nakon promene menija i obaveštava sve povezane kase.
    /// </summary>
    public async Task InvalidateAsync(CancellationToken ct)
    {
        // The entry is removed before the rebuild, and the rebuild always runs under the gate so a
        // build that started on the old data cannot leave its snapshot cached. The event then
        // carries the new version.
        _cache.Remove(CacheKey);
        _qrMenu?.Changed();
        MenuSnapshotEntry snapshot;
        await Gate.WaitAsync(ct);
        try
        {
            snapshot = await BuildAsync(ct);
            _cache.Set(CacheKey, snapshot, TimeSpan.FromHours(12));
        }
        finally
        {
            Gate.Release();
        }
        // Terminals are notified only after the new snapshot is cached, so a fetch triggered by
        // the event finds it ready.
        await _events.MenuChanged(new MenuChangedEvent(snapshot.Snapshot.Version, _time.GetLocalNow()));
    }

    private async Task<MenuSnapshotEntry> BuildAsync(CancellationToken ct)
    {
        var settings = await _settings.GetAsync(_db, ct);
        var taxes = await _db.TaxRates.AsNoTracking().Where(x => x.IsActive).OrderBy(x => x.RatePercent).ToListAsync(ct);
        var categories = await _db.Categories.AsNoTracking().Where(x => x.IsActive).OrderBy(x => x.SortOrder).ThenBy(x => x.Name).ToListAsync(ct);
        var products = await _db.Products.AsNoTracking()
            .Include(x => x.Portions)
            .Include(x => x.ModifierGroups)
            .Where(x => x.IsActive)
            .OrderBy(x => x.SortOrder).ThenBy(x => x.Name)
            .AsSplitQuery()
            .ToListAsync(ct);
        var modifierGroups = await _db.ModifierGroups.AsNoTracking()
            .Include(x => x.Modifiers)
            .Where(x => x.IsActive)
            .OrderBy(x => x.SortOrder)
            .ToListAsync(ct);

        // This holds all tax rates, including inactive ones, so a product still tied to an
        // inactive rate gets its percent. A missing id maps to 0.
        var taxById = await _db.TaxRates.AsNoTracking().ToDictionaryAsync(t => t.Id, t => t.RatePercent, ct);
        // Proizvod iz neaktivne kategorije ne ulazi u snimak.
        var activeCategoryIds = categories.Select(c => c.Id).ToHashSet();
        var taxDtos = taxes.Select(t => Mapping.ToDto(t)).ToList();
        var categoryDtos = categories.Select(c => Mapping.ToDto(c)).ToList();
        var productDtos = products
            .Where(p => activeCategoryIds.Contains(p.CategoryId))
            .Select(p => Mapping.ToDto(p, taxById.GetValueOrDefault(p.TaxRateId))).ToList();
        // Only active groups are queried, but their modifiers are loaded unfiltered, so inactive
        // modifiers are dropped here.
        var groupDtos = modifierGroups
            .Select(g => Mapping.ToDto(g))
            .Select(d => d with { Modifiers = d.Modifiers.Where(m => m.IsActive).ToList() })
            .ToList();
        // Property order and names in this anonymous object determine the serialized bytes, and so
        // the hash. Reordering them changes every version.
        var content = new { taxes = taxDtos, categories = categoryDtos, products = productDtos, groups = groupDtos };

        // Heš preko sadržaja (ne vremenskog pečata) čini verziju determinističkom: isti podaci —
        // uvek ista oznaka.
        var hash = SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(content, PosJson.Options));
        // Podešavanja vage ulaze u heš SAMO kad su podešena: bez njih heš ostaje isti kao pre.
        var scaleBarcode = await ScaleBarcodeSettingsStore.FindAsync(_db, ct);
        if (scaleBarcode is not null)
            hash = SHA256.HashData([.. hash, .. JsonSerializer.SerializeToUtf8Bytes(scaleBarcode, PosJson.Options)]);
        // The version is the first 16 hex characters of the SHA-256 digest, which is 8 of its 32
        // bytes. Any change in content or scale settings changes it, and identical data always
        // gives the same version.
        var version = Convert.ToHexString(hash)[..16];

        var snapshot = new MenuSnapshotDto(
            version,
            _time.GetLocalNow(),
            settings.CurrencyCode,
            content.taxes,
            content.categories,
            content.products,
            content.groups,
            scaleBarcode);

        // The second value is the version wrapped in double quotes, the quoted form used for an
        // HTTP ETag.
        return new MenuSnapshotEntry(snapshot, $"\"{version}\"");
    }
}
