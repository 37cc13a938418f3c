using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Inventory;

/// <summary>
/// Executes the decided Stock Setup menu choices in ONE transaction. A resale item gets
/// stock units, a cook-to-order item gets a recipe, and a menu-only item just gets its
/// menu flag. There is exactly ONE <c>SaveChangesAsync</c> at the end and nothing
/// earlier, so a failure thrown mid-way writes nothing.</summary>
public sealed partial class StockMenuService
{
    // Sonuç satırlarının neden kodları; adı bilinmeyen ürün boş adla döner.
    private const string unknownProductName = "";
    private const string reasonProductNotFound = "product_not_found";
    private const string reasonAlreadyExists = "stock_recipe_exists";
    private const string reasonLinkedStock = "stock_item_menu_linked";
    private const string reasonUncovered = "stock_setup_not_applied";

    /// <summary>Applies the decided menu choices and commits them.</summary>
    /// <returns>The batch-level totals plus one result item per submitted product.</returns>
    public async partial Task<SetupMenuResultDto> SetupMenuAsync(SetupMenuRequest request, CancellationToken ct)
    {
        license?.RequireModule(Galvotec.Pos.Licensing.LicenseModule.Inventory);
        // The first entry per product wins; the screen submits each product once anyway.
        var entries = request.Items.
            GroupBy(e => e.ProductId).
            Select(g => g.First()).ToList();
        // Keyed by product id, so a later step writing the same product replaces an earlier
        // result; after deduplication each product lands in exactly one choice branch.
        var results = new Dictionary<Guid, SetupMenuResultItem>();
        // Resale and recipe successes are removed from this set and menu-only successes added, so
        // the set saved at the end reflects all three branches together.
        var menuOnlyIds = await CollectSetupProductsAsync(ct);

        // Resale: one StockItem per package. Items that fail are reported
        // per item, and nothing aborts.
        var resaleEntries = entries.Where(e => e.Choice == StockSetupChoice.Resale).ToList();
        // Recipe creation can also create stock units, so this total is added to by both the
        // resale and recipe steps.
        var itemsCreated = 0;
        var itemsLinked = 0;
        if (resaleEntries.Count > 0)
        {
            var (resale, createdItems) = await SetupResaleCoreAsync(
                [.. resaleEntries.Select(e => new SetupResaleEntry
                {
                    ProductId = e.ProductId,
                    PackSize = e.PackSize
                })
                ], ct);
            itemsCreated += resale.Created;
            itemsLinked += resale.Linked;
            foreach (var item in resale.Items)
            {
                // Any outcome other than Failed counts as done, so a product linked to an existing
                // unit is reported as a success too.
                var done = item.Outcome != SetupOutcome.Failed;
                results[item.ProductId] = new SetupMenuResultItem(item.ProductId, item.ProductName, StockSetupChoice.Resale, done, item.StockItemId, item.Reason);
                if (!done)
                    continue;
                // A product now sold from stock units must not keep its menu-only flag.
                menuOnlyIds.Remove(item.ProductId);

                // The entry's purchase price seeds the newly created StockItem's expected
                // cost. Nothing happens when the price is 0 or missing, or when no unit
                // was created for it.
                var price = resaleEntries.First(e => e.ProductId == item.ProductId).PurchasePrice;
                // Only units created in this call are in createdItems, so an existing linked unit
                // keeps its expected cost; a null or negative price is skipped by the pattern.
                if (price is > 0 && item.StockItemId is { } stockItemId
                    && createdItems.TryGetValue(stockItemId, out var stockItem))
                    stockItem.SetExpectedCost(price.Value);
            }
        }

        // Recipe: cook-to-order. A product that already has a recipe counts as done.
        var recipeEntries = entries.Where(e => e.Choice == StockSetupChoice.Recipe).ToList();
        var recipesCreated = 0;
        // A recipe without any lines cannot be created.
        foreach (var e in recipeEntries.Where(e => e.Lines.Count == 0))
            results[e.ProductId] = new SetupMenuResultItem(e.ProductId, unknownProductName, StockSetupChoice.Recipe, false, null, reasonUncovered);
        var withLines = recipeEntries.Where(e => e.Lines.Count > 0).ToList();
        if (withLines.Count > 0)
        {
            var recipes = await SetupRecipesCoreAsync(
                [.. withLines.Select(e => new SetupRecipeEntry
                {
                    ProductId = e.ProductId,
                    Lines = e.Lines
                })
                ], Described, ct);
            recipesCreated = recipes.RecipesCreated;
            itemsCreated += recipes.ItemsCreated;
            foreach (var item in recipes.Items)
            {
                // An existing recipe is treated as success, but its reason is still passed through
                // because Created is false.
                var done = item.Created || item.Reason == reasonAlreadyExists;
                results[item.ProductId] = new SetupMenuResultItem(item.ProductId, item.ProductName, StockSetupChoice.Recipe, done, null, item.Created ? null : item.Reason);
                if (done)
                    menuOnlyIds.Remove(item.ProductId);
            }
        }

        // Menu-only: the product gets only its menu flag. This is refused for unknown products,
        // for products already sold from stock units, and for products that have a recipe.
        var menuOnly = entries.Where(e => e.Choice == StockSetupChoice.Untracked).ToList();
        var menuOnlyAdded = 0;
        if (menuOnly.Count > 0)
        {
            var ids = menuOnly.Select(e => e.ProductId).ToList();
            // Read without tracking: these lookups only decide refusals and must not add entities
            // to the pending commit.
            var names = await db.Products.AsNoTracking()
                                .Where(p => ids.Contains(p.Id))
                                .ToDictionaryAsync(p => p.Id, p => p.Name, ct);
            // Queries the database, not the unsaved resale units, but a product only sits in one
            // choice branch after deduplication.
            var stockLinkedIds = (await db.StockItems.AsNoTracking()
                                          .Where(s => s.LinkedProductId != null && ids.Contains(s.LinkedProductId.Value))
                                          .Select(s => s.LinkedProductId!.Value)
                                          .ToListAsync(ct)).ToHashSet();
            var recipeIds = (await db.Recipes.AsNoTracking()
                                     .Where(r => ids.Contains(r.ProductId))
                                     .Select(r => r.ProductId)
                                     .ToListAsync(ct)).ToHashSet();
            foreach (var e in menuOnly)
            {
                if (!names.TryGetValue(e.ProductId, out var name))
                    results[e.ProductId] = new SetupMenuResultItem(e.ProductId, unknownProductName, StockSetupChoice.Untracked, false, null, reasonProductNotFound);
                else if (stockLinkedIds.Contains(e.ProductId))
                    results[e.ProductId] = new SetupMenuResultItem(e.ProductId, name, StockSetupChoice.Untracked, false, null, reasonLinkedStock);
                else if (recipeIds.Contains(e.ProductId))
                    results[e.ProductId] = new SetupMenuResultItem(e.ProductId, name, StockSetupChoice.Untracked, false, null, reasonAlreadyExists);
                else
                {
                    // Add returns false when the product was already flagged, so menuOnlyAdded
                    // counts only newly flagged products while both cases report success.
                    if (menuOnlyIds.Add(e.ProductId))
                        menuOnlyAdded++;
                    results[e.ProductId] = new SetupMenuResultItem(e.ProductId, name, StockSetupChoice.Untracked, true, null, null);
                }
            }
        }

        // Every entry that none of the steps above handled is still reported.
        foreach (var e in entries.Where(e => !results.ContainsKey(e.ProductId)))
            results[e.ProductId] = new SetupMenuResultItem(e.ProductId, unknownProductName, e.Choice, false, null, reasonUncovered);

        // The menu flags make no round-trip to SaveChanges here. They join the single commit below.
        await StoreSetupStateAsync(menuOnlyIds, ct);

        // ONE commit for everything above. A failure writes nothing.
        await db.SaveChangesAsync(ct);
        // Rebuilt from entries to keep the submitted order; every entry has a result because of
        // the catch-all loop above.
        var items = entries.Select(e => results[e.ProductId]).ToList();
        // The failure count covers every reported item, including ones never handled by any step.
        return new SetupMenuResultDto(itemsCreated, itemsLinked, recipesCreated, menuOnlyAdded, items.Count(x => !x.Done), items);
    }
}
