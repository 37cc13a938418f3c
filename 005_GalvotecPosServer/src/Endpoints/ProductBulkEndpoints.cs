/*
 * Defines four POST endpoints on the menu route group: bulk product change preview, bulk apply,
 * undo, and moving station names. Preview and apply share RunAsync, which loads the chosen
 * products tracked and applies one kind of change (category, tax, stations or price) to each. For
 * every product that actually changed, it returns a before/after text line and a snapshot. Preview
 * clears the change tracker and drops the snapshots, while apply saves them for the client to send
 * back to undo. UndoAsync restores either only the operation's field, skipping fields edited
 * since, or the whole stored snapshot. MoveStationsAsync rewrites station lists on products and
 * categories.
 */
namespace Galvotec.Pos.Server.Endpoints;

using System.Globalization;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Security;
using Galvotec.Pos.Server.Services;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// Ürün toplu işlemi: tek istekte birden çok üründe aynı değişiklik ve seçime bağlı
/// göreli fiyat düzenlemesi. Önizleme aynı hesabın yazmasız yolu;
/// uygulama bir geri alma görüntüsü döndürür, geri alma ise yalnızca değiştirilmiş
/// alanın yeniden doğrulanabildiği üründe o alanı alır.
/// </summary>
public static class ProductBulkEndpoints
{
    /// <summary>
    /// Formats the before/after texts with Turkish number formatting, so decimals use a comma.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    public static void Map(RouteGroupBuilder menu)
    {
        menu.MapPost("/products/bulk/preview", async (ProductBulkRequest r, PosDbContext db, OpContextFactory f, CancellationToken ct) =>
        {
            (await f.CreateAsync("menu.product-bulk-preview", ct: ct)).Require(Permission.ManageMenu);
            var preview = await RunAsync(db, r, ct);
            // RunAsync has already mutated tracked entities in memory; clearing the tracker
            // discards them, and SaveChangesAsync is never called here.
            db.ChangeTracker.Clear();
            // Undo data is stripped because a preview has written nothing that could be undone.
            return preview with { Undo = [] };
        })
            .RequirePermission(Permission.ManageMenu)
            .WithSummary("Toplu işlem önizlemesi: hiçbir şey yazmaz.");
        menu.MapPost("/products/bulk", async (
            ProductBulkRequest r, PosDbContext db, OpContextFactory f, MenuService m, CancellationToken ct) =>
        {
            (await f.CreateAsync("menu.product-bulk", ct: ct)).Require(Permission.ManageMenu);
            var result = await RunAsync(db, r, ct);
            // Every product modified by RunAsync is written in a single SaveChangesAsync call.
            await db.SaveChangesAsync(ct);
            // The menu service is only invalidated when at least one product really changed.
            if (result.Changed > 0)
                await m.InvalidateAsync(ct);
            return result;
        })
            .RequirePermission(Permission.ManageMenu)
            .AddEndpointFilter<IdempotencyFilter>()
            .WithSummary("Toplu işlem: tek işlemde yazar, geri alma görüntüsünü döndürür.");

        menu.MapPost("/products/bulk/undo", async (
            ProductBulkUndoRequest r, PosDbContext db, OpContextFactory f, MenuService m, CancellationToken ct) =>
        {
            (await f.CreateAsync("menu.product-bulk-undo", ct: ct)).Require(Permission.ManageMenu);
            var restored = await UndoAsync(db, r, ct);
            await db.SaveChangesAsync(ct);
            await m.InvalidateAsync(ct);
            // Skipped is items minus restored, so snapshots for missing products, rejected rows
            // and duplicate rows all count as skipped.
            return new ProductBulkResultDto(restored, r.Items.Count - restored, [], []);
        })
            .RequirePermission(Permission.ManageMenu)
            .AddEndpointFilter<IdempotencyFilter>()
            .WithSummary("Toplu işlemi geri alır: yalnız işlem türünün alanları; sonradan değişen alana ve silinmiş ürüne dokunmaz.");

        // The menu service is invalidated even when no product or category matched.
        menu.MapPost("/stations/move", async (
            StationMoveRequest r, PosDbContext db, OpContextFactory f, MenuService m, CancellationToken ct) =>
        {
            (await f.CreateAsync("menu.station-move", ct: ct)).Require(Permission.ManageMenu);
            var result = await MoveStationsAsync(db, r, ct);
            await db.SaveChangesAsync(ct);
            await m.InvalidateAsync(ct);
            return result;
        })
            .RequirePermission(Permission.ManageMenu)
            .AddEndpointFilter<IdempotencyFilter>()
            .WithSummary("Yazıcı silinirken ürün ve grupları başka istasyona taşır.");
    }

