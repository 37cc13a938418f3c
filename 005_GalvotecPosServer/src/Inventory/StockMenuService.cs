/*
 * Handles stock setup against one shared PosDbContext: unlinking a stock item from its product,
 * bulk resale and recipe setup, and the setup state. Each public method shown here first passes a
 * permission check through OpenAsync, then runs a core helper, and calls SaveChangesAsync once at
 * the end, so one request's changes are saved together.
 */
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Infrastructure;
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
    private const string InventoryAdjustOperation = "inventory.adjust";

    /// <summary>
    /// Wraps RequirePermissionAsync so that a caller without permission fails before any query
    /// runs.
    /// </summary>
    private async Task OpenAsync(string operation, CancellationToken ct) =>
        await RequirePermissionAsync(operation, ct);

    /// <summary>
    /// Throws NotFoundException for an unknown item and DomainException when the item has no linked
    /// product.
    /// </summary>
    public async Task<StockItemDto> UnlinkAsync(Guid itemId, CancellationToken ct)
    {
        await OpenAsync(InventoryAdjustOperation, ct);
        var item = await db.StockItems.FirstOrDefaultAsync(i => i.Id == itemId, ct)
                   ?? throw new NotFoundException("Stok kalemi", itemId);
        // A null LinkedProductId fails the pattern, so an unlinked item is refused; otherwise the
        // old product id is captured for the checks below.
        if (item.LinkedProductId is not {} oldProduct)
            throw new DomainException(Messages.NotLinkedToProduct);
        var openStatuses = new[] { OrderStatus.Open, OrderStatus.PartiallyPaid };
        // Unlinking is refused while any order in Open or PartiallyPaid status still holds a line
        // for the old product.
        var hasOldAnchor = await db.OrderLines
            .Where(i => i.ProductId == oldProduct
                        && db.Orders.Any(o => o.Id == i.OrderId && openStatuses.Contains(o.Status)))
            .AnyAsync(ct);
        if (hasOldAnchor)
            throw new DomainException(Messages.ProductHasOrders);
        item.UnlinkProduct();
        // The automatic recipe line of the old product goes with the link.
        await RemoveItemFromRecipeAsync(oldProduct, item.Id, ct);
        await menu.InvalidateAsync(ct);
        await db.SaveChangesAsync(ct);
        // The item is read back after the save, so the returned DTO no longer shows the link.
        return await inventory.GetItemAsync(item.Id, ct);
    }

    /// <summary>
    /// True only for exactly one active recipe with no portion and no scale, holding exactly one
    /// line of quantity 1 and waste 0 for this item. A line with quantity 2, or a second recipe,
    /// makes it false.
    /// </summary>
    private static bool IsAutomaticResaleRecipe(IReadOnlyList<Recipe> recipes, Guid itemId)
        => recipes.Count == 1
           && recipes[0] is { PortionId: null, ScaleOfBase: null, IsActive: true, Lines: { Count: 1 } lines }
           && lines[0] is { Quantity: 1m, WastePercent: 0m } line
           && line.StockItemId == itemId;

    public async Task<SetupResaleResultDto> SetupResaleAsync(SetupResaleRequest r, CancellationToken ct)
    {
        await OpenAsync(InventoryAdjustOperation, ct);
        // Only the DTO is needed here, so the item cache returned alongside it is dropped.
        var result = (await SetupResaleCoreAsync(r.Items, ct)).Result;
        await db.SaveChangesAsync(ct);
        return result;
    }

    private partial Task<(SetupResaleResultDto Result,
            Dictionary<Guid, StockItem> Cache)>
        SetupResaleCoreAsync(IReadOnlyList<SetupResaleEntry> entries, CancellationToken ct);

    /// <summary>
    /// A null pack size or a size below 2 changes nothing. For example, a size of 12 adds a
    /// conversion with factor 12 and makes it the default purchase unit, but only if no default is
    /// set yet.
    /// </summary>
    private static void EnsurePackConversion(StockItem item, int? packSize)
    {
        if (packSize is not { } size || size < 2)
            return;
        var name = $"<pack-prefix>{size}<pack-suffix>";
        // Names are compared ignoring case under the current culture, so running setup again does
        // not add the same pack twice.
        if (item.Conversions.All(c =>
                !string.Equals(c.Name, name, StringComparison.CurrentCultureIgnoreCase)))
            item.AddConversion(name, size);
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
