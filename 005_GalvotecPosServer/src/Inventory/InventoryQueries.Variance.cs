/*
 * Builds a variance report for a date range and optional warehouse. Stock movements are summed per
 * item and movement type in the database, the totals go to InventoryAnalytics.Variance, and lines
 * with no activity are dropped. Names and units come from a second query, and the report totals
 * are summed from the final lines.
 */
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Core.Inventory;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Inventory;

// Oku modeli sorguları. Yalnızca okuma — stok hareketi YAZMAZ; AsNoTracking ile.
public sealed partial class InventoryQueries
{
    public async Task<VarianceReportDto> VarianceAsync(
        DateOnly? from, DateOnly? to, Guid? warehouseId, CancellationToken ct)
    {
        // Both bounds are inclusive in the filter below.
        var (f, t) = await ResolveRangeAsync(from, to, ct);

        var movements = db.StockMovements.AsNoTracking()
            .Where(m => m.BusinessDate >= f && m.BusinessDate <= t);
        if (warehouseId is { } wid)
            movements = movements.Where(m => m.WarehouseId == wid);

        // Grouping runs in the database, so one row per item and type pair is fetched instead of
        // every movement.
        var grouped = await movements
            .GroupBy(m => new { m.StockItemId, m.Type })
            .Select(g => new { g.Key.StockItemId, g.Key.Type, Qty = g.Sum(x => x.Quantity), Value = g.Sum(x => x.TotalCost) })
            .ToListAsync(ct);

        var variance = InventoryAnalytics.Variance(
            grouped.Select(x => new MovementTotal(x.StockItemId, x.Type, x.Qty, x.Value)));

        // Only these four quantities decide whether a line is kept; a line with just value fields
        // set is dropped.
        var nonZero = variance
            .Where(l => l.Expected != 0m || l.Counted != 0m
                     || l.WastedQuantity != 0m || l.VoidWastedQuantity != 0m)
            .ToList();

        // Malzeme adı/birimi görünüm icin ayrı dönüm sorgusu.
        var ids = nonZero.Select(l => l.StockItemId).ToList();
        var items = await db.StockItems.AsNoTracking()
            .Where(i => ids.Contains(i.Id))
            .ToDictionaryAsync(i => i.Id, ct);

        // The ascending sort puts an adjustment of -50 before -5, and -5 before 0.
        var lines = nonZero
            .Select(l =>
            {
                // A missing item still yields a line, shown as "?" with unit Piece.
                items.TryGetValue(l.StockItemId, out var item);
                return new VarianceLineDto(
                    l.StockItemId, item?.Name ?? "?", (item?.Unit ?? Galvotec.Pos.Core.Inventory.StockUnit.Piece).ToDto(),
                    l.Expected, l.SalesValue, l.CompQuantity, l.VoidWastedQuantity, l.WastedQuantity, l.WasteValue,
                    l.Counted, l.CountAdjustmentValue, l.VariancePercent);
            })
            // En kritik önce: sayım düzeltmesiyle en çok eksilten üstte, sonra ada göre.
            .OrderBy(l => l.CountAdjustmentValue)
            .ThenBy(l => l.Name)
            .ToList();

        // Totals cover only the kept lines.
        return new VarianceReportDto(f, t, warehouseId,
            lines.Sum(l => l.TheoreticalValue),
            lines.Sum(l => l.WasteValue),
            lines.Sum(l => l.CountAdjustmentValue),
            lines);
    }
}
