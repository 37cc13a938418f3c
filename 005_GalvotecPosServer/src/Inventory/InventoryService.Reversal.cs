/*
 * Reverses a posted stock document and creates or updates suppliers. Each method checks permission
 * first, then loads what it needs through the shared `db` context. For a reversal, the original
 * movements, the item conversions, the on-hand totals and the business date go to
 * `StockPosting.Reverse`. That call builds a new document and its counter-movements, which are
 * then stored and re-read.
 */
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Core.Security;
using Microsoft.EntityFrameworkCore;
using static Galvotec.Pos.Server.Inventory.InventoryMapping;

namespace Galvotec.Pos.Server.Inventory;

public sealed partial class InventoryService
{
    /// <summary>
    /// Post edilmiş bir stok belgesini ters kayıtla geri alır: belgenin
    /// hareketleri sıra numarasıyla okunur, karşı hareketler iş günü
    /// tarihiyle yeni bir belgeye yazılır.
    /// </summary>
    public async Task<StockDocumentDto> ReverseAsync(
        Guid id, ReverseDocumentRequest r, CancellationToken ct)
    {
        var ctx = await contexts.CreateAsync("inventory.document.reverse", false, ct);
        // The permission check comes before any query, so a caller without `StockManage` never
        // reads the document.
        ctx.Require(Permission.StockManage);

        var doc = await db.StockDocuments
            .Include(d => d.Lines)
            .FirstOrDefaultAsync(d => d.Id == id, ct)
            ?? throw new NotFoundException(nameof(StockDocument), id);

        // Movements are read untracked and ordered by `Sequence`, so the reversal sees them in
        // their posted order and leaves the originals unchanged.
        var movements = await db.StockMovements.AsNoTracking()
            .Where(m => m.DocumentId == id)
            .OrderBy(m => m.Sequence)
            .ToListAsync(ct);

        var itemIds = movements.Select(m => m.StockItemId).Distinct().ToList();
        var items = await db.StockItems
            .Include(i => i.Conversions)
            .Where(i => itemIds.Contains(i.Id))
            .ToDictionaryAsync(i => i.Id, ct);
        var onHand = await OnHandTotalsAsync(itemIds, ct);
        var date = await clock.GetBusinessDateAsync(db, ct);

        // The new document number is drawn for the original document's type.
        var (reversal, reversalMovements) = StockPosting.Reverse(
            doc, movements, await NextDocumentNumberAsync(doc.Type, ct), date,
            items, onHand, r.Reason, ctx);

        db.StockDocuments.Add(reversal);
        db.StockMovements.AddRange(reversalMovements);
        await SaveDocumentAsync(reversal, ct);

        // Reloading by id returns the stored form of the reversal rather than the in-memory
        // entity.
        return await GetDocumentAsync(reversal.Id, ct);
    }

    /// <summary>
    /// Tedarikçi kaydı: id yoksa yeni kayıt açılır, varsa mevcut kayıt
    /// güncellenir.
    /// </summary>
    public async Task<SupplierDto> SaveSupplierAsync(
        Guid? id, SupplierRequest r, CancellationToken ct)
    {
        // The action name passed depends only on whether `id` is null.
        await RequireManage(id is null ? "inventory.supplier.create" : "inventory.supplier.update", ct);

        Supplier supplier;
        if (id is null)
        {
            supplier = new Supplier(r.Name, r.TaxNumber, r.Phone, r.Note);
            // `Update` follows the constructor because only `Update` takes `IsActive`.
            supplier.Update(r.Name, r.TaxNumber, r.Phone, r.Note, r.IsActive);
            db.Suppliers.Add(supplier);
        }
        else
        {
            supplier = await db.Suppliers.FirstOrDefaultAsync(s => s.Id == id, ct)
                ?? throw new NotFoundException(nameof(Supplier), id);
            supplier.Update(r.Name, r.TaxNumber, r.Phone, r.Note, r.IsActive);
        }

        // One save covers both the insert and the update path.
        await db.SaveChangesAsync(ct);
        return supplier.ToDto();
    }
}
