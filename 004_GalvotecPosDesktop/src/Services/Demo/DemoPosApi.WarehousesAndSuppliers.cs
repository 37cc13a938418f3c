using System.Collections.Concurrent;
using System.Net;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Contracts.Customers;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Users;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using DemoRecipe = Galvotec.Pos.Desktop.Services.Demo.DemoPosApi.RecipeState;

// Demo modu: IPosApi'yi bellekteki verilerle karşılar; gerçek API'ye istek atmaz.

namespace Galvotec.Pos.Desktop.Services.Demo;

/// <summary>Çevrimdışı sahte API.</summary>
public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    /// <summary>Menü ürünlerini stok kurulumuna bağlar: satış malı, reçete veya stoksuz.</summary>
    public async Task<SetupMenuResultDto> SetupMenuAsync(SetupMenuRequest r, CancellationToken ct = default)
    {
        // Yinelenen ürünleri ayıkla (ilki kalır).
        var wanted = r.Items.GroupBy(e => e.ProductId).Select(g => g.First()).ToList();
        var results = new Dictionary<Guid, SetupMenuResultItem>();
        var itemsCreated = 0;
        var linked = 0;
        var recipesCreated = 0;
        var untrackedCount = 0;

        // ---- 1) SATIŞ MALI ---------------------------------------------------------------------
        var resaleEntries = wanted.Where(e => e.Choice == StockSetupChoice.Resale).ToList();
        if (resaleEntries.Count > 0)
        {
            var res = await SetupResaleAsync(new SetupResaleRequest
            {
                Items = resaleEntries.Select(e => new SetupResaleEntry
                    { ProductId = e.ProductId, PackSize = e.PackSize }).ToList()
            }, ct);
            itemsCreated += res.Created;
            linked += res.Linked;
            foreach (var x in res.Items)
            {
                var done = x.Outcome != SetupOutcome.Failed;
                results[x.ProductId] = new SetupMenuResultItem(
                    x.ProductId, x.ProductName, StockSetupChoice.Resale, done, x.StockItemId, x.Reason);
                if (done)
                {
                    // A product that is now linked to stock as resale goods must not also stay in
                    // the untracked pool, so it is removed from it.
                    _productOrigins.Remove(x.ProductId);
                    // A product id is unique within the request, because wanted was grouped by
                    // ProductId. So First always finds the entry that produced this result.
                    var unitCost = resaleEntries.First(e => e.ProductId == x.ProductId).PurchasePrice;
                    // The purchase price only fills in cost fields that are still zero. An item
                    // that already has a cost or last price keeps it, so rerunning setup does not
                    // overwrite real figures.
                    if (unitCost is > 0 && x.StockItemId is { } sid && _stockItems.TryGetValue(sid, out var item))
                    {
                        // Maliyet boşsa alış birim fiyatını yaz.
                        if (item.UnitCost == 0) item.UnitCost = unitCost.Value;
                        if (item.LastPurchasePrice == 0) item.LastPurchasePrice = unitCost.Value;
                    }
                }
            }
        }

        // ---- 2) REÇETE -------------------------------------------------------------------------
        var recipeEntries = wanted.Where(e => e.Choice == StockSetupChoice.Recipe).ToList();
        // Recipe entries with no lines fail here without calling the recipe setup, and they keep
        // the generic failure reason.
        foreach (var s in recipeEntries.Where(e => e.Lines.Count == 0))
            results[s.ProductId] = new SetupMenuResultItem(
                s.ProductId, baa.gaz.all(), StockSetupChoice.Recipe, false, null, baa.gaz.Qj());
        var recipeEntriesWithLines = recipeEntries.Where(e => e.Lines.Count > 0).ToList();
        if (recipeEntriesWithLines.Count > 0)
        {
            var recs = await SetupRecipesAsync(new SetupRecipesRequest
            {
                Recipes = recipeEntriesWithLines.Select(e => new SetupRecipeEntry
                        { ProductId = e.ProductId, Lines = e.Lines })
                    .ToList()
            }, ct);
            recipesCreated = recs.RecipesCreated;
            itemsCreated += recs.ItemsCreated; // yoktan üretilen kalemler
            foreach (var x in recs.Items)
            {
                // A recipe that was not created still counts as done when its reason is the same
                // value used below for "already has a recipe". The product then leaves the
                // untracked pool and its reason is reported.
                var done = x.Created || x.Reason == baa.gaz.aIL();
                results[x.ProductId] = new SetupMenuResultItem(
                    x.ProductId, x.ProductName, StockSetupChoice.Recipe, done, null,
                    x.Created ? null : x.Reason);
                if (done)
                    _productOrigins.Remove(x.ProductId);
            }
        }

        // ---- 3) STOKSUZ ------------------------------------------------------------------------
        var untrackedEntries = wanted.Where(e => e.Choice == StockSetupChoice.Untracked).ToList();
        if (untrackedEntries.Count > 0)
        {
            // Stoksuz havuzuna ekle (tek blokta).
            await RunAsync(() =>
            {
                // The permission is checked once for the whole untracked block. If it is denied,
                // no untracked entry gets a result, and all of them fall through to the generic
                // failure at the end.
                RequirePermission(Permission.StockManage, null, true, false);
                foreach (var e in untrackedEntries)
                {
                    if (!_products.TryGetValue(e.ProductId, out var product))
                    {
                        results[e.ProductId] = new SetupMenuResultItem(e.ProductId, baa.gaz.all(),
                            StockSetupChoice.Untracked, false, null, baa.gaz.aIm());
                        continue;
                    }
                    // A product already linked to a stock item or to a recipe cannot also be
                    // untracked. Each case is rejected with its own reason.
                    if (_stockItems.Values.Any(i => i.LinkedProductId == product.Id))
                    {
                        results[e.ProductId] = new SetupMenuResultItem(product.Id, product.Name,
                            StockSetupChoice.Untracked, false, null, baa.gaz.aIl());
                        continue;
                    }
                    if (_recipes.Values.Any(x => x.ProductId == product.Id))
                    {
                        results[e.ProductId] = new SetupMenuResultItem(product.Id, product.Name,
                            StockSetupChoice.Untracked, false, null, baa.gaz.aIL());
                        continue;
                    }
                    // Add returns false when the product is already in the pool. The entry is
                    // still reported as done, but it is not counted again.
                    if (_productOrigins.Add(product.Id)) untrackedCount++;
                    results[e.ProductId] = new SetupMenuResultItem(
                        product.Id, product.Name, StockSetupChoice.Untracked, true, null, null);
                }

                return true;
            });
        }

        // Sonuç üretilmemiş girişler başarısız sayılır.
        foreach (var e in wanted.Where(e => !results.ContainsKey(e.ProductId)))
            results[e.ProductId] = new SetupMenuResultItem(
                e.ProductId, baa.gaz.all(), e.Choice, false, null, baa.gaz.Qj());

        // Results come back in the order of the deduplicated request, one per distinct product,
        // whatever order the three stages ran in.
        var ordered = wanted.Select(e => results[e.ProductId]).ToList();
        return new SetupMenuResultDto(itemsCreated, linked, recipesCreated, untrackedCount,
            ordered.Count(x => !x.Done), ordered);
    }

    // ---- Depolar -------------------------------------------------------------------------------
    public Task<IReadOnlyList<WarehouseDto>> GetWarehousesAsync(bool includeInactive = false,
        CancellationToken ct = default) =>
        RunAsync(() =>
        {
            RequirePermission(Permission.StockManage, Permission.StockManage, Permission.StockManage);
            // Warehouses are sorted by SortOrder and then by Name, so the order is stable when
            // sort orders are equal.
            return (IReadOnlyList<WarehouseDto>)_warehouses.Values.Where(w => includeInactive || w.IsActive)
                .OrderBy(w => w.SortOrder).ThenBy(w => w.Name).ToList();
        });

    public Task<WarehouseDto> SaveWarehouseAsync(Guid? id, WarehouseRequest r,
        CancellationToken ct = default) =>
        RunAsync(() =>
        {
            RequirePermission(Permission.StockManage, null, true, false);
            if (string.IsNullOrWhiteSpace(r.Name))
                throw Hata(baa.gaz.Bkf(), baa.gaz.BOq(), HttpStatusCode.BadRequest);

            var dto = new WarehouseDto(id ?? Guid.NewGuid(), r.Name.Trim(), r.Kind,
                NullIfWhiteSpace(r.KitchenStation),
                r.IsDefault, r.SortOrder, r.IsActive);

            // Only one warehouse may be the default. Saving a default clears the flag on every
            // other warehouse. Un-defaulting the current default is refused by forcing it back to
            // default and active, so a default always remains once one exists.
            if (dto.IsDefault)
                foreach (var w in _warehouses.Values.Where(w => w.IsDefault && w.Id != dto.Id).ToList())
                    _warehouses[w.Id] = w with { IsDefault = false };
            else if (_warehouses.TryGetValue(dto.Id, out var existing) && existing.IsDefault)
                dto = dto with { IsDefault = true, IsActive = true }; // varsayılan depo varsayılan ve etkin kalır

            _warehouses[dto.Id] = dto;
            return dto;
        });

    // ---- Tedarikçiler --------------------------------------------------------------------------
    public Task<IReadOnlyList<SupplierDto>> GetSuppliersAsync(string? search = null,
        bool includeInactive = false, CancellationToken ct = default) =>
        RunAsync(() =>
        {
            RequirePermission(Permission.StockManage, null, false, false);
            return (IReadOnlyList<SupplierDto>)_suppliers.Values.Select(s => s.Dto)
                .Where(s => (includeInactive || s.IsActive) &&
                            (string.IsNullOrWhiteSpace(search) ||
                             s.Name.Contains(search.Trim(), StringComparison.CurrentCultureIgnoreCase)))
                .OrderBy(s => s.Name, StringComparer.CurrentCulture).ToList();
        });

    public Task<SupplierDto> SaveSupplierAsync(Guid? id, SupplierRequest r,
        CancellationToken ct = default) =>
        RunAsync(() =>
        {
            RequirePermission(Permission.StockManage, null, true, false);
            if (string.IsNullOrWhiteSpace(r.Name))
                throw Hata(baa.gaz.Bkf(), baa.gaz.BOR(), HttpStatusCode.BadRequest);
            // The tax number format is checked only when a non-empty value is given. A null or
            // empty value skips the check, and a whitespace-only value ends up stored as null.
            if (r.TaxNumber is { Length: > 0 } &&
                !System.Text.RegularExpressions.Regex.IsMatch(r.TaxNumber, baa.gaz.BOr()))
                throw Hata(baa.gaz.Qj(), baa.gaz.BOS(), HttpStatusCode.BadRequest);

            // Telefon verilmezse kayıtlı telefon korunur; listede maskeli döner.
            var phone = r.Phone ?? (id is { } sid && _suppliers.TryGetValue(sid, out var ex) ? ex.Phone : null);

            var dto = new SupplierDto(id ?? Guid.NewGuid(), r.Name.Trim(),
                NullIfWhiteSpace(r.TaxNumber), phone is null ? null : Mask(phone),
                NullIfWhiteSpace(r.Note), r.IsActive);
            _suppliers[dto.Id] = (dto, phone);
            return dto;
        });

    // ---- Reçeteler + Porsiyon havuzu -------------------------------------------------------
    private RecipeDto ToRecipeDto(DemoRecipe r)
    {
        var product = _products.GetValueOrDefault(r.ProductId);
        var lines = r.Lines.Select(l =>
        {
            // A line whose stock item no longer exists is still listed, with a zero quantity and
            // zero cost, so the recipe stays readable and adds nothing to the total.
            if (!_stockItems.TryGetValue(l.StockItemId, out var item))
                return new RecipeLineDto(l.StockItemId, baa.gaz.all(),
                    l.Quantity, l.Unit, l.ConversionId, baa.gaz.all(), l.WastePercent,
                    0m, StockUnit.Piece, 0m);
            var (f, unitName) = ResolveBase(item, l.Unit, l.ConversionId);
            // The quantity is first turned into the item's base unit with factor f. Waste is then
            // applied to give the gross amount, and the line cost is that gross amount times the
            // item's unit cost, rounded.
            var gross = RecipeMath.Gross(l.Quantity * f, l.WastePercent);
            return new RecipeLineDto(item.Id, item.Name, l.Quantity, l.Unit, l.ConversionId, unitName,
                l.WastePercent, gross, item.BaseUnit, RoundMoney(gross * item.UnitCost));
        }).ToList();

        var cost = lines.Sum(l => l.Cost);
        // A portion recipe with a factor but no lines takes its cost from the product's pack
        // recipe (the one with no SellPortionId) times the factor. For example, a pack cost of
        // 40.00 with factor 0.25 gives 10.00. With no pack recipe the cost is 0.
        if (r.PortionFactor is { } directCost && r.Lines.Count == 0)
        {
            // Satırsız porsiyon reçetesi: paket reçetesinin maliyeti × çarpan.
            var packRecipe = _recipes.Values.FirstOrDefault(x =>
                x.ProductId == r.ProductId && x.SellPortionId is null);
            cost = packRecipe is null ? 0m : RoundMoney(ToRecipeDto(packRecipe).Cost * directCost);
        }

        return new RecipeDto(r.Id, r.ProductId, product?.Name ?? baa.gaz.all(),
            r.SellPortionId,
            product?.Portions.FirstOrDefault(p => p.Id == r.SellPortionId)?.Name,
            r.PortionFactor,
            r.Note, r.IsActive, lines, cost);
    }
}
