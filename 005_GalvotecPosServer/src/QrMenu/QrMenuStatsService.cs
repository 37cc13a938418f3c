/*
 * Builds QR menu analytics for a date range and optional category and hour window, and writes a
 * chosen product order back to a category. GetAsync reads the cached menu snapshot and
 * hidden-product metadata, aggregates QR view and click counts, closed-order sales and, when
 * margins may be shown, sale stock costs. It feeds per-product quantity and unit profit into menu
 * engineering classification and builds per-product rows, category rows and per-category sort
 * suggestions. ApplyOrderAsync renumbers the category's active products, saves, invalidates the
 * menu cache and raises the change signal so readers pick up the new order.
 */
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.QrMenu;
using Galvotec.Pos.Data;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.QrMenu;
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Security;
using Galvotec.Pos.Server.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.QrMenu;

public sealed class QrMenuStatsService
{
    /// <summary>
    /// Largest allowed gap between From and To, counted as day-number difference, so a single-day
    /// query (From equal to To) counts as 0.
    /// </summary>
    public const int MaxRangeDays = 366;

    /// <summary>
    /// ItemType values used as the first half of the stats dictionary key, telling category
    /// counters apart from product counters.
    /// </summary>
    private const byte ItemCategory = 0;
    private const byte ItemProduct = 1;

    private readonly PosDbContext db;
    private readonly MenuService menu;
    private readonly OpContextFactory ops;
    private readonly QrMenuSignal signal;
    private readonly QrMenuStatsSync sync;
    private readonly ServerLicense license;
    private readonly IHttpContextAccessor http;

    public QrMenuStatsService(PosDbContext db, MenuService menu, OpContextFactory ops,
        QrMenuSignal signal, QrMenuStatsSync sync, ServerLicense license, IHttpContextAccessor http)
    { this.db = db; this.menu = menu; this.ops = ops; this.signal = signal; this.sync = sync; this.license = license; this.http = http; }

