/*
 * Creates stock documents and stock items, deletes recipes and deactivates items for the inventory
 * service, each after a permission check and committed with one SaveChangesAsync call. Document
 * creation loads the referenced items, numbers and dates the document, adds its lines, turns it
 * into stock movements against current on-hand totals, and saves document and movements together.
 */
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;
using StockDocumentType = Galvotec.Pos.Core.Inventory.StockDocumentType;

namespace Galvotec.Pos.Server.Inventory;

/// <summary>
/// Stok hareketi, tarih, izin, var olan ürün ve doluluk kontrolü ile belge
/// açar.
/// </summary>
public sealed partial class InventoryService
{
    public async Task<StockDocumentDto> CreateDocumentAsync(
        string operation, StockDocumentType type, Guid warehouseId,
        IReadOnlyList<StockDocumentLineRequest> lines,
        Action<StockDocument> configure, CancellationToken ct)
    {
        var op = await contexts.CreateAsync(operation, false, ct);
        op.Require(Permission.StockManage);
        await EnsureWarehouseAsync(warehouseId, ct);

        // Distinct means an item that appears on several lines is loaded only once. Each item
        // comes with its conversions because the line's ConversionId is passed to AddLine along
        // with the item.
        var itemIds = lines.Select(l => l.StockItemId).Distinct().ToList();
        var items = await db.StockItems.Include(i => i.Conversions)
            .Where(i => itemIds.Contains(i.Id)).ToDictionaryAsync(i => i.Id, ct);

        var tarih = await clock.GetBusinessDateAsync(db, ct);
        var belgeNo = await NextDocumentNumberAsync(type, ct);
        var doc = new StockDocument(type, belgeNo, tarih, warehouseId, op);
        // The caller's configure step runs on the bare document before any line is added.
        configure(doc);
        foreach (var line in lines)
        {
            // A line whose item id is not in the database aborts the whole call before anything is
            // saved.
            var item = items.GetValueOrDefault(line.StockItemId)
                ?? throw new NotFoundException("Stok kalemi", line.StockItemId);
            doc.AddLine(item, line.Quantity, InventoryMapping.ToCore(line.Unit),
                line.ConversionId, line.UnitPrice, line.VatRate,
                line.ExpiryDate, line.LotNo);
        }

        // Totals are read from the database while the new document is not yet added or saved.
        // Posting therefore sees stock without this document's own movements.
        var onHand = await OnHandTotalsAsync(itemIds, ct);
        var moves = StockPosting.Post(doc, items, onHand, op);
        db.StockDocuments.Add(doc);
        db.StockMovements.AddRange(moves);
        // The document and its movements are written by this single save, together with the
        // audit entries the context records for them, so none of them is stored without the others.
        await db.SaveChangesAsync(ct);
        // Re-reading by id returns the document as stored rather than the in-memory object.
        return await GetDocumentAsync(doc.Id, ct);
    }

    public async Task<StockItemDto> CreateItemAsync(StockItemRequest r, CancellationToken ct)
    {
        await RequireManage("stock.item.save", ct);
        await EnsureWarehouseAsync(r.DefaultWarehouseId, ct);
        // Kind is cast by numeric value, so the contract and core enums must keep matching
        // numbers.
        var item = new StockItem(r.Name, InventoryMapping.ToCore(r.Unit), (Galvotec.Pos.Core.Inventory.StockItemKind)r.Kind, r.Code, r.Group);
        ApplyRequest(item, r);
        db.StockItems.Add(item);
        await db.SaveChangesAsync(ct);
        return await GetItemAsync(item.Id, ct);
    }

    public async Task DeleteRecipeAsync(Guid id, CancellationToken ct)
    {
        await RequireManage("stock.recipe.delete", ct);
        // Lines are loaded with the recipe so they are tracked when it is removed.
        var recipe = await db.Recipes.Include(r => r.Lines)
            .FirstOrDefaultAsync(r => r.Id == id, ct) ?? throw new NotFoundException("Reçete", id);
        db.Recipes.Remove(recipe);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Kaydı pasife alır, hareketleri sürer — silinmez.</summary>
    public async Task DeactivateItemAsync(Guid id, CancellationToken ct)
    {
        await RequireManage("stock.item.deactivate", ct);
        var item = await db.StockItems.FirstOrDefaultAsync(i => i.Id == id, ct)
            ?? throw new NotFoundException("Stok kalemi", id);
        item.Deactivate();
        await db.SaveChangesAsync(ct);
    }
}
