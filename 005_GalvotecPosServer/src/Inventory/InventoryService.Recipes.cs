/*
 * Turns the given recipes into DTOs by batch-loading their products with portions and the stock
 * items, with conversions, used by all recipes of those products. It then orders the DTOs by
 * product name. It also updates a stock item and changes its unit only while the item has no stock
 * movements.
 */
using Microsoft.EntityFrameworkCore;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Data;

namespace Galvotec.Pos.Server.Inventory;

public sealed partial class InventoryService
{
    public async Task<IReadOnlyList<RecipeDto>> GetRecipesAsync(IReadOnlyCollection<Recipe> recipes, CancellationToken ct)
    {
        // Returns early so an empty input makes no database queries.
        if (recipes.Count == 0) return Array.Empty<RecipeDto>();

        var productIds = recipes.Select(r => r.ProductId).Distinct().ToList();
        var products = await db.Products.AsNoTracking()
            .Include(p => p.Portions)
            .Where(p => productIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, ct);

        var all = await db.Recipes.AsNoTracking()
            .Include(r => r.Lines)
            .Where(r => productIds.Contains(r.ProductId))
            .ToListAsync(ct);

        var itemIds = all.SelectMany(r => r.Lines.Select(l => l.StockItemId)).Distinct().ToList();
        var items = await db.StockItems.AsNoTracking()
            .Include(i => i.Conversions)
            .Where(i => itemIds.Contains(i.Id))
            .ToDictionaryAsync(i => i.Id, ct);

        // A null name from a missing product sorts first; false sorts before true, so each
        // product's recipe without a portion comes before its portion recipes.
        return recipes
            .OrderBy(r => products.GetValueOrDefault(r.ProductId)?.Name)
            .ThenBy(r => r.PortionId.HasValue)
            .Select(r => r.ToDto(products.GetValueOrDefault(r.ProductId), items))
            .ToList();
    }

    public async Task<StockItemDto> UpdateItemAsync(Guid id, StockItemRequest r, CancellationToken ct)
    {
        await EnsureWarehouseAsync(r.DefaultWarehouseId, ct);
        var item = await db.StockItems
            .Include(i => i.Conversions)
            .FirstOrDefaultAsync(i => i.Id == id, ct)
            ?? throw new NotFoundException("Stok kalemi", id);

        var unit = InventoryMapping.ToCore(r.Unit);
        // Once any movement exists the stored unit stays as it is, but the rest of the request is
        // still applied.
        if (unit != item.Unit && !await db.StockMovements.AnyAsync(m => m.StockItemId == id, ct))
            item.ChangeUnit(unit);

        ApplyRequest(item, r);
        await db.SaveChangesAsync(ct);
        // Reloads the item after saving to build the returned DTO.
        return await GetItemAsync(id, ct);
    }
}
