/*
 * Posts a stock document by turning its lines into stock movements, and corrects an item's unit
 * cost. Posting gathers the document, its referenced items with conversions and their on-hand
 * totals for StockPosting.Post, then saves the returned movements and re-reads the document.
 */
using Galvotec.Pos.Contracts.Common;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Inventory;

public sealed partial class InventoryService
{
    public async Task<StockDocumentDto> PostDocumentAsync(Guid id, CancellationToken ct = default)
    {
        var op = await contexts.CreateAsync("stock.document.post", false, ct);

        var doc = await LoadDocumentAsync(id, ct);

        // Distinct ids mean each item is queried and totalled once, even when several lines share
        // it.
        var itemIds = doc.Lines.Select(l => l.StockItemId).Distinct().ToList();

        var items = await db.StockItems
            .Include(i => i.Conversions).Where(i => itemIds.Contains(i.Id))
            .ToDictionaryAsync(i => i.Id, ct);

        var onHand = await OnHandTotalsAsync(itemIds, ct);

        var movs = StockPosting.Post(doc, items, onHand, op);
        db.StockMovements.AddRange(movs);

        // The movements are written in this single save.
        await db.SaveChangesAsync(ct);

        return await GetDocumentAsync(id, ct);
    }

    public async Task<StockItemDto> CorrectItemCostAsync(Guid id, StockItemCostRequest r, CancellationToken ct = default)
    {
        // The permission check runs before the item is loaded or changed.
        await RequireManage(CostCorrectOperation, ct);

        var item = await db.StockItems.FirstOrDefaultAsync(i => i.Id == id, ct)
                   ?? throw new NotFoundException(nameof(StockItem), id);

        item.CorrectCost(r.UnitCost);
        await db.SaveChangesAsync(ct);
        return await GetItemAsync(id, ct);
    }
}
