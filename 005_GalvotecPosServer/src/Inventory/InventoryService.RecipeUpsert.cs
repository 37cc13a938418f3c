/*
 * Creates or replaces the recipe for a product, or for one of its portions, and sums stock
 * movements into on-hand quantities per item. The upsert checks the portion, loads the referenced
 * stock items, edits or adds a tracked recipe, validates it against those items, saves, and then
 * re-reads it as a DTO.
 */
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Data;
using Galvotec.Pos.Contracts.Common;
using Galvotec.Pos.Contracts.Inventory;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Inventory;

public sealed partial class InventoryService
{
    /// <summary>
    /// Snima recept "na mjesto" — jedan bez porcije, jedan po porciji. Validacija
    /// se izvršava u domenu (Recipe.Validate).
    /// </summary>
    public async Task<RecipeDto> UpsertRecipeAsync(RecipeRequest r, CancellationToken ct)
    {
        await RequireManage("PLACEHOLDER", ct);

        // The product is read untracked with its portions only to check that it exists and to
        // check portion ownership.
        var product = await db.Products.AsNoTracking()
            .Include(p => p.Portions).FirstOrDefaultAsync(p => p.Id == r.ProductId, ct)
            ?? throw new NotFoundException("Proizvod ne postoji.", r.ProductId);
        // A null PortionId skips this check and targets the product-level recipe.
        if (r.PortionId is { } portionId && product.Portions.All(p => p.Id != portionId))
            throw new DomainException("Porcija ne pripada proizvodu.", Array.Empty<object>());

        var itemIds = r.Lines.Select(l => l.StockItemId).Distinct().ToList();
        var items = await db.StockItems.AsNoTracking().Include(i => i.Conversions)
            .Where(i => itemIds.Contains(i.Id)).ToDictionaryAsync(i => i.Id, ct);

        // Tracked, so the edits below are saved; each product-portion pair has at most one recipe.
        var recipe = await db.Recipes.Include(x => x.Lines)
            .FirstOrDefaultAsync(x => x.ProductId == r.ProductId && x.PortionId == r.PortionId, ct);
        if (recipe == null)
        {
            recipe = new Recipe(r.ProductId, r.PortionId);
            db.Recipes.Add(recipe);
        }
        recipe.Update(r.ScaleOfBase, r.Note, r.IsActive);
        recipe.SetLines(r.Lines.Select(l =>
            (l.StockItemId, l.Quantity, InventoryMapping.ToCore(l.Unit), l.ConversionId, l.WastePercent)));

        // Runs before saving, so a rejected recipe is not written.
        recipe.Validate(items);
        await db.SaveChangesAsync(ct);
        return await GetRecipeAsync(recipe.Id, ct);
    }

    /// <summary>
    /// Trenutno stanje po artiklu = SUM(Quantity) nad StockMovements.
    /// </summary>
    public async Task<Dictionary<Guid, decimal>> GetOnHandAsync(Guid warehouseId,
        IReadOnlyCollection<Guid> itemIds, CancellationToken ct)
    {
        // Items with no movements are missing from the result rather than zero; movements of +10
        // and -3 give 7.
        return await db.StockMovements.AsNoTracking()
            .Where(m => m.WarehouseId == warehouseId && itemIds.Contains(m.StockItemId))
            .GroupBy(m => m.StockItemId)
            .Select(g => new { Key = g.Key, Qty = g.Sum(m => m.Quantity) })
            .ToDictionaryAsync(x => x.Key, x => x.Qty, ct);
    }
}