    /// <summary>
    /// Loads products tracked, so that edits are saved, with portions and channel prices fetched by
    /// separate split queries.
    /// </summary>
    private static IQueryable<Product> Tracked(PosDbContext db, IReadOnlyCollection<Guid> ids) =>
        db.Products.Include(p => p.Portions).Include(p => p.ChannelPrices).AsSplitQuery()
            .Where(p => ids.Contains(p.Id));

    internal static async Task<ProductBulkResultDto> RunAsync(PosDbContext db, ProductBulkRequest r, CancellationToken ct)
    {
        // Duplicate ids are removed first so the count check compares distinct ids; any unknown id
        // rejects the whole request.
        var ids = r.ProductIds.Distinct().ToList();
        var items = await Tracked(db, ids).ToListAsync(ct);
        if (items.Count != ids.Count)
            throw new DomainException("validation_failed");
        // All categories and tax rates are loaded once without tracking, as lookup tables for
        // every product.
        var categories = await db.Categories.AsNoTracking().ToDictionaryAsync(c => c.Id, ct);
        var taxes = await db.TaxRates.AsNoTracking().ToDictionaryAsync(t => t.Id, ct);
        var lines = new List<ProductBulkLineDto>();
        var snaps = new List<ProductBulkSnapshot>();
        // Lines and snapshots come back in menu order: SortOrder first, then Name.
        foreach (var p in items.OrderBy(p => p.SortOrder).ThenBy(p => p.Name))
        {
            // Taken before the Apply call, so it holds the old values; After is filled in only for
            // changed products.
            var snap = Snapshot(p);
            var (before, after) = r.Kind switch
            {
                ProductBulkKind.Category => ApplyCategory(p, r, categories),
                ProductBulkKind.Tax => ApplyTax(p, r, taxes),
                ProductBulkKind.Stations => ApplyStations(p, r, categories),
                ProductBulkKind.Price => ApplyPrice(p, r),
                _ => throw new DomainException("validation_failed"),
            };
            // An unchanged product adds no line or snapshot and counts as skipped. For example, 5
            // products with 2 already in the target category give Changed 3 and skipped 2.
            if (before == after) continue;
            lines.Add(new ProductBulkLineDto(p.Id, p.Name, before, after));
            snaps.Add(snap with { After = Snapshot(p) });
        }
        return new ProductBulkResultDto(lines.Count, items.Count - lines.Count, lines, snaps);
    }

    private static ProductBulkSnapshot Snapshot(Product p) => new(
        p.Id, p.CategoryId, p.TaxRateId, p.KitchenStation,
        StationList.Parse(p.ExtraStations, p.KitchenStation),
        p.Price,
        p.Portions.Select(x => new ProductBulkPortionPrice(x.Id, x.Price)).ToList(),
        p.ChannelPrices.Select(c => new ProductBulkChannelPrice(c.PortionId, c.Channel, c.Price)).ToList(),
        null);

    // Verilmeyen alanları ürünün mevcut değerleriyle olduğu gibi kopyalar.
    private static void Keep(
        Product p,
        Guid? categoryId = null,
        Guid? taxRateId = null,
        decimal? price = null) => p.Update(
        categoryId ?? p.CategoryId, p.Name, p.Description,
        price ?? p.Price, taxRateId ?? p.TaxRateId,
        p.Barcode, p.ShortCode, p.KitchenStation,
        p.IsOpenPrice, p.SortOrder, p.IsActive);

    private static (string Before, string After) ApplyCategory(
        Product p, ProductBulkRequest r, Dictionary<Guid, Category> categories)
    {
        // Validation sits inside the per-product call, so an empty product list returns 0/0
        // without checking the category.
        if (r.CategoryId is not { } id || !categories.TryGetValue(id, out var target))
            throw new DomainException("validation_failed");
        // If the current category no longer exists, the before text is empty and its stations are
        // not compared.
        var before = categories.TryGetValue(p.CategoryId, out var old) ? old.Name : string.Empty;
        if (p.CategoryId == id)
            return (before, before);
        // Ürünün ayrı bölümleri eski grubun birebir kopyasıysa temizlenir; ürün yeni grubu izler.
        if (old is not null && Own(p).SequenceEqual(GroupOf(old), StringComparer.OrdinalIgnoreCase))
            p.SetStations([]);
        Keep(p, categoryId: id);
        return (before, target.Name);
    }

