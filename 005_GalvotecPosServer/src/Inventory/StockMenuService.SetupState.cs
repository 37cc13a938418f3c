/*
 * Sorts product IDs for stock setup into resale, recipe and standalone groups, and picks a default
 * tax rate. A product linked from a stock item counts as resale even if it has a recipe.
 */
using Microsoft.EntityFrameworkCore;
using Galvotec.Pos.Contracts.Inventory;

namespace Galvotec.Pos.Server.Inventory;

public sealed partial class StockMenuService
{
    internal async Task<Guid> ResolveResaleTaxRateIdAsync(Guid categoryId, CancellationToken ct)
    {
        // Takes the tax rate used by the most products in the category; the Guid? cast makes an
        // empty category give null, not Guid.Empty.
        var resaleId = await db.Products.AsNoTracking().Where(p => p.CategoryId == categoryId)
            .GroupBy(p => p.TaxRateId).OrderByDescending(g => g.Count())
            .Select(g => (Guid?)g.Key).FirstOrDefaultAsync(ct);
        // Otherwise uses the lowest active rate, or Guid.Empty when none is active.
        return resaleId ?? await db.TaxRates.AsNoTracking().Where(t => t.IsActive).OrderBy(t => t.RatePercent)
            .Select(t => t.Id).FirstOrDefaultAsync(ct);
    }

    public async partial Task<StockSetupStateDto> GetSetupStateAsync(CancellationToken ct)
    {
        var resaleIds = await db.StockItems.AsNoTracking().Where(i => i.LinkedProductId != null)
            .Select(i => i.LinkedProductId!.Value).ToListAsync(ct);
        var resaleSet = resaleIds.ToHashSet();

        var recipeProductIds = await db.Recipes.AsNoTracking().Select(r => r.ProductId).Distinct().ToListAsync(ct);
        var recipeIds = recipeProductIds.Where(id => !resaleSet.Contains(id)).ToList();
        var recipeSet = recipeIds.ToHashSet();

        var untracked = (await CollectSetupProductsAsync(ct)).ToList();
        // Keeps only collected IDs that still exist as products, minus resale and recipe ones.
        var standalone = (await db.Products.AsNoTracking().Where(p => untracked.Contains(p.Id))
            .Select(p => p.Id).ToListAsync(ct))
            .Where(id => !resaleSet.Contains(id) && !recipeSet.Contains(id)).ToList();

        return new StockSetupStateDto(resaleIds, recipeIds, standalone);
    }
}
