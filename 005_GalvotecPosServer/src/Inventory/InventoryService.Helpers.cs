/*
 * Private inventory helpers that query the shared db context: the next number for each stock
 * document type, net quantities summed from stock movements, and supplier resolution.
 */
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Inventory;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Inventory;

public sealed partial class InventoryService
{
    // ───── Sequence ─────

    private async Task<int> NextDocumentNumberAsync(StockDocumentType type, CancellationToken ct)
    {
        // The int? cast makes MaxAsync yield null for a type with no documents, so the first one
        // gets 1 (0 + 1).
        var max = await db.StockDocuments
            .Where(d => d.Type == type)
            .MaxAsync(d => (int?)d.No, ct);
        return (max ?? 0) + 1;
    }

    // ───── Stock quantities ─────

    private async Task<Dictionary<Guid, decimal>> SumQuantitiesByItemAsync(IReadOnlyCollection<Guid>? itemIds, CancellationToken ct)
    {
        var q = db.StockMovements.AsNoTracking();
        // A null itemIds sums every item. Items without movements are missing from the dictionary
        // rather than mapped to zero.
        if (itemIds != null) q = q.Where(m => itemIds.Contains(m.StockItemId));
        return await q
            .GroupBy(m => m.StockItemId)
            .Select(g => new { g.Key, Qty = g.Sum(m => m.Quantity) })
            .ToDictionaryAsync(x => x.Key, x => x.Qty, ct);
    }

    // ───── Suppliers ─────

    private async Task<(Guid? Id, string? Name)> ResolveSupplierAsync(Guid? id, string? name, CancellationToken ct)
    {
        // Without an id, the given name is returned unchecked. With an id, the stored name
        // replaces it, and an unknown id throws.
        if (!id.HasValue) return (null, name);
        var supplier = await db.Suppliers.AsNoTracking().FirstOrDefaultAsync(s => s.Id == id, ct)
            ?? throw new NotFoundException("Supplier", id);
        return (supplier.Id, supplier.Name);
    }
}