    private static (string Before, string After) ApplyTax(
        Product p, ProductBulkRequest r, Dictionary<Guid, TaxRate> taxes)
    {
        if (r.TaxRateId is not { } id || !taxes.TryGetValue(id, out var target))
            throw new DomainException("validation_failed");
        var before = taxes.TryGetValue(p.TaxRateId, out var old) ? Percent(old.RatePercent) : string.Empty;
        if (p.TaxRateId == id)
            return (before, before);
        Keep(p, taxRateId: id);
        return (before, Percent(target.RatePercent));
    }

    /// <summary>
    /// For example, 18 gives "%18" and 8.5 gives "%8,5"; up to two decimals are kept.
    /// </summary>
    private static string Percent(decimal rate) => "%" + rate.ToString("0.##", Tr);

    /// <summary>Ürünün kendi kayıtlı bölümleri (normalize).</summary>
    private static List<string> Own(Product p) => string.IsNullOrWhiteSpace(p.KitchenStation)
        ? []
        : [p.KitchenStation, .. StationList.Parse(p.ExtraStations, p.KitchenStation)];

    /// <summary>Kategorinin kendi gerçek grubu.</summary>
    private static List<string> GroupOf(Category c) => string.IsNullOrWhiteSpace(c.KitchenStation)
        ? []
        : [c.KitchenStation, .. StationList.Parse(c.ExtraStations, c.KitchenStation)];

    /// <summary>Gösterim için: üründe ayrı bölüm varsa o, yoksa mutfak grubu.</summary>
    private static string StationsText(List<string> own, List<string> group) =>
        own.Count > 0 ? string.Join(" + ", own)
        : group.Count > 0 ? $"{string.Join(" + ", group)} (grup)"
        : "Seçilmedi";

    private static (string Before, string After) ApplyStations(
        Product p, ProductBulkRequest r, Dictionary<Guid, Category> categories)
    {
        var group = categories.TryGetValue(p.CategoryId, out var c) ? GroupOf(c) : [];
        var own = Own(p);
        // Names are trimmed, blanks dropped and duplicates removed case-insensitively, keeping the
        // first spelling.
        var names = r.Stations.Select(s => s?.Trim() ?? string.Empty).Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Işlem yalnız üründeki AYRI bölüm seçimini etkiler; grup (kategori) güncellemez.
        var start = own.Count > 0 ? own : group; // ayrı yoksa "ekle/çıkar" sanal liste üzerinden yapılır
        // For example, with no own stations and group [Grill, Bar], Add "Pizza" gives [Grill, Bar,
        // Pizza] and Remove "Bar" gives [Grill]. Replace uses the names as given.
        var next = r.StationMode switch
        {
            ProductBulkStationMode.Add => start.Concat(names.Where(n => !start.Contains(n, StringComparer.OrdinalIgnoreCase))).ToList(),
            ProductBulkStationMode.Remove => start.Where(s => !names.Contains(s, StringComparer.OrdinalIgnoreCase)).ToList(),
            ProductBulkStationMode.Replace => names,
            ProductBulkStationMode.Clear => [],
            _ => throw new DomainException("validation_failed"),
        };
        // Checked after next is computed, but before anything is written, so an empty name list
        // rejects every mode except Clear.
        if (r.StationMode != ProductBulkStationMode.Clear && names.Count == 0)
            throw new DomainException("validation_failed");
        // Sonuç grupla birebir aynıysa ayrı bölüm yok demektir (boş).
        if (next.SequenceEqual(group, StringComparer.OrdinalIgnoreCase))
            next = [];
        // Comparing the display texts decides whether anything changed; for example, an own list
        // equal to the group shows as the group and counts as unchanged.
        var before = StationsText(own, group);
        var after = StationsText(next, group);
        if (before == after) return (before, before);
        p.SetStations(next);
        return (before, after);
    }

    private static (string Before, string After) ApplyPrice(Product p, ProductBulkRequest r)
    {
        // Percent must lie in -90..300 inclusive, checked for each product before any price is
        // touched.
        if (r.Percent is < -90 or > 300)
            throw new DomainException("validation_failed");
        decimal Apply(decimal v) => MenuPriceMath.Apply(v, r.Percent, r.RoundTo);
        // A product changes if its base price, any portion price or any channel price moves after
        // applying percent and rounding.
        var portionsChanged = p.Portions.Any(x => Apply(x.Price) != x.Price);
        var channelsChanged = p.ChannelPrices.Any(x => Apply(x.Price) != x.Price);
        if (Apply(p.Price) == p.Price && !portionsChanged && !channelsChanged)
            return (string.Empty, string.Empty);
        // The displayed price is the first portion by SortOrder, or the base price when there are
        // no portions.
        var before = p.Portions.Count > 0 ? p.Portions.OrderBy(x => x.SortOrder).First().Price : p.Price;
        var next = Apply(before);
        Keep(p, price: Apply(p.Price));
        if (portionsChanged)
            p.SyncPortions(p.Portions.Select(x => ((Guid?)x.Id, x.Name, Apply(x.Price), x.SortOrder)).ToList());
        p.ScaleChannelPrices(Apply);
        var beforeText = before.ToString("0.00", Tr);
        // If rounding leaves the displayed price the same while other prices moved, the after text
        // marks that other prices changed, so the line is not dropped as unchanged.
        return (beforeText, next == before ? beforeText + " (diğer fiyatlar değişti)" : next.ToString("0.00", Tr));
    }

