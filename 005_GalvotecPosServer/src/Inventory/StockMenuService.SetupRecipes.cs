/*
 * Turns setup menu entries into product recipes, creating raw-material stock cards for ingredient
 * names that match no active card. Products, existing recipes and active stock cards are read once
 * up front, then each entry is handled on its own. New cards and recipes are only added to the
 * context, and a DomainException fails just that entry. A second method strips one stock item from
 * a product's recipes, deleting a recipe left with no lines and no base scale.
 */
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Inventory;
using Microsoft.EntityFrameworkCore;
using StockItemKind = Galvotec.Pos.Core.Inventory.StockItemKind;
using StockUnit = Galvotec.Pos.Core.Inventory.StockUnit;

namespace Galvotec.Pos.Server.Inventory;

/// <summary>
/// Kalem, reçete ve stok kartlarının iş tarafı.
/// <c>SaveChangesAsync</c> çağırmaz; çağıran kaydeder.
/// </summary>
public sealed partial class StockMenuService
{
    /// <summary>
    /// Kurulum menü satırlarından (<see cref="SetupRecipeEntry"/>) ürün reçeteleri
    /// oluşturur. Adı bulunamayan malzeme için yeni stok kartı açılır
    /// (<see cref="StockItemKind.RawMaterial"/>). Zaten reçetesi olan ya da listede
    /// tekrar geçen ürün atlanır.
    /// </summary>
    private async partial Task<SetupRecipesResultDto> SetupRecipesCoreAsync(
        IReadOnlyList<SetupRecipeEntry> entries, string note, CancellationToken ct)
    {
        // The license check runs only for a non-empty request; an empty list returns zero counts
        // and no results.
        if (entries.Count > 0) license?.RequireRecipeCost();

        // Önce kaynaklar okunur, sonra döngü içinde değişiklik yapılır; aynı
        // DbContext'te sorgular ardışık çalışır.
        var ids = entries.Select(e => e.ProductId).Distinct().ToList();
        var products = await db.Products.AsNoTracking()
            .Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id, ct);
        var recipedProducts = (await db.Recipes.AsNoTracking()
            .Where(r => ids.Contains(r.ProductId)).Select(r => r.ProductId).ToListAsync(ct))
            .ToHashSet();
        // Names are matched case-insensitively under the current culture, so "Un" and "un" resolve
        // to the same card.
        var itemsByName = new Dictionary<string, StockItem>(StringComparer.CurrentCultureIgnoreCase);
        foreach (var item in await db.StockItems
            .Include(i => i.Conversions).Where(i => i.IsActive).OrderBy(i => i.Name).ToListAsync(ct))
            itemsByName.TryAdd(item.Name, item); // aynı isimde ilki kazanır

        var results = new List<SetupRecipeResultItem>();
        var created = 0;
        // Holds product ids already handled in this call. The existing-recipe test runs first, so
        // a product enters the batch even if its recipe later fails, and a repeat entry is then
        // reported as already existing.
        var batch = new HashSet<Guid>();
        foreach (var entry in entries)
        {
            if (!products.TryGetValue(entry.ProductId, out var product))
            {
                // An unknown product has no name to report, so the result carries an empty name.
                results.Add(new(entry.ProductId, "",
                    false, reasonProductNotFound));
                continue;
            }
            if (recipedProducts.Contains(product.Id) || !batch.Add(product.Id))
            {
                results.Add(new(product.Id, product.Name,
                    false, reasonAlreadyExists));
                continue;
            }

            try
            {
                // Cards are collected per entry, so cards opened for an entry that fails are
                // dropped with it.
                var newItems = new Dictionary<string, StockItem>(
                    StringComparer.CurrentCultureIgnoreCase);
                var lines = new List<(Guid StockItemId, decimal Quantity, StockUnit? Unit, Guid? ConversionId, decimal WastePercent)>();
                var neededItems = new Dictionary<Guid, StockItem>();
                foreach (var line in entry.Lines)
                {
                    var name = line.IngredientName.Trim();
                    // Existing active cards are tried first, then cards opened earlier in this
                    // entry, so two lines naming the same new ingredient share one card.
                    if (!itemsByName.TryGetValue(name, out var item)
                        && !newItems.TryGetValue(name, out item))
                    {
                        item = new StockItem(name, line.StockUnit.ToCore(),
                            StockItemKind.RawMaterial, group: line.Group);
                        newItems[name] = item;
                    }
                    neededItems[item.Id] = item;
                    // Setup lines never carry a conversion, so ConversionId is always null.
                    lines.Add((item.Id, line.Quantity, line.Unit.ToCore(), null,
                        line.WastePercent));
                }

                var recipe = new Recipe(product.Id, null);
                recipe.Update(null, note, true);
                recipe.SetLines(lines);
                recipe.Validate(neededItems);

                foreach (var kv in newItems)
                {
                    // Yeni kartlar yalnız reçete doğrulandıktan sonra eklenir.
                    db.StockItems.Add(kv.Value);
                    itemsByName[kv.Key] = kv.Value; // sonraki girdiler aynı isimli kartı bulsun
                    created++;
                }
                db.Recipes.Add(recipe);
                results.Add(new(product.Id, product.Name, true, null));
            }
            catch (DomainException ex)
            {
                // The exception's Code becomes the failure reason for this product.
                results.Add(new(product.Id, product.Name, false, ex.Code));
            }
        }

        // Returns recipes created, entries skipped or failed, and new stock cards. For example,
        // entries with one unknown product, one duplicate and one success that opened 2 cards give
        // (1, 2, 2).
        return new(
            results.Count(x => x.Created), results.Count(x => !x.Created), created, results);
    }

    // ---------------------------------------------------------- Recipe cascades

    /// <summary>
    /// Ürünün reçetesinden verilen stok kalemini çıkarır. Başka satırı kalmayan
    /// ve taban ölçeği olmayan reçete silinir.
    /// </summary>
    public async Task RemoveItemFromRecipeAsync(Guid productId, Guid itemId, CancellationToken ct)
    {
        // Recipes are loaded tracked, with lines, so the Remove and SetLines calls below are saved
        // by the caller.
        var recipes = await db.Recipes.Include(r => r.Lines)
            .Where(r => r.ProductId == productId).ToListAsync(ct);
        foreach (var r in recipes.Where(r => r.Lines.Any(l => l.StockItemId == itemId)))
        {
            var remaining = r.Lines.Where(l => l.StockItemId != itemId).ToList();
            // A recipe whose only line was this item and has no ScaleOfBase is deleted outright.
            if (remaining.Count == 0 && r.ScaleOfBase is null)
            {
                db.Recipes.Remove(r);
                continue;
            }
            // Otherwise the lines are replaced by the remaining ones, so a recipe with a
            // ScaleOfBase stays even with zero lines.
            if (remaining.Count > 0 || r.ScaleOfBase is not null)
                r.SetLines(remaining
                    .Select(l => (l.StockItemId, l.Quantity, l.Unit, l.ConversionId, l.WastePercent))
                    .ToList());
        }
    }
}
