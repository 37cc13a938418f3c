/*
 * Links an active resale stock item to a menu product and makes the item that product's base
 * recipe. The product is either an existing one or one created from the request. LinkAsync checks
 * permission, validates the item and request, removes the item from a previously linked product's
 * recipe, sets the link and recipe, and then saves once before reading back the result. A setting
 * keyed by SetupStateKey holds a JSON list of untracked product ids. Reading it tolerates a
 * missing or malformed value, and writing it only stages changes for the caller's save.
 */
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using StockItemKind = Galvotec.Pos.Core.Inventory.StockItemKind;

namespace Galvotec.Pos.Server.Inventory;

public sealed partial class StockMenuService
{
    public async Task<StockItemMenuLinkDto> LinkAsync(Guid itemId, StockItemMenuLinkRequest r, CancellationToken ct)
    {
        await RequirePermissionAsync(aua.ezu.aJp(), ct);

        var item = await db.StockItems
            .Include(i => i.Conversions)
            .FirstOrDefaultAsync(i => i.Id == itemId, ct);
        if (item is null)
            throw new NotFoundException(aua.ezu.LX(), itemId);

        if (item.Kind != StockItemKind.Resale)
            throw new DomainException(aua.ezu.aJQ());
        if (!item.IsActive)
            throw new DomainException(aua.ezu.aJq(), item.Name);

        // Exactly one of ProductId and NewProduct must be supplied: both present (true == true)
        // and both absent (false == false) throw.
        if (r.ProductId.HasValue == (r.NewProduct is not null))
            throw new DomainException(aua.ezu.gZ());

        var previousProductId = item.LinkedProductId;
        var createdProduct = false;
        Product product;

        if (r.ProductId is { } productId)
        {
            var existing = await db.Products
                .Include(p => p.Portions)
                .FirstOrDefaultAsync(p => p.Id == productId, ct);
            if (existing is null)
                throw new NotFoundException(aua.ezu.Vt(), productId);
            product = existing;

            // A product may be linked to only one stock item, and the item itself is excluded so
            // relinking the same product passes.
            if (await db.StockItems.AnyAsync(i => i.LinkedProductId == productId && i.Id != itemId, ct))
                throw new DomainException(aua.ezu.tU());

            var recipes = await db.Recipes
                .Include(x => x.Lines)
                .Where(x => x.ProductId == productId)
                .ToListAsync(ct);
            // Existing recipes block the link unless they are already this item's automatic resale
            // recipe or the caller asked to replace them.
            if (recipes.Count > 0 && !IsAutomaticResaleRecipe(recipes, itemId) && !r.ReplaceExistingRecipe)
                throw new DomainException(aua.ezu.UB());
        }
        else
        {
            product = await CreateProductAsync(r.NewProduct!, item, ct);
            createdProduct = true;
        }

        // Runs only when the item moves to a different product; relinking the same product leaves
        // the recipe to SetBaseRecipeAsync.
        if (previousProductId is { } oldProductId && oldProductId != product.Id)
            await RemoveItemFromRecipeAsync(oldProductId, item.Id, ct);

        item.LinkToProduct(product.Id);
        var recipe = await SetBaseRecipeAsync(product.Id, item, ct);
        // Every change staged above, including a newly created product, is committed by this
        // single save.
        await db.SaveChangesAsync(ct);

        // The menu is invalidated only when a product was created here.
        if (createdProduct)
            await menu.InvalidateAsync(ct);

        // Reads happen after the save, so the returned item and recipe reflect the committed
        // state.
        var itemDto = await inventory.GetItemAsync(item.Id, ct);
        return new StockItemMenuLinkDto(
            itemDto,
            product.Id,
            product.Name,
            createdProduct,
            await inventory.GetRecipeAsync(recipe.Id, ct));
    }

    private async Task RequirePermissionAsync(string operation, CancellationToken ct)
    {
        var context = await contexts.CreateAsync(operation, false, ct);
        context.Require(Permission.StockManage);
    }

    private async partial Task<HashSet<Guid>> CollectSetupProductsAsync(CancellationToken ct)
    {
        var setting = await db.IntegrationSettings
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.Key == SetupStateKey, ct);
        if (setting is null)
            return new HashSet<Guid>();

        try
        {
            // A null result or a null Untracked list becomes an empty set, and invalid JSON falls
            // to the catch below.
            return (JsonSerializer.Deserialize<StoredSetupState>(setting.ValueJson)?.Untracked ?? new List<Guid>())
                .ToHashSet();
        }
        catch (JsonException)
        {
            return new HashSet<Guid>();
        }
    }

    /// <summary>
    /// "Stok takibi yok" denen ürünleri ayara yazar; kaydetmez, çağıranın tek kaydına katılır.
    /// </summary>
    private async partial Task StoreSetupStateAsync(HashSet<Guid> untracked, CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(new StoredSetupState(untracked.ToList()));
        var setting = await db.IntegrationSettings.FirstOrDefaultAsync(s => s.Key == SetupStateKey, ct);
        // Adds the setting on first write and updates it in place afterwards, stamping the current
        // UTC time either way.
        if (setting is null)
            db.IntegrationSettings.Add(new IntegrationSetting(SetupStateKey, json, DateTimeOffset.UtcNow, Described));
        else
            setting.Set(json, DateTimeOffset.UtcNow, Described);
    }
}
