using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Security;
using Galvotec.Pos.Server.Services;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Inventory;

public sealed partial class StockMenuService(
    PosDbContext db, OpContextFactory contexts, MenuService menu, InventoryService inventory,
    ServerLicense license = null)
{
    public const string SetupStateKey = "stock.setup";
    private const string Automatic = "Otomatik: ticari mal, 1 birim düşer";
    private const string Suggested = "Sihirbaz önerisi: tahmini, işletmenize göre düzeltin";
    private const string Described = "Stok kurulumunda girildi";

    private async Task OpenAsync(string operation, CancellationToken ct) =>
        await contexts.OpenAsync(operation, ct);

    public async Task<StockItemMenuLinkDto> LinkAsync(
        Guid itemId, StockItemMenuLinkRequest r, CancellationToken ct)
    {
        await OpenAsync(Operations.InventoryAdjust, ct);
        var item = await db.StockItems.FirstOrDefaultAsync(i => i.Id == itemId, ct)
                   ?? throw new BusinessRuleException(Messages.ItemNotFound, 404);
        // Material-sale items can never be linked to a menu product.
        if (item.IsMaterialSale)
            throw new BusinessRuleException(Messages.MaterialSaleNoLink);
        await menu.AssertLinkableAsync(r.ProductId, ct);
        // Only active items other than this one count as conflicts, so relinking an item to its
        // own product succeeds.
        var links = await db.StockItems
            .Where(i => i.LinkedProductId == r.ProductId && i.IsActive && i.Id != itemId)
            .Select(i => i.Id)
            .ToListAsync(ct);
        if (links.Count != 0)
            throw new BusinessRuleException(Messages.ProductAlreadyLinked);
        item.LinkProduct(r.ProductId);
        // The menu version is bumped before the single save, so the link change and the version
        // change are stored together.
        await menu.TouchVersionAsync(ct);
        await db.SaveChangesAsync(ct);
        return new StockItemMenuLinkDto(item.Id, r.ProductId);
    }

    public async Task<StockItemDto> UnlinkAsync(Guid itemId, CancellationToken ct)
    {
        await OpenAsync(Operations.InventoryAdjust, ct);
        var item = await db.StockItems.FirstOrDefaultAsync(i => i.Id == itemId, ct)
                   ?? throw new BusinessRuleException(Messages.ItemNotFound, 404);
        if (item.LinkedProductId is not {} oldProduct)
            throw new BusinessRuleException(Messages.NotLinkedToProduct);
        var closed = new[] { OrderStatus.Sent, OrderStatus.PendingPayment, OrderStatus.Open };
        // Unlinking is refused while any order that is not deleted and is in Sent, PendingPayment
        // or Open status still holds a line for the old product. Query filters are bypassed here,
        // so the IsDeleted check is stated explicitly.
        var hasOldAnchor = await db.OrderItems.IgnoreQueryFilters()
            .Where(i => i.ProductId == oldProduct
                        && i.Order!.IsDeleted == false
                        && closed.Contains(i.Order!.Status))
            .AnyAsync(ct);
        if (hasOldAnchor)
            throw new BusinessRuleException(Messages.ProductHasOrders);
        item.LinkProduct(null);
        await menu.TouchVersionAsync(ct);
        await db.SaveChangesAsync(ct);
        return StockItems.ToDto(item);
    }

    /// <summary>
    /// A recipe counts as the automatic resale recipe only when it is the single active base
    /// recipe, with no portion and no scale, and has exactly one line that consumes 1 unit of this
    /// item with 0% waste.
    /// </summary>
    private static bool IsAutomaticResaleRecipe(IReadOnlyList<Recipe> recipes, Guid itemId)
        => recipes.Count == 1
           && recipes[0] is { PortionId: null, ScaleOfBase: null, IsActive: true, Lines: { Count: 1 } lines }
           && lines[0] is { Quantity: 1m, WastePercent: 0m } line
           && line.StockItemId == itemId;

    private async Task<Recipe> EnsureResaleRecipeAsync(Guid productId, StockItem item, CancellationToken ct)
    {
        // The existing automatic recipe is reused only when it also has no resizes, so a recipe
        // that already carries resizes goes through the upsert paths below.
        if (await menu.GetRecipeAsync(productId, ct) is { } base_
            && base_.Resizes.Count == 0
            && IsAutomaticResaleRecipe([base_], item.Id))
            return base_;
        // With no recipe, or one that is not automatic, a fresh one-line recipe for 1 unit of the
        // item is written and marked as a wizard suggestion.
        if (await menu.GetRecipeAsync(productId, ct) is not { } stale
            || !IsAutomaticResaleRecipe([stale], item.Id))
            return await menu.UpsertRecipeAsync(
                productId, [new RecipeLineInput(item.Id, 1m, null, null, 0m)],
                Suggested, setupRecord: true, ct);
        // This path runs only for an automatic recipe that has resizes. The stale recipe is first
        // re-saved with its first line at 99.99% waste and its own description, then replaced by a
        // one-line recipe with the setup description.
        var lines = stale.Lines.ToList();
        lines[0].SetWaste(99.99m);
        await menu.UpsertRecipeAsync(productId, lines.Select(l => new RecipeLineInput(
                l.StockItemId, l.Quantity, l.Unit, l.ConversionId, l.WastePercent))
            .ToList(), stale.Description, setupRecord: true, ct);
        return await menu.UpsertRecipeAsync(productId,
            [new RecipeLineInput(item.Id, 1m, null, null, 0m)],
            Described, setupRecord: true, ct);
    }

    private async Task<Product> CreateMenuProductAsync(
        StockItem item, NewMenuProductRequest np, CancellationToken ct)
    {
        var taxId = await ResolveTaxRateAsync(np.CategoryId, ct);
        return await menu.CreateProductAsync(new NewProductRequest(
            np.Name, taxId, np.Price, np.CategoryId, np.PackSize), ct);
    }

    private async Task AssertProductLinkableAsync(
        Guid productId, Guid itemId, CancellationToken ct)
    {
        await menu.AssertLinkableAsync(productId, ct);
        var links = await db.StockItems
            .Where(i => i.LinkedProductId == productId && i.IsActive && i.Id != itemId)
            .Select(i => i.Id).ToListAsync(ct);
        if (links.Count != 0)
            throw new BusinessRuleException(Messages.ProductAlreadyLinked);
    }

    private async Task<Guid> ResolveTaxRateAsync(Guid categoryId, CancellationToken ct)
    {
        // [IgnoreQueryFilters] silinen kategoriye ürün basmasın: bayat listede kaldıysa Unknown category patlardı.
        var taxId = await db.Categories.IgnoreQueryFilters()
            .Where(c => c.Id == categoryId && c.IsDeleted == false)
            .Select(c => (Guid?)c.TaxRateId)
            .FirstOrDefaultAsync(ct);
        if (taxId is null)
            throw new BusinessRuleException(Messages.CategoryNotFoundRefresh);
        return taxId.Value;
    }

    public async Task<SetupResaleResultDto> SetupResaleAsync(SetupResaleRequest r, CancellationToken ct)
    {
        await OpenAsync(Operations.InventoryAdjust, ct);
        // The item cache from the core step is unused here; everything is persisted by the one
        // save that follows.
        var result = (await SetupResaleCoreAsync(r.Items, ct)).Result;
        await db.SaveChangesAsync(ct);
        return result;
    }

    private partial Task<(SetupResaleResultDto Result,
            Dictionary<Guid, StockItem> Cache)>
        SetupResaleCoreAsync(IReadOnlyList<SetupResaleEntry> entries, CancellationToken ct);

    private static void EnsurePackConversion(StockItem item, int? packSize)
    {
        // A missing pack size, or one below 2, adds no purchase unit; a single-unit pack would
        // just repeat the base unit.
        if (packSize is not { } size || size < 2)
            return;
        var name = $"<pack-prefix>{size}<pack-suffix>";
        // The name match ignores case under the current culture, so calling this again with the
        // same size adds no duplicate conversion.
        if (item.Conversions.All(c =>
                !string.Equals(c.Name, name, StringComparison.CurrentCultureIgnoreCase)))
            item.AddConversion(name, size);
        // An existing default purchase unit is kept; the pack unit becomes the default only when
        // none is set.
        if (!item.DefaultPurchaseConversionId.HasValue)
            item.SetDefaultPurchaseUnit(name);
    }

    public async Task<SetupRecipesResultDto> SetupRecipesAsync(SetupRecipesRequest r, CancellationToken ct)
    {
        await OpenAsync("<setup-recipes-operation>", ct);
        var result = await SetupRecipesCoreAsync(r.Recipes, "<setup-recipes-note>", ct);
        await db.SaveChangesAsync(ct);
        return result;
    }

    private partial Task<SetupRecipesResultDto> SetupRecipesCoreAsync(
        IReadOnlyList<SetupRecipeEntry> entries, string note, CancellationToken ct);

    private partial Task<HashSet<Guid>> CollectSetupProductsAsync(CancellationToken ct);

    private partial Task StoreSetupStateAsync(HashSet<Guid> untracked, CancellationToken ct);

    public partial Task<StockSetupStateDto> GetSetupStateAsync(CancellationToken ct);

    public partial Task<SetupMenuResultDto> SetupMenuAsync(SetupMenuRequest r, CancellationToken ct);

    private sealed record StoredSetupState(List<Guid> Untracked);
}
