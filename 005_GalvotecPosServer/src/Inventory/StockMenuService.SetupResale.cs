/*
 * Sets up resale products in bulk, giving each product one stock item, a pack conversion and a
 * base recipe. Everything needed is loaded once up front, and then each distinct product is
 * handled in turn. A product either keeps its existing linked item, reuses an unlinked item with
 * the same name, or gets a new one. Each outcome is recorded for the product. The result carries
 * counts per outcome and a map from Id to every loaded or newly created stock item.
 */
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Core.Inventory;
using Microsoft.EntityFrameworkCore;
using StockUnit = Galvotec.Pos.Core.Inventory.StockUnit;
using StockItemKind = Galvotec.Pos.Core.Inventory.StockItemKind;

namespace Galvotec.Pos.Server.Inventory;

public sealed partial class StockMenuService
{
    /// <summary>
    /// Alta masiva de mercancía de reventa (modelo 1:1 insumo↔producto). Por producto: si ya tiene
    /// insumo ligado sólo actualiza su pack; si no, reutiliza un insumo sin liga del mismo nombre
    /// o crea uno nuevo, lo liga y asegura su receta 1:1. Devuelve el resultado por producto y los
    /// insumos indexados por Id.
    /// </summary>
    private async partial Task<(SetupResaleResultDto Result, Dictionary<Guid, StockItem> Cache)> SetupResaleCoreAsync(
        IReadOnlyList<SetupResaleEntry> entries,
        CancellationToken ct)
    {
        // Lookups de masa, una sola vez (no por entrada).
        var uniqueEntries = entries.GroupBy(e => e.ProductId).Select(g => g.First()).ToList();
        // Duplicate entries were already collapsed, so the first entry for a product decides its
        // PackSize.
        var productIds = uniqueEntries.Select(e => e.ProductId).ToList();
        var products = await db.Products.Where(p => productIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id, ct);
        var categoryNames = await db.Categories.AsNoTracking()
            .ToDictionaryAsync(c => c.Id, c => c.Name, ct);
        // The whole stock item table is loaded with conversions, because entries may reuse or
        // modify any item. The dictionary that follows throws if two items are linked to the same
        // product.
        var stockItems = await db.StockItems
            .Include(i => i.Conversions).ToListAsync(ct);
        var stockByProduct = stockItems
            .Where(i => i.LinkedProductId is not null)
            .ToDictionary(i => i.LinkedProductId!.Value);
        var recipes = await db.Recipes.Include(r => r.Lines).Where(r => productIds.Contains(r.ProductId)).ToListAsync(ct);
        var recipeByProduct = recipes.GroupBy(r => r.ProductId).ToDictionary(g => g.Key, g => g.ToList());

        var results = new List<SetupResaleResultItem>();
        foreach (var entry in uniqueEntries)
        {
            if (!products.TryGetValue(entry.ProductId, out var product))
            {
                results.Add(new SetupResaleResultItem(entry.ProductId, "", SetupOutcome.Failed, null, reasonProductNotFound));
                continue;
            }
            // For an already linked product, only the pack conversion is updated; its recipe is
            // left untouched.
            if (stockByProduct.TryGetValue(product.Id, out var stock))
            {
                EnsurePackConversion(stock, entry.PackSize);
                results.Add(new SetupResaleResultItem(product.Id, product.Name, SetupOutcome.AlreadyLinked, stock.Id, null));
                continue;
            }

            recipeByProduct.TryGetValue(product.Id, out var recs);
            // Reuse needs an exact, case-sensitive name match on an item that is not yet linked.
            var item = stockItems.FirstOrDefault(i => i.LinkedProductId is null && i.Name == product.Name);
            // Existing recipes block setup unless they are exactly the automatic resale recipe for
            // the candidate item. If a product has a recipe and no same-named free item exists,
            // the result is Failed.
            if (recs is not null && recs.Count > 0
                && (item is null || !IsAutomaticResaleRecipe(recs, item.Id)))
            {
                results.Add(new SetupResaleResultItem(product.Id, product.Name, SetupOutcome.Failed, null,
                    reasonAlreadyExists));
                continue;
            }
            // A reused item must count in pieces, or the 1:1 recipe would mix units.
            if (item is not null && item.Unit != StockUnit.Piece)
            {
                results.Add(new SetupResaleResultItem(product.Id, product.Name, SetupOutcome.Failed, null,
                    "stock_item_unit_mismatch"));
                continue;
            }

            var outcome = SetupOutcome.Linked;
            if (item is null)
            {
                // A missing category gives null, which stays null below; longer names are cut to
                // 60 characters.
                var categoryName = categoryNames.GetValueOrDefault(product.CategoryId);
                item = new StockItem(product.Name, StockUnit.Piece, StockItemKind.Resale, null,
                    categoryName?.Substring(0, Math.Min(60, categoryName.Length)));
                db.StockItems.Add(item);
                // The new item is added to the local list too, so later name lookups and the
                // returned cache include it.
                stockItems.Add(item);
                outcome = SetupOutcome.Created;
            }
            EnsurePackConversion(item, entry.PackSize);
            item.LinkToProduct(product.Id);
            stockByProduct[product.Id] = item;

            // Recipes are written one entry at a time, awaited in order.
            await SetBaseRecipeAsync(product.Id, item, ct);

            results.Add(new SetupResaleResultItem(product.Id, product.Name, outcome, item.Id, null));
        }
        // Skipped counts the Failed outcomes.
        return (new SetupResaleResultDto(
            Created: results.Count(x => x.Outcome == SetupOutcome.Created),
            Linked: results.Count(x => x.Outcome == SetupOutcome.Linked),
            AlreadyLinked: results.Count(x => x.Outcome == SetupOutcome.AlreadyLinked),
            Skipped: results.Count(x => x.Outcome == SetupOutcome.Failed),
            Items: results), stockItems.ToDictionary(i => i.Id));
    }
}
