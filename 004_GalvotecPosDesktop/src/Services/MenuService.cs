/*
 * Keeps the current menu and a per-product sold-out state, and tells listeners when either
 * changes. At startup a saved snapshot can be read from disk. RefreshAsync then asks the API for a
 * newer menu, using the stored etag, builds the index on a worker thread and publishes it on the
 * UI thread. Unless in demo mode, it also writes the snapshot back to disk. Sold-out changes come
 * from realtime events or from a one-time availability snapshot, and each timestamp decides
 * whether a change wins. The availability map is shared under a lock, and menu refreshes are
 * serialized through a one-slot semaphore.
 */
using System.IO;
using System.Text.Json;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Services.Realtime;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Desktop.Services;

/// <summary>
/// Etag ile menü yenileme + disk önbelleği. Her başarılı yenilemede önbelleğe
/// yazılır.
/// </summary>
public sealed partial class MenuService : IMenuService
{
    private readonly IPosApi api;
    private readonly IUiDispatcher ui;
    private readonly ILogger<MenuService> log;
    private readonly bool writeCache;
    /// <summary>
    /// Only RefreshAsync takes this gate, so two overlapping refreshes cannot interleave their etag
    /// and Current updates.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    private string? etag;
    /// <summary>
    /// Null means the availability endpoint has not been probed yet; a realtime resync resets it to
    /// null.
    /// </summary>
    private bool? availabilitySupported;

    public MenuIndex? Current { get; private set; }

    public event EventHandler? MenuUpdated;
    public event EventHandler<IReadOnlyCollection<Guid>>? AvailabilityChanged;
    public bool AutoReopenAtDayStart { get; private set; } = true;

    public MenuService(IPosApi api, IUiDispatcher ui, ILogger<MenuService> log, StartupOptions options,
        IRealtimeService? realtime = null)
    {
        this.api = api;
        this.ui = ui;
        this.log = log;
        // In demo mode the disk cache is neither read by LoadFromCacheAsync nor written after a
        // refresh.
        writeCache = !options.Demo;
        if (realtime != null)
        {
            realtime.ProductAvailabilityChanged += Realtime_ProductAvailabilityChanged;
            realtime.Resynced += Realtime_Resynced;
        }
    }

    public bool IsSoldOut(Guid productId)
    {
        lock (availabilitySync)
            return availabilityByProduct.TryGetValue(productId, out var availability) && availability.SoldOut;
    }

    public void ApplyAvailability(IEnumerable<ProductAvailabilityChange> items)
    {
        var changed = new List<Guid>();
        lock (availabilitySync)
        {
            foreach (var item in items)
            {
                // A change is skipped unless it is strictly newer than the stored one, so a
                // repeated event with the same ChangedAt (for example 10:00 against a stored
                // 10:00) is dropped.
                if (availabilityByProduct.TryGetValue(item.ProductId, out var current)
                    && current.ChangedAt is { } currentChangedAt
                    && item.ChangedAt <= currentChangedAt)
                    continue;
                // The sold-out time falls back to the change time, so a sold-out item with no
                // SoldOutAt and a ChangedAt of 12:05 is stored as sold out at 12:05; an available
                // item stores null.
                var next = new ProductAvailabilityState(item.SoldOut ? item.SoldOutAt ?? item.ChangedAt : null,
                    item.ChangedAt);
                availabilityByProduct[item.ProductId] = next;
                // A product with no stored entry is compared against the default state, and only a
                // flip of SoldOut is reported.
                if (current.SoldOut != next.SoldOut)
                    changed.Add(item.ProductId);
            }
        }
        // The event is raised after the lock is released, on whatever thread delivered the change.
        if (changed.Count > 0)
            AvailabilityChanged?.Invoke(this, changed);
    }

    public async Task<bool> EnsureAvailabilitySupportAsync(CancellationToken ct = default)
    {
        if (availabilitySupported is { } supported)
            return supported;
        var snapshot = await api.GetProductAvailabilityAsync(ct);
        // A null snapshot is taken to mean the server has no availability support, and that answer
        // is cached until the next resync.
        if (snapshot is null)
        {
            availabilitySupported = false;
            return false;
        }
        AutoReopenAtDayStart = snapshot.AutoReopenAtDayStart;
        availabilitySupported = true;
        // Items without a ChangedAt are filtered out first, which makes the null-forgiving Value
        // access safe.
        ApplyAvailability(snapshot.Items.Where(i => i.ChangedAt is not null).Select(i => new ProductAvailabilityChange(
            i.ProductId, i.SoldOut, i.SoldOutAt, i.SoldOutBy, i.SoldOutSource, i.ChangedAt!.Value)));
        return true;
    }

    public void MarkAvailabilityUnsupported()
        => availabilitySupported = false;

