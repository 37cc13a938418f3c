/*
 * Builds a filtered, paged view of the stock movement ledger. Optional filters are combined on an
 * untracked query, the total is counted, and one page is read ordered by descending Sequence.
 * Item, warehouse and document labels are then loaded as dictionaries in separate queries and
 * passed to ToDto for each row.
 */
using Galvotec.Pos.Contracts.Common;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Reporting;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Inventory;

/// <summary>Read-side for the inventory module: filtered movement history, and profitability reporting.</summary>
public sealed partial class InventoryQueries
{
    /// <summary>Movement ledger, filtered and paged, newest first. Item, warehouse and document names are looked up in bulk
    /// rather than stored denormalised on each line.</summary>
    public async Task<PagedResult<StockMovementDto>> GetMovementsAsync(
        int? page = null, int? pageSize = null,
        Guid? itemId = null, Guid? warehouseId = null, Galvotec.Pos.Contracts.Inventory.StockMovementType? type = null,
        DateOnly? from = null, DateOnly? to = null, Guid? documentId = null, Guid? orderId = null,
        CancellationToken ct = default)
    {
        var (p, size) = Paging.Normalize(page, pageSize);
        IQueryable<StockMovement> q = db.StockMovements.AsNoTracking();
        if (itemId.HasValue) q = q.Where(r => r.StockItemId == itemId.Value);
        if (warehouseId.HasValue) q = q.Where(r => r.WarehouseId == warehouseId.Value);
        // The filter enum and the entity's enum are distinct types, so both are cast to int and
        // matched by numeric value.
        if (type.HasValue) q = q.Where(r => (int)r.Type == (int)type.Value);
        if (from.HasValue) q = q.Where(r => r.BusinessDate >= from.Value);
        if (to.HasValue) q = q.Where(r => r.BusinessDate <= to.Value);
        if (documentId.HasValue) q = q.Where(r => r.DocumentId == documentId);
        if (orderId.HasValue) q = q.Where(r => r.OrderId == orderId);
        // The count runs before Skip/Take, so the total covers every filtered row, not just this
        // page.
        var total = await q.CountAsync(ct);
        // For example, p = 3 and size = 20 skip 40 rows and return rows 41 to 60.
        var rows = await q.OrderByDescending(r => r.Sequence).Skip((p - 1) * size).Take(size).ToListAsync(ct);

        var itemIds = rows.Select(r => r.StockItemId).Distinct().ToList();
        var items = await db.StockItems.AsNoTracking().Where(x => itemIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, ct);
        // Every warehouse is loaded, not only those on this page.
        var warehouses = await db.Warehouses.AsNoTracking().ToDictionaryAsync(x => x.Id, x => x.Name, ct);
        var docIds = rows.Where(r => r.DocumentId.HasValue).Select(r => r.DocumentId!.Value).Distinct().ToList();
        // The number is zero-padded to six digits, so No 42 becomes the prefix, a hyphen and
        // 000042.
        var docs = await db.StockDocuments.AsNoTracking().Where(d => docIds.Contains(d.Id))
            .Select(d => new { d.Id, d.Type, d.No }).ToDictionaryAsync(x => x.Id, x => StockDocument.Prefix(x.Type) + "-" + x.No.ToString("000000"), ct);

        return new PagedResult<StockMovementDto>(
            rows.Select(r =>
            {
                // If the item is not found, item stays null and is passed to ToDto as null.
                items.TryGetValue(r.StockItemId, out var item);
                warehouses.TryGetValue(r.WarehouseId, out var wareHouseName);
                // A missing warehouse becomes an empty string; the document label is null when the
                // row has no document or it was not found.
                return r.ToDto(item, wareHouseName ?? "",
                    r.DocumentId.HasValue && docs.TryGetValue(r.DocumentId.Value, out var no) ? no : null);
            }).ToList(),
            p, size, total);
    }
}
