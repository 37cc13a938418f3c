using Galvotec.Pos.Contracts.Common;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Server.Inventory;
using Galvotec.Pos.Core.Inventory;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Inventory;

public sealed partial class InventoryQueries
{
    public async Task<StockItemCardDto> ItemCardAsync(StockItemDto item, CancellationToken ct)
    {
        // Stanje po skladištima preko svih movement-a.
        var levels = await _db.StockMovements.AsNoTracking()
            .Where(m => m.StockItemId == item.Id)
            .GroupBy(m => m.WarehouseId)
            .Select(g => new { Key = g.Key, Qty = g.Sum(m => m.Quantity) })
            .ToListAsync(ct);
        var warehouses = await _db.Warehouses.AsNoTracking()
            .ToDictionaryAsync(x => x.Id, x => x.Name, ct);
        // Warehouses whose net quantity is exactly zero are dropped. Unknown warehouse ids get an
        // empty name.
        var warehouseLevels = levels
            .Where(b => b.Qty != 0)
            .Select(b => new StockWarehouseLevelDto(
                b.Key, warehouses.GetValueOrDefault(b.Key, ""), b.Qty))
            .OrderBy(w => w.WarehouseName)
            .ToList();

        // Poslednjih 30 movement-a za ovaj artikl.
        var movementsPage = await MovementsAsync(
            item.Id, warehouseId: null, type: null,
            from: null, to: null, documentId: null, documentType: null,
            page: 1, pageSize: 30, ct);

        // Promene nabavne cene, iz audit loga.
        var entityId = Convert.ToString(item.Id, System.Globalization.CultureInfo.InvariantCulture);
        // Takes the 10 newest updates by Sequence, not by Timestamp.
        var logs = await _db.AuditLogs.AsNoTracking()
            .Where(l => l.EntityType == "StockItem"
                && l.EntityId == entityId
                && l.Operation == "update")
            .OrderByDescending(l => l.Sequence)
            .Take(10)
            .Select(l => new { l.Timestamp, l.UserName, l.Changes })
            .ToListAsync(ct);

        var costChanges = new List<StockCostChangeDto>();
        foreach (var log in logs)
        {
            // Only updates that carry a cost change become entries, so the card can list fewer
            // than 10 even when 10 logs exist.
            if (!TryReadCost(log.Changes, out var before, out var after))
                continue;
            costChanges.Add(new StockCostChangeDto(
                log.Timestamp, log.UserName, before, after));
        }

        return new StockItemCardDto(item, warehouseLevels, movementsPage.Items, costChanges);
    }

    /// <summary>
    /// Loads all non-deleted items and all balances, then filters in memory.
    /// </summary>
    public async Task<StockLevelsDto> LevelsAsync(
        string? search, string? group, Guid? warehouseId,
        bool onlyCritical, CancellationToken ct)
    {
        var items = await _db.StockItems.AsNoTracking()
            .Include(i => i.ProductGroup)
            .Where(i => !i.IsDeleted)
            .OrderBy(i => i.Artikl)
            .ToListAsync(ct);

        var balances = await _db.StockMovements.AsNoTracking()
            .GroupBy(m => new { m.StockItemId, m.WarehouseId })
            .Select(g => new { g.Key.StockItemId, g.Key.WarehouseId, Qty = g.Sum(m => m.Quantity) })
            .ToListAsync(ct);
        var balanceMap = balances.ToDictionary(
            b => (b.StockItemId, b.WarehouseId), b => b.Qty);

        var warehouseNames = await _db.Warehouses.AsNoTracking()
            .ToDictionaryAsync(x => x.Id, x => x.Name, ct);

        var rows = new List<StockLevelRowDto>();
        foreach (var item in items)
        {
            // The group filter also matches an exact barcode or item name; the group name match
            // ignores case.
            if (!string.IsNullOrWhiteSpace(group)
                && !string.Equals(item.ProductGroup?.Name, group, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(item.Barcode, group, StringComparison.Ordinal)
                && !string.Equals(item.Artikl, group, StringComparison.Ordinal))
                continue;
            // A null barcode is treated as empty, so only the item name can match.
            if (!string.IsNullOrWhiteSpace(search)
                && !item.Artikl.Contains(search, StringComparison.OrdinalIgnoreCase)
                && !(item.Barcode ?? "").Contains(search, StringComparison.OrdinalIgnoreCase))
                continue;

            var warehouses = new List<StockLevelWarehouseDto>();
            var total = 0m;

            // Zero balances are kept here, unlike the item card, so an item with movements still
            // shows up.
            foreach (var kvp in balanceMap)
            {
                if (kvp.Key.StockItemId != item.Id)
                    continue;
                if (warehouseId is not null && kvp.Key.WarehouseId != warehouseId)
                    continue;
                total += kvp.Value;
                var wName = warehouseNames.GetValueOrDefault(kvp.Key.WarehouseId, "");
                decimal? threshold = null;
                if (item.ReorderPoint is not null)
                {
                    threshold = item.ReorderPoint.Value;
                }
                warehouses.Add(new StockLevelWarehouseDto(
                    kvp.Key.WarehouseId, wName, kvp.Value, threshold));
            }

            // An item counts as below when its total equals the reorder point, not only when under
            // it: reorder point 5 and total 5 gives below = true. The total covers only the
            // selected warehouse when one is given.
            var below = item.ReorderPoint is not null
                && total <= item.ReorderPoint.Value;
            if (onlyCritical && !below)
                continue;
            // Without onlyCritical, items with no movements in the selected warehouses are left
            // out. With onlyCritical they stay, with total 0, and count as below whenever the
            // reorder point is 0 or more.
            if (!onlyCritical && warehouses.Count == 0)
                continue;

            rows.Add(new StockLevelRowDto(
                item.Id, item.Artikl, item.Barcode,
                item.ProductGroup?.Name, item.Unit?.Symbol ?? "kom",
                total, item.ReorderPoint, below,
                warehouses.OrderBy(w => w.WarehouseName).ToList()));
        }

        return new StockLevelsDto(rows);
    }
}
