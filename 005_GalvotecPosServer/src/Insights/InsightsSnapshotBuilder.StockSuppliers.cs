/*
 * Builds the stock and supplier-payment parts of an insights snapshot using read-only, no-tracking
 * queries. Stock value multiplies each item's net movement quantity by its stored average cost,
 * and the critical items come from the inventory service. Supplier payments are read for a single
 * business day.
 */
using Galvotec.Pos.Contracts.Insights;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Licensing;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Insights;

public sealed partial class InsightsSnapshotBuilder
{
    /// <summary>Stok değeri (ortalama maliyetle) ve kritik stok özeti. Envanter modülü kapalıysa boş döner.
    /// Canlı görünümde tüm hareketler, aksi hâlde yalnız verilen güne kadarki hareketler sayılır.</summary>
    private async Task<InsightsStockState> BuildStockStateAsync(DateOnly day, bool live, CancellationToken ct)
    {
        // Without the Inventory license module, no queries run and only the disabled flag is
        // returned.
        if (!_license.Has(LicenseModule.Inventory))
        {
            return new InsightsStockState { InventoryEnabled = false };
        }

        var movements = _db.StockMovements.AsNoTracking();
        // Live mode counts every movement. Otherwise, movements after the given day are excluded.
        if (!live)
        {
            movements = movements.Where(m => m.BusinessDate <= day);
        }

        var quantities = await movements
            .GroupBy(m => m.StockItemId)
            .Select(g => new { g.Key, Qty = g.Sum(m => m.Quantity) })
            .ToListAsync(ct);

        var averages = await _db.StockItems.AsNoTracking()
            .ToDictionaryAsync(i => i.Id, i => i.AverageCost, ct);

        // The full Critical list sets the count, while only the first TopProductCount entries are
        // copied below.
        var critical = (await _inventory.AlertsAsync(0, ct)).Critical;

        // An item with movements but no stock item row counts at zero cost. For example, 5 units
        // at 2.40 plus 3 units of an unknown item give 12.00.
        return new InsightsStockState
        {
            InventoryEnabled = true,
            StockValue = MoneyMath.Round(quantities.Sum(q => q.Qty * (averages.TryGetValue(q.Key, out var average) ? average : 0m))),
            CriticalItemCount = critical.Count,
            CriticalItems = critical
                .Take(TopProductCount)
                .Select(c => new InsightsCriticalItem
                {
                    Name = c.Name,
                    Quantity = c.Quantity,
                    MinQuantity = c.MinQuantity,
                    Unit = c.Unit,
                    Status = c.Status,
                })
                .ToList(),
        };
    }

    /// <summary>Günün tedarikçi ödemeleri: toplam tutar ve iptaller düşülmüş ödeme adedi.</summary>
    private async Task<InsightsSupplierPayments> BuildSupplierPaymentsAsync(DateOnly day, CancellationToken ct)
    {
        var payments = await _db.SupplierPayments.AsNoTracking()
            .Where(p => p.BusinessDate == day)
            .Select(p => new { p.Amount, p.ReversalOfId })
            .ToListAsync(ct);

        // Each reversal row lowers the count, so two payments and one reversal give 1. Reversal
        // amounts are summed as stored.
        return new InsightsSupplierPayments(
            MoneyMath.Round(payments.Sum(p => p.Amount)),
            payments.Count(p => p.ReversalOfId is null) - payments.Count(p => p.ReversalOfId is not null));
    }
}
