/*
 * Gathers, in one read-only pass, what the purchasing forecast needs for each stock item: lifetime
 * consumption totals, trailing-year demand, daily rows for a recent window and a year-ago window,
 * posted purchase lines, and quantities on sent or received drafts. The consumption summary is
 * refreshed first, and every date window is measured back from the business date. Each query
 * narrows to one item when one is requested. Results are grouped into dictionaries keyed by item
 * id and merged onto the loaded items; an item with no rows gets zero, null or an empty list.
 */
using System.Globalization;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Contracts.Purchasing;
using Galvotec.Pos.Core.Inventory.Forecast;
using Galvotec.Pos.Data;
using Galvotec.Pos.Data.Purchasing;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Purchasing;

public sealed partial class PurchasingService
{
    /// <summary>
    /// With singleItem set, every query below is limited to that item. seriesDays can only widen
    /// the recent and year-ago windows, never shrink them below their floors.
    /// </summary>
    private async Task<GoodsSnapshotSet> LoadAsync(
        Guid? singleItem, int seriesDays, CancellationToken ct)
    {
        // Refresh the materialized consumption table first — the forecast
        // data below depends on it.
        var refreshed = await ConsumptionSummary.RefreshAsync(db, ct);
        // Every window below is an offset from this date, and the date itself is excluded from the
        // recent and yearly windows.
        var asOf = await clock.GetBusinessDateAsync(db, ct);
        var settings = await LoadSettingsAsync(ct);
        // Read once into a local so both the yearly demand sum and the snapshots use the same
        // flag.
        var incWaste = settings.IncludeWasteInDemand;

        // AsNoTracking: a read-only forecast must not grow the change
        // tracker with thousands of snapshot rows.
        IQueryable<StockItem> itemQ = db.StockItems.AsNoTracking()
            .Include(i => i.Conversions);
        // A requested item is loaded even when inactive; otherwise only active items are loaded.
        if (singleItem is { } id) itemQ = itemQ.Where(i => i.Id == id);
        else itemQ = itemQ.Where(i => i.IsActive);
        var items = await itemQ
            .AsSplitQuery() // avoids a cartesian join
            .ToListAsync(ct);

        // Per-item lifetime totals: net quantity and the first day with
        // recorded consumption.
        var consQ = db.Set<StockDailyConsumption>().AsNoTracking();
        // consQ keeps this filter, so the yearly and daily queries below inherit the single-item
        // restriction.
        if (singleItem is { } sid) consQ = consQ.Where(d => d.StockItemId == sid);
        // Totals are keyed by every item with consumption rows. Keys for items that were not
        // loaded are never looked up.
        var totals = await consQ
            .GroupBy(d => d.StockItemId)
            .Select(g => new
            {
                Key = g.Key, Net = g.Sum(d => d.NetQuantity),
                First = g.Min(d => d.BusinessDate)
            })
            .ToDictionaryAsync(x => x.Key, ct);

        // ---------------- demand window: trailing 12 months ---------------
        // A day's demand never counts below zero.
        var yearFrom = asOf.AddDays(-365);
        // Each day is clamped before summing. For example, with waste included, sale 3, comp 0 and
        // waste -5 give -2, which counts as 0 rather than reducing the year's total.
        var yearDemand = await consQ
            .Where(d => d.BusinessDate >= yearFrom && d.BusinessDate < asOf)
            .GroupBy(d => d.StockItemId)
            .Select(g => new
            {
                Key = g.Key,
                Total = g.Sum(d =>
                    d.SaleQuantity + d.CompQuantity + (incWaste ? d.WasteQuantity : 0m) > 0m
                        ? d.SaleQuantity + d.CompQuantity + (incWaste ? d.WasteQuantity : 0m)
                        : 0m)
            })
            .ToDictionaryAsync(x => x.Key, x => x.Total, ct);

        // ------------ demand windows: recent 56d + year-ago analog --------
        var recentFrom = asOf.AddDays(-Math.Max(56, seriesDays));
        // With seriesDays 28 the floors apply: the recent window starts 56 days back and the
        // year-ago window runs from 395 to 336 days back. With seriesDays 90 they start 90 and 454
        // days back. Since 364 is 52 weeks, the year-ago window keeps weekdays aligned.
        var lyFrom = asOf.AddDays(-Math.Max(395, seriesDays + 364));
        // Unlike the recent window, this end date is inclusive.
        var lyTo = asOf.AddDays(-336);
        // Both windows fetched as a projection; no need to materialize
        // whole entities.
        var dailyRows = await consQ
            .Where(d =>
                (d.BusinessDate >= recentFrom && d.BusinessDate < asOf) ||
                (d.BusinessDate >= lyFrom && d.BusinessDate <= lyTo))
            .Select(d => new
            {
                d.StockItemId,
                d.BusinessDate,
                d.SaleQuantity,
                d.CompQuantity,
                d.WasteQuantity
            })
            .ToListAsync(ct);
        // Grouping happens in memory, and rows from both windows share one list per item. No
        // ordering is applied here.
        var dailyByItem = dailyRows
            .GroupBy(d => d.StockItemId)
            .ToDictionary(
                g => g.Key,
                g => g.Select(d => new DailyConsumption(d.BusinessDate,
                    d.SaleQuantity, d.CompQuantity, d.WasteQuantity)).ToList());

        // ----------------------------- purchases ----------------------------
        // A purchase is a stock document of the purchase type in the printed
        // status that has not been reversed, from the last 400 days.
        var purchaseFrom = asOf.AddDays(-PurchaseLookbackDays);
        // Reversal documents are excluded by requiring ReversalOfId to be null. Both the document
        // date and the lookback limit use business dates.
        var purchaseRows = await db.StockDocumentLines.AsNoTracking()
            .Join(db.StockDocuments.AsNoTracking(),
                l => l.DocumentId, d => d.Id, (l, d) => new { l, d })
            .Where(x =>
                x.d.Type == StockDocumentType.Purchase &&
                x.d.Status == StockDocumentStatus.Posted && x.d.ReversalOfId == null &&
                x.d.BusinessDate >= purchaseFrom &&
                (singleItem == null || x.l.StockItemId == singleItem))
            .Select(x => new
            {
                x.l.StockItemId, x.d.BusinessDate,
                x.d.No, x.d.SupplierId, x.d.SupplierName, x.d.WarehouseId,
                x.l.Quantity, x.l.EnteredQuantity, x.l.UnitLabel,
                x.l.ConversionId, x.l.EnteredUnit, x.l.UnitPrice, x.l.UnitCost, x.l.VatRate
            })
            .ToListAsync(ct);
        // The number is formatted with the invariant culture so the code does not depend on server
        // locale. It has the form prefix, a slash, then the number, such as ".../1042".
        var purchasesByItem = purchaseRows
            .GroupBy(l => l.StockItemId)
            .ToDictionary(
                g => g.Key,
                g => g.Select(l => new PurchaseRecord(
                        l.BusinessDate, l.Quantity, l.EnteredQuantity, l.UnitLabel,
                        l.ConversionId, l.EnteredUnit, l.SupplierId, l.SupplierName,
                        l.UnitPrice, l.UnitCost, l.VatRate,
                        DocumentCode: $"{StockDocument.Prefix(StockDocumentType.Purchase)}/"
                            + $"{l.No.ToString(CultureInfo.InvariantCulture)}",
                        WarehouseId: l.WarehouseId))
                    .ToList());

        // ----------------------------- in transit ---------------------------
        var inTransit = await db.Set<PurchaseDraftLine>().AsNoTracking()
            .Join(db.Set<PurchaseDraft>().AsNoTracking(),
                l => l.DraftId, d => d.Id, (l, d) => new { l, d })
            .Where(x =>
                (x.d.Status == PurchaseDraftStatus.Sent ||
                 x.d.Status == PurchaseDraftStatus.Received) &&
                (singleItem == null || x.l.StockItemId == singleItem))
            .GroupBy(x => x.l.StockItemId, x => x.l)
            .Select(g => new { Key = g.Key, Qty = g.Sum(l => l.StockQuantity) })
            .ToDictionaryAsync(x => x.Key, x => x.Qty, ct);

        // On hand is the item's net lifetime consumption total; the history starts at its first
        // recorded day.
        var rows = items
            .Select(it => new GoodsSnapshot(it,
                totals.TryGetValue(it.Id, out var total) ? total.Net : 0m,
                inTransit.GetValueOrDefault(it.Id),
                total?.First,
                dailyByItem.GetValueOrDefault(it.Id) ?? [],
                yearDemand.GetValueOrDefault(it.Id),
                purchasesByItem.GetValueOrDefault(it.Id) ?? []))
            .ToList();

        // Carries the business date and the refresh result so callers see which date and data
        // state the snapshots reflect.
        return new GoodsSnapshotSet(asOf, refreshed, settings, rows);
    }
}
