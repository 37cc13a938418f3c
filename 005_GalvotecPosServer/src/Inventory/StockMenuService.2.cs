using Microsoft.EntityFrameworkCore;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Data;
using Galvotec.Pos.Contracts.Inventory;

namespace Galvotec.Pos.Server.Inventory;

public sealed partial class StockMenuService(PosDbContext db)
{
    private async Task<Guid> ResolveTaxRateIdAsync(Guid categoryId, CancellationToken ct)
    {
        var category = await db.Categories.FirstOrDefaultAsync(x => x.Id == categoryId, ct)
            ?? throw new NotFoundException("Category", categoryId);
        // A category's default tax rate counts only if that rate row still exists; a dangling id
        // falls through to the parent chain.
        if (category.DefaultTaxRateId is Guid categoryTaxId
            && await db.TaxRates.AnyAsync(x => x.Id == categoryTaxId, ct))
            return categoryTaxId;

        var parentId = category.ParentId;
        // Walks up the category chain until a parent has an existing default rate; a missing
        // parent row throws instead of stopping.
        while (parentId is not null)
        {
            var parent = await db.Categories.FirstOrDefaultAsync(x => x.Id == parentId, ct)
                ?? throw new NotFoundException("Category", parentId);
            if (parent.DefaultTaxRateId is Guid parentTaxId
                && await db.TaxRates.AnyAsync(x => x.Id == parentTaxId, ct))
                return parentTaxId;
            parentId = parent.ParentId;
        }

        // When no category in the chain has a usable rate, the rate with the lowest Code is used,
        // so an empty TaxRates table throws.
        return await db.TaxRates.OrderBy(x => x.Code).Select(x => (Guid?)x.Id).FirstOrDefaultAsync(ct)
            ?? throw new NotFoundException("Tax rate");
    }

    private async Task<Product> CreateProductAsync(NewMenuProductRequest np, StockItem item, CancellationToken ct)
    {
        if (!await db.Categories.AnyAsync(x => x.Id == np.CategoryId, ct))
            throw new NotFoundException("Category", np.CategoryId);
        Guid taxId = np.TaxRateId ?? await ResolveTaxRateIdAsync(np.CategoryId, ct);
        // An explicitly requested rate is checked here too, since only resolved rates were checked
        // for existence.
        if (!await db.TaxRates.AnyAsync(x => x.Id == taxId, ct)) throw new NotFoundException("Tax rate", taxId);
        // Places the product after the highest SortOrder in its category, so if the current
        // maximum is 4 the new product gets 5; an empty category starts at 1.
        int order = (await db.Products.Where(x => x.CategoryId == np.CategoryId).MaxAsync(x => (int?)x.SortOrder, ct) ?? 0) + 1;
        var product = new Product(np.CategoryId, string.IsNullOrWhiteSpace(np.Name) ? item.Name : np.Name.Trim(), np.Price, taxId, order);
        db.Products.Add(product);
        return product;
    }

    private async Task<Recipe> SetBaseRecipeAsync(Guid productId, StockItem item, CancellationToken ct)
    {
        var existing = await db.Recipes.Include(x => x.Lines).Where(x => x.ProductId == productId).ToListAsync(ct);
        var baseRecipe = existing.FirstOrDefault(x => x.PortionId is null);
        // Every recipe for the product except the first one without a portion is deleted, so at
        // most one base recipe survives.
        db.Recipes.RemoveRange(existing.Where(x => x != baseRecipe));
        if (baseRecipe is null)
        {
            baseRecipe = new Recipe(productId);
            db.Recipes.Add(baseRecipe);
        }
        baseRecipe.Update(quantity: null, yieldQuantity: 1, isBaseRecipe: true);
        baseRecipe.SetLines([(item.Id, 1m, null, null, 0)]);
        return baseRecipe;
    }
}