    internal static async Task<int> UndoAsync(PosDbContext db, ProductBulkUndoRequest r, CancellationToken ct)
    {
        // Products that no longer exist are silently skipped, and their rows count as not
        // restored.
        var ids = r.Items.Select(i => i.ProductId).Distinct().ToList();
        var items = await Tracked(db, ids).ToDictionaryAsync(p => p.Id, ct);
        // Only the id sets are needed, to check that a snapshot's category and tax still exist.
        var categories = (await db.Categories.AsNoTracking().Select(c => c.Id).ToListAsync(ct)).ToHashSet();
        var taxes = (await db.TaxRates.AsNoTracking().Select(t => t.Id).ToListAsync(ct)).ToHashSet();
        var restored = 0;
        foreach (var s in r.Items)
        {
            if (!items.TryGetValue(s.ProductId, out var p)) continue;
            // With a kind, only that operation's fields are restored. Without one, the row's
            // stored values are written wholesale.
            if (r.Kind is { } kind)
            {
                if (UndoKind(p, s, kind, categories, taxes)) restored++;
                continue;
            }
            // Değer-tabanlı geri alma: satırın kayıtlı görüntüsü doğrudan yazılır.
            if (!categories.Contains(s.CategoryId) || !taxes.Contains(s.TaxRateId))
                continue;
            // Category, tax and base price are all overwritten from the snapshot, regardless of
            // later edits.
            Keep(p, categoryId: s.CategoryId, taxRateId: s.TaxRateId, price: s.Price);
            // The stations stored in the snapshot itself are written back.
            p.SetStations(AfterStations(s));
            var old = s.Portions.ToDictionary(x => x.PortionId, x => x.Price);
            // Portions are matched by id; a portion missing from the snapshot keeps its current
            // price.
            p.SyncPortions(p.Portions.Select(x => ((Guid?)x.Id, x.Name, old.TryGetValue(x.Id, out var v) ? v : x.Price, x.SortOrder)).ToList());
            // Channel prices for portions that no longer exist are dropped, while product-level
            // ones (null portion) are always kept.
            var alive = p.Portions.Select(x => x.Id).ToHashSet();
            p.SetChannelPrices(s.ChannelPrices
                .Where(c => c.PortionId is not { } pid || alive.Contains(pid))
                .Select(c => ((Guid?)c.PortionId, c.Channel, c.Price)).ToList());
            restored++;
        }
        return restored;
    }

    // Yalnız işlem türünün alanı kayıtlı görüntüye döndürülür; alan işlemden sonra
    // yeniden değiştiyse satır atlanır.
    private static bool UndoKind(Product p, ProductBulkSnapshot s, ProductBulkKind kind, HashSet<Guid> categories, HashSet<Guid> taxes)
    {
        // After is the state right after the operation. When it is null, the "changed since"
        // checks are skipped and the restore is unconditional.
        var a = s.After;
        var own = Own(p);
        var stationsUnchanged = a is null || own.SequenceEqual(AfterStations(a), StringComparer.OrdinalIgnoreCase);
        switch (kind)
        {
            case ProductBulkKind.Category:
                // && binds tighter than ||, so the row is skipped if the old category is gone or
                // the category was changed again after the operation.
                if (!categories.Contains(s.CategoryId) || a is not null && p.CategoryId != a.CategoryId)
                    return false;
                Keep(p, categoryId: s.CategoryId);
                // Stations, which the category change may have cleared, are restored only if they
                // still match the After state.
                if (stationsUnchanged) p.SetStations(AfterStations(s));
                return true;
            case ProductBulkKind.Tax:
                if (!taxes.Contains(s.TaxRateId) || a is not null && p.TaxRateId != a.TaxRateId)
                    return false;
                Keep(p, taxRateId: s.TaxRateId);
                return true;
            case ProductBulkKind.Stations:
                if (!stationsUnchanged) return false;
                p.SetStations(AfterStations(s));
                return true;
            case ProductBulkKind.Price:
                return UndoPrices(p, s, a);
            default:
                throw new DomainException("validation_failed");
        }
    }

