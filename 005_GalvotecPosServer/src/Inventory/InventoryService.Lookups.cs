/*
 * Read-side inventory lookups: checking an optional warehouse reference and loading a stock
 * document or recipe with its lines, untracked, as DTOs. A document is mapped together with only
 * the stock items its lines reference and the warehouse names. A recipe goes through the batch
 * recipe mapper as a one-element array.
 */
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;
namespace Galvotec.Pos.Server.Inventory;
public sealed partial class InventoryService
{
    public async Task EnsureWarehouseAsync(Guid? id, CancellationToken ct)
    {
        // A null id means no warehouse was given, so there is nothing to check; otherwise the id
        // must match an active warehouse.
        if (id is null)
            return;
        if (!await db.Warehouses.AnyAsync(w => w.Id == id && w.IsActive, ct))
            throw new DomainException("stock_warehouse_invalid");
    }
    public async Task<StockDocumentDto> GetDocumentAsync(Guid id, CancellationToken ct)
    {
        var document = await db.StockDocuments.AsNoTracking()
            .Include(x => x.Lines).FirstOrDefaultAsync(x => x.Id == id, ct)
            ?? throw new NotFoundException(nameof(StockDocument), id);
        // Distinct lets one query fetch each referenced item once, even when several lines share
        // an item.
        var itemIds = document.Lines.Select(l => l.StockItemId).Distinct().ToList();
        var items = await db.StockItems.AsNoTracking()
            .Where(i => itemIds.Contains(i.Id)).ToDictionaryAsync(i => i.Id, ct);
        var warehouseNames = await GetWarehouseNamesAsync(ct);
        return InventoryMapping.ToDto(document, warehouseNames, items);
    }
    public async Task<RecipeDto> GetRecipeAsync(Guid id, CancellationToken ct)
    {
        var recipe = await db.Recipes.AsNoTracking()
            .Include(x => x.Lines).FirstOrDefaultAsync(x => x.Id == id, ct) ??
            throw new NotFoundException("Reçete", id);
        // Wrapping the single recipe reuses the batch mapping path, whose first result is
        // returned.
        var items = new[] { recipe };
        var dtos = await this.GetRecipesAsync(items, ct);
        return dtos[0];
    }
}
