using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace Galvotec.Pos.Server.Inventory;

public sealed partial class StockMenuService
{
    /// <summary>
    /// Links a merchandise stock item to a menu product and returns the item, product and link
    /// recipe.
    /// </summary>
    public async Task<StockItemMenuLinkDto> LinkAsync(Guid itemId, StockItemMenuLinkRequest r, CancellationToken ct)
    {
        await RequirePermissionAsync(aua.ezu.aJp(), ct);

        var item = await _db.StockItems
            .Include(i => i.Conversions)
            .FirstOrDefaultAsync(i => i.Id == itemId, ct);
        if (item is null)
            throw new NotFoundException(aua.ezu.LX(), itemId);

        if (item.Kind != StockItemKind.Merchandise)
            throw new DomainException(aua.ezu.aJQ());
        if (!item.IsActive)
            throw new DomainException(aua.ezu.aJq(), item.Name);

        // Exactly one of ProductId or NewProduct must be given; both set or both missing are
        // rejected.
        if (r.ProductId.HasValue == (r.NewProduct is not null))
            throw new DomainException(aua.ezu.gZ());

        var previousProductId = item.LinkedProductId;
        var createdProduct = false;
        Product product;

        if (r.ProductId is { } productId)
        {
            var existing = await _db.Products
                .Include(p => p.Portions)
                .FirstOrDefaultAsync(p => p.Id == productId, ct);
            if (existing is null)
                throw new NotFoundException(aua.ezu.Vt(), productId);
            product = existing;

            // A product may back only one stock item; relinking the same item to its current
            // product passes this check.
            if (await _db.StockItems.AnyAsync(i => i.LinkedProductId == productId && i.Id != itemId, ct))
                throw new DomainException(aua.ezu.tU());

            var recipes = await _db.Recipes
                .Include(x => x.Lines)
                .Where(x => x.ProductId == productId)
                .ToListAsync(ct);
            // Existing recipes on the chosen product are kept unless they already form this item's
            // link recipe or the caller asks to replace them.
            if (recipes.Count > 0 && !IsLinkRecipeFor(recipes, itemId) && !r.ReplaceExistingRecipe)
                throw new DomainException(aua.ezu.UB());
        }
        else
        {
            product = await CreateProductAsync(item, r.NewProduct!, ct);
            createdProduct = true;
        }

        // Only a change of product unlinks the old one, so relinking to the same product leaves it
        // untouched.
        if (previousProductId is { } oldProductId && oldProductId != product.Id)
            await UnlinkProductAsync(oldProductId, item.Id, ct);

        item.LinkToProduct(product.Id);
        var recipe = await UpsertLinkRecipeAsync(product.Id, item, ct);
        // Link, unlink and recipe changes are saved together in one call, after all checks have
        // passed.
        await _db.SaveChangesAsync(ct);

        // The menu cache is invalidated only when a product was created here; linking an existing
        // product skips it.
        if (createdProduct)
            await _menuCache.InvalidateAsync(ct);

        var itemDto = await _inventoryQueries.GetItemAsync(item.Id, ct);
        return new StockItemMenuLinkDto(
            itemDto,
            product.Id,
            product.Name,
            createdProduct,
            await _inventoryQueries.GetRecipeAsync(recipe.Id, ct));
    }

    private async Task RequirePermissionAsync(string operation, CancellationToken ct)
    {
        var context = await _opContexts.CreateAsync(operation, false, ct);
        context.Require(Permission.ManageInventory);
    }

    private async Task<HashSet<Guid>> GetUntrackedIdsAsync(CancellationToken ct)
    {
        var key = aua.ezu.aJR();
        var setting = await _db.IntegrationSettings
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.Key == key, ct);
        if (setting is null)
            return new HashSet<Guid>();

        // A missing setting or malformed JSON both yield an empty set, so every item counts as
        // tracked.
        try
        {
            return (JsonSerializer.Deserialize<UntrackedSetting>(setting.ValueJson)?.Untracked ?? new List<Guid>())
                .ToHashSet();
        }
        catch (JsonException)
        {
            return new HashSet<Guid>();
        }
    }
}