    /// <summary>
    /// The kitchen station comes first, then the extras; a null kitchen station gives an empty
    /// list.
    /// </summary>
    private static List<string> AfterStations(ProductBulkSnapshot s) =>
        s.KitchenStation is { } k ? [k, .. s.ExtraStations ?? []] : [];

    private static bool UndoPrices(Product p, ProductBulkSnapshot s, ProductBulkSnapshot? a)
    {
        var changed = false;
        // The base price is restored only if it still equals the After price.
        if (a is null || p.Price == a.Price) { changed |= p.Price != s.Price; Keep(p, price: s.Price); }
        var oldPortions = s.Portions.ToDictionary(x => x.PortionId, x => x.Price);
        var afterPortions = a?.Portions.ToDictionary(x => x.PortionId, x => x.Price);
        // A portion is reverted only if it is in the old snapshot and its price still equals the
        // After price. For example, 10 raised to 11 and still 11 goes back to 10; if it has since
        // been set to 12, it stays 12.
        bool SameAsAfter(Guid id, decimal now) => oldPortions.ContainsKey(id)
            && (afterPortions is null || afterPortions.TryGetValue(id, out var v) && v == now);
        // Changed counts only real differences, so a product whose prices already match the old
        // values reports not restored.
        changed |= p.Portions.Any(x => SameAsAfter(x.Id, x.Price) && x.Price != oldPortions[x.Id]);
        p.SyncPortions(p.Portions.Select(x => ((Guid?)x.Id, x.Name, SameAsAfter(x.Id, x.Price) ? oldPortions[x.Id] : x.Price, x.SortOrder)).ToList());
        var changes = p.ChannelPrices.Select(c =>
        {
            // A channel price with no old value keeps its current price.
            var before = Get(s.ChannelPrices, c.PortionId, c.Channel);
            var unchanged = before is not null && (a is null || Get(a.ChannelPrices, c.PortionId, c.Channel) == c.Price);
            // The changed flag is set inside Select; the ToList below forces evaluation before
            // changed is returned.
            changed |= unchanged && c.Price != before!.Value;
            return ((Guid?)c.PortionId, c.Channel, unchanged ? before!.Value : c.Price);
        }).ToList();
        p.SetChannelPrices(changes);
        return changed;
    }

    /// <summary>
    /// Returns the first price matching both portion and channel, or null if there is none.
    /// </summary>
    private static decimal? Get(IEnumerable<ProductBulkChannelPrice> list, Guid? portion, OrderType channel) =>
        list.Where(c => c.PortionId == portion && c.Channel == channel).Select(c => (decimal?)c.Price).FirstOrDefault();

    internal static async Task<StationMoveResultDto> MoveStationsAsync(PosDbContext db, StationMoveRequest r, CancellationToken ct)
    {
        // Source names are trimmed and compared case-insensitively; a blank To means the matching
        // names are removed rather than renamed.
        var from = r.From.Select(s => s?.Trim() ?? string.Empty).Where(s => s.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var to = string.IsNullOrWhiteSpace(r.To) ? null : r.To.Trim();
        // Rejects an empty source set, or a target that is itself one of the sources.
        if (from.Count == 0 || (to is not null && from.Contains(to))) throw new DomainException("validation_failed");
        // Returns null when no name matches, so untouched entities are neither rewritten nor
        // counted. For example, [A, B] with from {A} and to B becomes [B, B], then [B] after
        // Distinct.
        List<string>? Move(List<string> current) => current.Any(from.Contains)
            ? current.SelectMany(s => from.Contains(s) ? to is null ? Array.Empty<string>() : new[] { to } : new[] { s }).Distinct(StringComparer.OrdinalIgnoreCase).ToList()
            : null;
        var products = 0;
        // Only products with some station stored are loaded, and they are tracked so SetStations
        // is saved.
        foreach (var p in await db.Products.Where(p => p.KitchenStation != null || p.ExtraStations != null).ToListAsync(ct))
        {
            // Own is empty when KitchenStation is blank, so such a product's extra stations are
            // not moved.
            if (Move(Own(p)) is { } next) { p.SetStations(next); products++; }
        }
        var categories = 0;
        foreach (var c in await db.Categories.Where(c => c.KitchenStation != null || c.ExtraStations != null).ToListAsync(ct))
        {
            if (Move(GroupOf(c)) is { } next) { c.SetStations(next); categories++; }
        }
        return new StationMoveResultDto(products, categories);
    }
}