    /// <summary>
    /// Hours only filter QR counters and the sales used for popularity and suggestions; net sales
    /// for unit profit span whole days.
    /// </summary>
    public async Task<QrMenuStatsDto> GetAsync(QrMenuStatsQuery q, CancellationToken ct)
    {
        // Maliyet/marj panelin yalnızca Cost.View+Reports.View'ı olana gider; aynı lisans verisi ayrı kapıyla.
        var showMargin = CanSeeMargin(http.HttpContext?.User);

        // Rejects a reversed range or one wider than MaxRangeDays; for example day numbers 100 to
        // 466 (gap 366) pass, but 100 to 467 fail.
        if (q.To < q.From || q.To.DayNumber - q.From.DayNumber > MaxRangeDays)
            throw new RequestValidationException(new()
            {
                ["To"] = new[] { $"Bitiş tarihi başlangıç ile aynı / sonrası ve en fazla {MaxRangeDays} aralığında olmalı." }
            });

        var snap = await menu.GetSnapshotAsync(ct);
        var menuData = snap.Snapshot;
        // Gizlenen ürünlerin botta menüde görünmemesi gibi, popülerlik sıralamasına da GİRMEZ
        // (satıldığı halde listede görünmemesi açıklanabilir değil) — metaları okumak yeter.
        var metas = await QrMenuStore.GetProductsAsync(db, ct);
        // Keyed by Id so products can be kept only when their category is active and matches the
        // optional category filter.
        var categories = menuData.Categories.Where(c => c.IsActive
            && (q.CategoryId is null || c.Id == q.CategoryId)).ToDictionary(c => c.Id);
        var products = menuData.Products.Where(p => p.IsActive && categories.ContainsKey(p.CategoryId)
            && !(metas.TryGetValue(p.Id, out var m) && m.Hidden)).ToList();

        // Grouping by item and hour happens in the database; the hour window is applied afterwards
        // in memory because InHours cannot be translated.
        var statRows = await db.QrMenuStats.AsNoTracking()
                .Where(s => s.Day >= q.From && s.Day <= q.To)
                .GroupBy(s => new { s.ItemType, s.ItemId, s.Hour })
                .Select(g => new { g.Key.ItemType, g.Key.ItemId, g.Key.Hour,
                    Views = g.Sum(x => x.Views), Clicks = g.Sum(x => x.Clicks) })
                .ToListAsync(ct);
        // Taken before the hour filter, so it is true whenever any counter exists in the date
        // range, even if none fall inside the chosen hours.
        var hasStats = statRows.Count > 0;

        var stats = statRows
            .Where(s => InHours(s.Hour))
            .GroupBy(s => (s.ItemType, s.ItemId))
            .ToDictionary(g => g.Key,
                          g => (Views: g.Sum(x => x.Views), Clicks: g.Sum(x => x.Clicks)));

        // Trial-sale orders are counted only while the current license is itself a trial.
        var includeTrial = license.Current.IsTrial;

        // Net strips tax per line before summing: a total of 118 at 18 percent gives 118 * 100 /
        // 118 = 100.
        var lines = await db.OrderLines.AsNoTracking()
            .Join(db.Orders.AsNoTracking(), l => l.OrderId, o => o.Id, (l, o) => new { l, o })
            .Where(x => x.o.BusinessDate >= q.From && x.o.BusinessDate <= q.To
                     && x.o.Status == OrderStatus.Closed
                     && (includeTrial || !x.o.IsTrialSale)
                     && x.l.Status != LineStatus.Voided
                     && !x.l.IsComplimentary)
            .GroupBy(x => new { x.l.ProductId, Hour = x.l.AddedAt.Hour }, x => x.l)
            .Select(g => new { g.Key.ProductId, g.Key.Hour,
                Quantity = g.Sum(x => x.Quantity),
                Total = g.Sum(x => x.TotalAmount),
                Net = g.Sum(x => x.TotalAmount * 100 / (100 + x.TaxRatePercent)) })
            .ToListAsync(ct);

        // Unlike sales below, this ignores the hour window, so unit profit is computed from the
        // whole day's quantity and net revenue, matching the day-based stock cost query.
        var netSales = lines
            .GroupBy(l => l.ProductId)
            .ToDictionary(g => g.Key, g => (Qty: g.Sum(x => x.Quantity), Net: g.Sum(x => x.Net)));
        var sales = lines
            .Where(l => InHours(l.Hour))
            .GroupBy(l => l.ProductId)
            .ToDictionary(g => g.Key, g => (Qty: g.Sum(x => x.Quantity), Total: g.Sum(x => x.Total)));

        var unitProfit = new Dictionary<Guid, decimal>();
        if (showMargin)
        {
            // Sale-type stock movements of closed orders in the range, summed per product with the
            // sign flipped to give the consumed cost.
            var consumed = await db.StockMovements.AsNoTracking()
                    .Join(db.Orders.AsNoTracking(), m => m.OrderId, o => (Guid?)o.Id, (m, o) => new { m, o })
                    .Where(x => x.o.BusinessDate >= q.From && x.o.BusinessDate <= q.To
                             && x.o.Status == OrderStatus.Closed
                             && x.m.Type == StockMovementType.Sale
                             && x.m.ProductId != null)
                    .GroupBy(x => x.m.ProductId, x => x.m)
                    .Select(g => new { ProductId = g.Key!.Value, Cost = -g.Sum(x => x.TotalCost) })
                    .ToListAsync(ct);
            // Products with no net quantity get no unit profit; for net 500, quantity 10 and cost
            // 200 the unit profit is 50 - 20 = 30.
            foreach (var c in consumed)
                if (netSales.TryGetValue(c.ProductId, out var s) && s.Qty > 0)
                    unitProfit[c.ProductId] = Math.Round(s.Net / s.Qty - c.Cost / s.Qty, 2);
        }

        // Products without unit profit are passed with null profit.
        var eng = MenuEngineering.Classify(products.Select(p => new MenuEngineeringItem(p.Id,
            sales.TryGetValue(p.Id, out var s) ? s.Qty : 0, unitProfit.TryGetValue(p.Id, out var u) ? u : null)));
        var rows = new List<QrMenuStatsProductRow>();
        var suggestions = new List<QrMenuSortSuggestion>();
        foreach (var cat in categories.Values.OrderBy(c => c.SortOrder).ThenBy(c => c.Name))
        {
            // Ordinal name and then Id break ties so the current order is deterministic between
            // calls.
            var prods = products.Where(p => p.CategoryId == cat.Id)
                .OrderBy(p => p.SortOrder).ThenBy(p => p.Name, StringComparer.Ordinal).ThenBy(p => p.Id).ToList();
            if (prods.Count == 0) continue;

            var current = prods.Select(p => p.Id).ToList();
            // Products missing from the classification get the default MenuClass value, which
            // SuggestionRank places last.
            var cls = prods.ToDictionary(p => p.Id, p => eng.Classes.TryGetValue(p.Id, out var mc) ? mc : default(MenuClass));
            // When classification is unavailable every product ranks 0, leaving sales quantity,
            // clicks and finally the current position to decide; the last key keeps untied
            // products in their existing order.
            var suggested = prods
                .OrderBy(p => eng.Available ? SuggestionRank(cls[p.Id]) : 0)
                .ThenByDescending(p => sales.TryGetValue(p.Id, out var s) ? s.Qty : 0)
                .ThenByDescending(p => stats.TryGetValue((ItemProduct, p.Id), out var st) ? st.Clicks : 0)
                .ThenBy(p => current.IndexOf(p.Id))
                .Select(p => p.Id).ToList();
            foreach (var p in prods)
            {
                var st = stats.GetValueOrDefault((ItemProduct, p.Id));
                var s = sales.GetValueOrDefault(p.Id);
                // Current and suggested positions are 1-based.
                rows.Add(new QrMenuStatsProductRow(p.Id, p.Name, cat.Id, cat.Name, p.SortOrder,
                    st.Views, st.Clicks,
                    Ratio(st.Clicks, st.Views),
                    s.Qty, Ratio(s.Qty, st.Clicks),
                    s.Total, unitProfit.TryGetValue(p.Id, out var up) ? up : null,
                    cls[p.Id], current.IndexOf(p.Id) + 1, suggested.IndexOf(p.Id) + 1));
            }
            // A single-product category gets a row but no suggestion, since it has nothing to
            // reorder.
            if (prods.Count >= 2)
                suggestions.Add(new QrMenuSortSuggestion(cat.Id, cat.Name, current, suggested,
                    !current.SequenceEqual(suggested),
                    eng.Available ? "Popülerlik (görüntülenme→tıklama→satış) + menü mühendisliği" : "Popülerlik (görüntülenme→tıklama→satış)"));
        }

        // Sales totals come from the product rows, so hidden or inactive products are excluded,
        // and categories without any product row are dropped.
        var categoryRows = categories.Values.OrderBy(c => c.SortOrder).ThenBy(c => c.Name)
            .Select(c =>
            {
                var st = stats.GetValueOrDefault((ItemCategory, c.Id));
                var inC = rows.Where(r => r.CategoryId == c.Id).ToList();
                return new QrMenuStatsCategoryRow(c.Id, c.Name, c.SortOrder, st.Views, st.Clicks,
                    Ratio(st.Clicks, st.Views), inC.Sum(r => r.SoldQuantity), inC.Sum(r => r.NetSales));
            })
            .Where(r => rows.Any(p => p.CategoryId == r.CategoryId)).ToList();

        // Without margin visibility the reason shown is the permission message instead of the
        // engine's own reason.
        var engineering = new MenuEngineeringDto(eng.Available,
            showMargin ? eng.UnavailableReason : Tr.QrMenuCostMarginPermission, eng.PopularityThresholdPercent, eng.AverageUnitProfit,
            eng.Classes.Count(c => c.Value == MenuClass.Star), eng.Classes.Count(c => c.Value == MenuClass.Plowhorse),
            eng.Classes.Count(c => c.Value == MenuClass.Puzzle), eng.Classes.Count(c => c.Value == MenuClass.Dog));

        // Grand totals are summed from product rows, so category-level counters do not add to
        // them.
        return new QrMenuStatsDto(q.From, q.To, q.CategoryId, q.FromHour, q.ToHour, menuData.Currency, hasStats,
            sync.LastSyncAt, rows.Sum(r => r.Views), rows.Sum(r => r.Clicks),
            rows.Sum(r => r.SoldQuantity), rows.Sum(r => r.NetSales),
            showMargin, unitProfit.Count > 0,
            engineering,
            rows, categoryRows, suggestions);

        // A missing bound or equal bounds means all hours; otherwise the window is half-open and
        // wraps past midnight, so 22 to 3 keeps hours 22, 23, 0, 1 and 2.
        bool InHours(int h) => q.FromHour is null || q.ToHour is null || q.FromHour == q.ToHour
            ? true : q.FromHour < q.ToHour ? h >= q.FromHour && h < q.ToHour : h >= q.FromHour || h < q.ToHour;
    }

