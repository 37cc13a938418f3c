/*
 * Builds an item card with three parts: current quantity per warehouse, the 30 most recent stock
 * movements, and recent average-cost changes taken from the audit log. Each part runs its own
 * no-tracking query. The movement page comes from MovementsAsync, filtered on the item alone.
 * TryReadCost parses each audit entry's change JSON, and entries without a cost change are
 * skipped.
 */
using Galvotec.Pos.Contracts.Common;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Core.Auditing;
using Galvotec.Pos.Core.Inventory;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Inventory;

public sealed partial class InventoryQueries
{
    public async Task<StockItemCardDto> ItemCardAsync(StockItemDto item, CancellationToken ct)
    {
        // Stanje po skladištima preko svih movement-a.
        var levels = await db.StockMovements.AsNoTracking()
            .Where(m => m.StockItemId == item.Id)
            .GroupBy(m => m.WarehouseId)
            .Select(g => new { Key = g.Key, Qty = g.Sum(m => m.Quantity) })
            .ToListAsync(ct);
        // Warehouse names are loaded into a dictionary, so a warehouse id with no match gets an
        // empty name instead of an exception.
        var warehouses = await db.Warehouses.AsNoTracking()
            .ToDictionaryAsync(x => x.Id, x => x.Name, ct);
        // Warehouses whose movements net to zero (for example +5 and -5) are left out, and the
        // rest are sorted by name.
        var warehouseLevels = levels
            .Where(b => b.Qty != 0)
            .Select(b => new StockWarehouseLevelDto(
                b.Key, warehouses.GetValueOrDefault(b.Key, ""), b.Qty))
            .OrderBy(w => w.WarehouseName)
            .ToList();

        // Poslednjih 30 movement-a za ovaj artikl.
        var movementsPage = await MovementsAsync(
            item.Id, warehouseId: null, type: null,
            from: null, to: null, documentId: null, orderId: null,
            page: 1, pageSize: 30, ct);

        // Promene nabavne cene, iz audit loga.
        var entityId = Convert.ToString(item.Id, System.Globalization.CultureInfo.InvariantCulture);
        // Audit entity ids are strings, so the item id is converted invariantly to match. The ten
        // newest modifications are taken before the cost filter runs, so the card can show fewer
        // than ten cost changes.
        var logs = await db.AuditLogs.AsNoTracking()
            .Where(l => l.EntityType == "StockItem"
                && l.EntityId == entityId
                && l.Action == AuditAction.Modified)
            .OrderByDescending(l => l.Sequence)
            .Take(10)
            .Select(l => new { l.Timestamp, l.UserName, l.Changes })
            .ToListAsync(ct);

        var costChanges = new List<StockCostChangeDto>();
        foreach (var log in logs)
        {
            if (!TryReadCost(log.Changes, out var before, out var after))
                continue;
            costChanges.Add(new StockCostChangeDto(
                log.Timestamp, log.UserName, before, after));
        }

        return new StockItemCardDto(item, warehouseLevels, movementsPage.Items, costChanges);
    }

    /// <summary>
    /// Denetim kaydındaki değişikliklerden ortalama maliyetin eski ve yeni değerini okur
    /// (<c>{"AverageCost":{"from":..,"to":..}}</c>); maliyet değişmemişse false döner.
    /// </summary>
    private static bool TryReadCost(string? changes, out decimal before, out decimal after)
    {
        // Both outputs are set to zero first, so the out parameters are assigned on every path.
        before = after = 0m;
        if (string.IsNullOrEmpty(changes)) return false;
        // JsonDocument.Parse throws on malformed JSON, and the exception reaches ItemCardAsync's
        // caller.
        using var doc = System.Text.Json.JsonDocument.Parse(changes);
        // For {"AverageCost":{"from":10.5,"to":12}}, before becomes 10.5 and after becomes 12.
        if (!doc.RootElement.TryGetProperty(nameof(StockItem.AverageCost), out var cost)
            || cost.ValueKind != System.Text.Json.JsonValueKind.Object
            || !cost.TryGetProperty("from", out var from) || !cost.TryGetProperty("to", out var to)
            || !from.TryGetDecimal(out before) || !to.TryGetDecimal(out after))
            return false;
        return true;
    }
}
