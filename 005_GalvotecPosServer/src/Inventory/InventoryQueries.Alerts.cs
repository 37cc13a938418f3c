/*
 * Builds a stock alert snapshot from two sources: level rows that have a minimum quantity set or a
 * negative quantity, and lots of active expiry-tracked items that still hold stock and expire on
 * or before a look-ahead cutoff. Each item's current balance is the sum of all its movements,
 * which InventoryAnalytics.EstimateRemaining spreads across the past year's receipt lines to
 * estimate what is left per lot.
 */
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;
using StockDocumentStatus = Galvotec.Pos.Core.Inventory.StockDocumentStatus;
using StockDocumentType = Galvotec.Pos.Core.Inventory.StockDocumentType;

namespace Galvotec.Pos.Server.Inventory;

public sealed partial class InventoryQueries
{
    public async Task<StockAlertsDto> AlertsAsync(int days, CancellationToken ct)
    {
        // Out-of-range input is pinned: 120 becomes 90, and -5 becomes 0, which keeps only lots
        // expiring today or earlier.
        days = Math.Clamp(days, 0, 90);

        var levels = await LevelsAsync(null, null, null, true, ct);
        var low = levels.Items.Where(l =>
                l.MinQuantity.HasValue || l.Quantity < 0)
            .ToList();

        var today = await clock.GetBusinessDateAsync(db, ct);
        var cutoff = today.AddDays(days);

        var items = await db.StockItems.AsNoTracking()
            .Where(i => i.IsActive && i.TracksExpiry)
            .ToDictionaryAsync(i => i.Id, ct);

        var approved = new List<ExpiringLotDto>();
        // With no expiry-tracked items, both queries are skipped and the expiring list stays
        // empty.
        if (items.Count > 0)
        {
            var ids = items.Keys.ToList();
            // Items without movements are absent here, so GetValueOrDefault below supplies a
            // balance of 0.
            var movements = await db.StockMovements.AsNoTracking()
                .Where(m => ids.Contains(m.StockItemId))
                .GroupBy(m => m.StockItemId)
                .Select(g => new { Key = g.Key, Qty = g.Sum(m => m.Quantity) })
                .ToDictionaryAsync(x => x.Key, x => x.Qty, ct);

            // Only posted, non-reversal inbound receipts from the last 365 days count as lots.
            var since = today.AddDays(-365);
            var lotRows = await db.StockDocumentLines.AsNoTracking()
                .Join(db.StockDocuments.AsNoTracking(),
                    l => l.DocumentId, d => d.Id, (l, d) => new { l, d })
                .Where(x => ids.Contains(x.l.StockItemId)
                            && x.d.BusinessDate >= since
                            && x.d.ReversalOfId == null
                            && x.d.Status == StockDocumentStatus.Posted
                            && (x.d.Type == StockDocumentType.Purchase
                                || x.d.Type == StockDocumentType.Opening
                                || x.d.Type == StockDocumentType.BranchTransferIn))
                .Select(x => new
                {
                    x.l.StockItemId, x.d.Id, x.d.Type, x.d.No, x.d.CreatedAt,
                    x.l.ExpiryDate, x.l.LotNo, x.l.Quantity
                })
                .ToListAsync(ct);

            foreach (var group in lotRows.GroupBy(r => r.StockItemId))
            {
                // The lookup cannot miss, because lot rows were filtered to these item ids.
                var item = items[group.Key];
                var lots = group.Select(r => new ReceiptLot(
                    r.Id,
                    StockDocument.Prefix(r.Type) + "-" + r.No.ToString("D6"),
                    r.CreatedAt, r.ExpiryDate, r.LotNo, r.Quantity));

                foreach (var lr in InventoryAnalytics.EstimateRemaining(
                             movements.GetValueOrDefault(group.Key), lots))
                {
                    // The cutoff is inclusive, and already expired lots still pass.
                    if (lr.Lot.ExpiryDate is not { } expiry || expiry > cutoff
                        || lr.Remaining <= 0)
                        continue;
                    approved.Add(new ExpiringLotDto(item.Id, item.Name, item.Unit.ToDto(),
                        lr.Lot.DocumentCode, expiry, lr.Lot.LotNo, lr.Remaining,
                        expiry.DayNumber - today.DayNumber));
                }
            }
        }

        return new StockAlertsDto(time.GetLocalNow(), low, approved.OrderBy(e => e.ExpiryDate).ToList());
    }
}