    /// <summary>
    /// Margins need a signed-in user holding the ViewReports permission and a license with recipe
    /// costing enabled.
    /// </summary>
    private bool CanSeeMargin(System.Security.Claims.ClaimsPrincipal? u)
        => u is not null && u.HasPermission(Permission.ViewReports) && u.HasPermission(Permission.ViewReports) && license.RecipeCostEnabled;

    /// <summary>
    /// Orders suggestions Star, Puzzle, Plowhorse, Dog, with any other value after them.
    /// </summary>
    static int SuggestionRank(MenuClass c) => c switch { MenuClass.Star => 0, MenuClass.Puzzle => 1, MenuClass.Plowhorse => 2, MenuClass.Dog => 3, _ => 4 };

    /// <summary>
    /// Returns how many products got a new SortOrder; zero means nothing was saved and no cache or
    /// signal was touched.
    /// </summary>
    public async Task<int> ApplyOrderAsync(QrMenuApplyOrderRequest r, CancellationToken ct)
    {
        var op = await ops.CreateAsync("QrMenu.ApplyOrder", false, ct);
        op.Require(Permission.ManageMenu);

        if (!await db.Categories.AnyAsync(c => c.Id == r.CategoryId, ct))
            throw new NotFoundException(Tr.NotFoundCategory, r.CategoryId);

        // Yalnız bu kategorinin AKTİF ürünleri: listede bunların dışında bir ürün gelirse
        // aksiyon sessizce tamamlanmaz — açık hata.
        var products = await db.Products
            .Where(p => p.CategoryId == r.CategoryId && p.IsActive)
            .ToListAsync(ct);
        // Duplicates are dropped keeping the first occurrence; an id that is unknown, inactive or
        // in another category fails the whole request.
        var ids = r.ProductIds.Distinct().ToList();
        if (ids.Any(id => products.All(p => p.Id != id)))
            throw new RequestValidationException(new()
            {
                ["ProductIds"] = new[] { Tr.CategorySortListMismatch }
            });

        // Listed products come first in request order, then unlisted active ones by their existing
        // SortOrder and name, so an empty list just renumbers the current order.
        var byPos = ids.Select(id => products.First(p => p.Id == id))
            .Concat(products.Where(p => !ids.Contains(p.Id)).OrderBy(p => p.SortOrder).ThenBy(p => p.Name))
            .ToList();

        int changed = 0;
        for (int i = 0; i < byPos.Count; i++)
        {
            // Steps of ten: three products get 10, 20 and 30.
            var sort = (i + 1) * 10;
            if (byPos[i].SortOrder == sort) continue;
            db.Entry(byPos[i]).Property(p => p.SortOrder).CurrentValue = sort;
            changed++;
        }

        if (changed > 0)
        {
            await db.SaveChangesAsync(ct);
            // Saved before the menu cache is invalidated and the signal raised, so reloads see the
            // new order.
            await menu.InvalidateAsync(ct);
            signal.Changed();
        }
        return changed;
    }

    /// <summary>
    /// Percentage rounded to one decimal, 3 of 8 gives 37.5; a zero or negative whole yields 0
    /// instead of dividing.
    /// </summary>
    static decimal Ratio(decimal part, decimal whole) => whole > 0 ? Math.Round(part * 100 / whole, 1) : 0;
}