    /// <summary>Açılışta diskten okur — ağ beklemez.</summary>
    public async Task LoadFromCacheAsync(CancellationToken ct = default)
    {
        // A menu already in memory from a refresh is never overwritten by the older disk copy.
        if (!writeCache || Current != null || !File.Exists(AppPaths.MenuCache))
            return;
        try
        {
            var index = await Task.Run(async () =>
            {
                await using var stream = new FileStream(AppPaths.MenuCache,
                    FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, useAsync: true);
                var cache = await JsonSerializer.DeserializeAsync<MenuCacheFile>(stream, PosJson.Options, ct)
                    .ConfigureAwait(false);
                if (cache?.Snapshot == null)
                    return null;
                // The etag is kept only when the file yields a snapshot, so that the first refresh
                // can send it.
                etag = cache.ETag; // sonraki yenileme 304 dönebilsin
                return new MenuIndex(cache.Snapshot);
            }, ct).ConfigureAwait(false);
            if (index != null)
                Apply(index, "menu-cache");
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            log.LogWarning(ex, "Menu cache unreadable");
        }
    }

    /// <returns>Menü gerçekten değiştiyse true.</returns>
    public async Task<bool> RefreshAsync(CancellationToken ct = default)
    {
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The etag is sent only when a menu is loaded; with none, the server must return a
            // full snapshot.
            var result = await api.GetMenuSnapshotAsync(Current == null ? null : etag, ct).ConfigureAwait(false);
            // A not-modified or empty result leaves Current and the etag as they were.
            if (result.NotModified || result.Snapshot == null)
                return false;

            var index = await Task.Run(() => new MenuIndex(result.Snapshot), ct).ConfigureAwait(false);
            etag = result.ETag;
            Apply(index, "menu-changed");
            if (writeCache)
                _ = PersistAsync(new MenuCacheFile(result.ETag, result.Snapshot));
            return true;
        }
        finally
        {
            gate.Release();
        }
    }

    private readonly object availabilitySync = new();
    private readonly Dictionary<Guid, ProductAvailabilityState> availabilityByProduct = new();

    private void Apply(MenuIndex index, string reason)
    {
        log.LogInformation("Menu ready ({Reason}): version {Version}, {Categories} cats, {Products} prods",
            reason, index.Version, index.Categories.Count, index.ProductCount);
        // Event delegate'leri UI thread'inde (WPF bağlama nesneleri) çalışır —
        // arka plan thread'inden Current mutasyonu + event fırlatmak menü
        // ekranını yarış koşuluna açardı.
        ui.Post(() =>
        {
            // The merge runs before Current is set, so MenuUpdated handlers already see the merged
            // sold-out state.
            MergeKnownAvailability(index.Snapshot.Products);
            Current = index;
            MenuUpdated?.Invoke(this, EventArgs.Empty);
        });
    }

    private void MergeKnownAvailability(IReadOnlyList<ProductDto> products)
    {
        lock (availabilitySync)
        {
            var next = new Dictionary<Guid, ProductAvailabilityState>(products.Count);
            foreach (var product in products)
            {
                var incoming = new ProductAvailabilityState(product.SoldOutAt, product.AvailabilityChangedAt);
                // The stored state wins only if it has a ChangedAt and the menu's has none or an
                // older one. A stored 10:05 beats a menu value of 10:00, while equal times take
                // the menu's value.
                next[product.Id] = availabilityByProduct.TryGetValue(product.Id, out var current)
                    && current.ChangedAt is { } currentChangedAt
                    && (incoming.ChangedAt is not { } incomingChangedAt
                        || currentChangedAt > incomingChangedAt)
                    ? current
                    : incoming;
            }
            // Rebuilding from the new product list drops the state of products that are no longer
            // on the menu.
            availabilityByProduct.Clear();
            foreach (var (productId, availability) in next)
                availabilityByProduct[productId] = availability;
        }
    }

    private readonly partial record struct ProductAvailabilityState(DateTimeOffset? SoldOutAt, DateTimeOffset? ChangedAt);

    private sealed record MenuCacheFile(string? ETag, MenuSnapshotDto Snapshot);

    private async Task PersistAsync(MenuCacheFile cache)
    {
        try
        {
            // Passing no cancellation token lets the cache write finish even after the refresh's
            // token is cancelled.
            await AppPaths.WriteAtomicAsync(AppPaths.MenuCache, stream => JsonSerializer.SerializeAsync(
                    stream, cache, PosJson.Options, cancellationToken: default))
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log.LogWarning(ex, "Menu could not be cached");
        }
    }
    private void Realtime_ProductAvailabilityChanged(object? sender, ProductAvailabilityChangedEvent e)
        => ApplyAvailability(e.Items);

    private void Realtime_Resynced(object? sender, EventArgs e)
    {
        // Clearing the flag makes the next EnsureAvailabilitySupportAsync call fetch a full
        // availability snapshot again.
        availabilitySupported = null;
    }
}
