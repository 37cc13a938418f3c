using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Inventory;

/// <summary>
/// Stok hareketi, tarih, izin, var olan ürün ve doluluk kontrolü ile belge
/// açar (STOK-01).
/// </summary>
public sealed partial class InventoryService
{
    public async Task<StockDocumentDto> CreateDocumentAsync(
        string operation, StockDocumentType type, Guid warehouseId,
        IReadOnlyList<StockDocumentLineRequest> lines,
        Action<StockDocument> configure, CancellationToken ct)
    {
        var op = await user.CreateAsync(operation, firmaBypasses: false, ct);
        op.Require(Permission.FisKaydet);
        await GetWarehouseAsync(warehouseId, ct);

        // Distinct keeps the lookup query and the on-hand query to one entry per item even when
        // several lines share an item.
        var itemIds = lines.Select(l => l.StockItemId).Distinct().ToList();
        var items = await db.StockItems.Include(i => i.Conversions)
            .Where(i => itemIds.Contains(i.Id)).ToDictionaryAsync(i => i.Id, ct);

        var tarih = await dates.GetBusinessDateAsync(db, ct);
        var belgeNo = await NextDocumentNumberAsync(type, ct);
        var doc = new StockDocument(type, belgeNo, tarih, warehouseId, op);
        // The caller's settings are applied before lines are added, so the lines see the
        // configured document.
        configure(doc);
        foreach (var line in lines)
        {
            var item = items.GetValueOrDefault(line.StockItemId)
                ?? throw new NotFoundException(OpIds.StokKartiBulunamadi, line.StockItemId);
            doc.AddLine(item, line.Quantity, InventoryMapping.ToCore(line.Unit),
                line.ConversionId, line.UnitPrice, line.VatRate,
                line.ExpiryDate, line.LotNo);
        }

        // On-hand totals are read only after every line is added, so a line for a missing item
        // fails before any stock is queried.
        var onHand = await OnHandTotalsAsync(itemIds, ct);
        // Posting turns the lines into movements against the current on-hand figures; these are
        // added in the same save as the document.
        var moves = StockPosting.Post(doc, items, onHand, op);
        db.StockDocuments.Add(doc);
        db.StockMovements.AddRange(moves);
        await WriteAuditAsync(doc, ct);
        // The document, its movements and the audit entry are written by this single save, so none
        // of them is stored without the others.
        await db.SaveChangesAsync(ct);
        return await GetDocumentAsync(doc.Id, ct);
    }

    public async Task<StockItemDto> CreateItemAsync(StockItemRequest r, CancellationToken ct)
    {
        await AuthorizeAsync(OpIds.StockItemRecord, ct);
        await GetWarehouseAsync(r.DefaultWarehouseId, ct);
        var item = new StockItem(r.Name, InventoryMapping.ToCore(r.Unit), r.Kind, r.Code, r.Group);
        Apply(item, r);
        db.StockItems.Add(item);
        await db.SaveChangesAsync(ct);
        return await GetItemAsync(item.Id, ct);
    }

    public async Task DeleteRecipeAsync(Guid id, CancellationToken ct)
    {
        await AuthorizeAsync(OpIds.RecipeEdit, ct);
        // Lines are loaded so they are tracked along with the recipe when it is removed.
        var recipe = await db.Recipes.Include(r => r.Lines)
            .FirstOrDefaultAsync(r => r.Id == id, ct) ?? throw new NotFoundException(OpIds.ReceteBulunamadi, id);
        db.Recipes.Remove(recipe);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Kaydı pasife alır, hareketleri sürer — silinmez.</summary>
    public async Task DeactivateItemAsync(Guid id, CancellationToken ct)
    {
        await AuthorizeAsync(OpIds.StockItemRecord, ct);
        var item = await db.StockItems.FirstOrDefaultAsync(i => i.Id == id, ct)
            ?? throw new NotFoundException(OpIds.StokKartiBulunamadi, id);
        // The item is kept so its existing stock movements still resolve.
        item.Deactivate();
        await db.SaveChangesAsync(ct);
    }
}
