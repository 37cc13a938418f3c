/*
 * Turns a stock item into a menu product with a base recipe that uses that item.
 * CreateProductAsync validates the category and tax rate and queues a new product, and
 * SetBaseRecipeAsync reduces the product's recipes to one portion-less recipe. Changes are only
 * staged on db.
 */
using Microsoft.EntityFrameworkCore;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Data;
using Galvotec.Pos.Contracts.Inventory;

namespace Galvotec.Pos.Server.Inventory;

public sealed partial class StockMenuService
{

    private async Task<Product> CreateProductAsync(NewMenuProductRequest np, StockItem item, CancellationToken ct)
    {
        if (!await db.Categories.AnyAsync(x => x.Id == np.CategoryId, ct))
            throw new NotFoundException("Category", np.CategoryId);
        // An explicit tax rate wins, otherwise one is resolved from the category; either way it
        // must exist.
        Guid taxId = np.TaxRateId ?? await ResolveResaleTaxRateIdAsync(np.CategoryId, ct);
        if (!await db.TaxRates.AnyAsync(x => x.Id == taxId, ct)) throw new NotFoundException("Tax rate", taxId);
        // Appends after the category's last product: sort orders 1 and 4 give 5, and an empty
        // category gives 1.
        int order = (await db.Products.Where(x => x.CategoryId == np.CategoryId).MaxAsync(x => (int?)x.SortOrder, ct) ?? 0) + 1;
        var product = new Product(np.CategoryId, string.IsNullOrWhiteSpace(np.Name) ? item.Name : np.Name.Trim(), np.Price, taxId, order);
        db.Products.Add(product);
        return product;
    }

    private async Task<Recipe> SetBaseRecipeAsync(Guid productId, StockItem item, CancellationToken ct)
    {
        var existing = await db.Recipes.Include(x => x.Lines).Where(x => x.ProductId == productId).ToListAsync(ct);
        var baseRecipe = existing.FirstOrDefault(x => x.PortionId is null);
        // Every other recipe for the product is deleted, including any portion-specific ones.
        db.Recipes.RemoveRange(existing.Where(x => x != baseRecipe));
        if (baseRecipe is null)
        {
            baseRecipe = new Recipe(productId, null);
            db.Recipes.Add(baseRecipe);
        }
        baseRecipe.Update(null, Automatic, true);
        baseRecipe.SetLines([(item.Id, 1m, null, null, 0m)]);
        return baseRecipe;
    }
}
