/*
 * Builds a recipe-cost and margin report for active products. It loads products with their
 * portions, category names, tax rates, active recipes and only the stock items those recipes use,
 * all without change tracking. It then emits one row per portion, or a single row at the product's
 * own price when the product has no portions. Each row's cost comes from RecipeCalculator and its
 * profit figures from InventoryAnalytics.Profit.
 */
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Core.Inventory;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Inventory;

public sealed partial class InventoryQueries
{
    // ------------------------------------------------------------ receptury ---

    /// <summary>Koszt receptur i marże aktywnych produktów — osobno dla każdej
    /// porcji (produkt bez porcji liczony po swojej cenie).</summary>
    public async Task<RecipeCostReportDto> RecipeCostsAsync(CancellationToken ct = default)
    {
        var products = await db.Products.AsNoTracking()
            .Include(p => p.Portions)
            .Where(p => p.IsActive)
            .OrderBy(p => p.SortOrder)
            .ToListAsync(ct);
        var categories = await db.Categories.AsNoTracking().ToDictionaryAsync(c => c.Id, c => c.Name, ct);
        var taxRates = await db.TaxRates.AsNoTracking().ToDictionaryAsync(x => x.Id, x => x.RatePercent, ct);
        var recipes = await db.Recipes.AsNoTracking()
            .Include(r => r.Lines)
            .Where(r => r.IsActive)
            .ToListAsync(ct);

        // Only stock items named by active recipe lines are loaded; Distinct keeps the id list
        // passed to Contains free of repeats.
        var itemIds = recipes.SelectMany(r => r.Lines.Select(l => l.StockItemId)).Distinct().ToList();
        var items = await db.StockItems.AsNoTracking()
            .Include(s => s.Conversions)
            .Where(s => itemIds.Contains(s.Id))
            .ToDictionaryAsync(i => i.Id, ct);
        var recipesByProduct = recipes.ToLookup(r => r.ProductId);

        var result = new List<RecipeCostDto>();
        foreach (var product in products)
        {
            var productRecipes = recipesByProduct[product.Id].ToList();
            // A product whose tax rate id is not in the dictionary gets a VAT rate of 0.
            var vatRate = taxRates.GetValueOrDefault(product.TaxRateId);

            (Guid? PortionId, string? PortionName, decimal Price)[] variants = product.Portions.Count == 0
                ? [(null, null, product.Price)]
                : product.Portions.OrderBy(p => p.SortOrder).Select(p => ((Guid?)p.Id, (string?)p.Name, p.Price)).ToArray();

            foreach (var (portionId, portionName, price) in variants)
            {
                // Marks variants with no matching recipe, so their rows can be told apart from
                // rows with a real recipe cost.
                var hasRecipe = RecipeCalculator.Resolve(productRecipes, portionId).Count > 0;
                // The empty modifier arrays price one unit of the base recipe, without any
                // modifier's stock effects.
                var cost = RecipeCalculator.Cost(
                    RecipeCalculator.PerUnit(productRecipes, portionId, Array.Empty<Guid>(), Array.Empty<ModifierStockEffect>(), items),
                    items);
                var profit = InventoryAnalytics.Profit(price, vatRate, cost);

                result.Add(new RecipeCostDto(product.Id, product.Name, portionId, portionName,
                    categories.GetValueOrDefault(product.CategoryId), profit.SalePriceGross, vatRate, profit.SalePriceNet,
                    profit.RecipeCost, profit.GrossProfit, profit.FoodCostPercent, profit.MarginPercent, hasRecipe));
            }
        }

        // The report is stamped with the injected time source's local time.
        return new RecipeCostReportDto(time.GetLocalNow(), result);
    }
}
