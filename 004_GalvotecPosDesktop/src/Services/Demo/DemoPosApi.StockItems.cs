using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Common;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.MenuBoard;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Contracts.Settings;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services.Api;
using DemoRecipe = Galvotec.Pos.Desktop.Services.Demo.DemoPosApi.RecipeState;

namespace Galvotec.Pos.Desktop.Services.Demo;

public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    private static string MaskPhone(string? phone)
    {
        string digits = new((phone ?? string.Empty).Where(char.IsDigit).ToArray());
        // Only the last four digits stay visible. For example, 5551234567 becomes ******4567.
        if (digits.Length >= 4)
            return new string('*', digits.Length - 4) + digits[^4..];
        return baa.gaz.asF();
    }

    private Dictionary<Guid, decimal> ComputeConsumption(ProductDto product, Guid? portionId, IEnumerable<Guid> modifierIds, decimal quantity)
    {
        var totals = new Dictionary<Guid, decimal>();
        // A portion-specific active recipe wins. Without a portion, or when none matches, the
        // active recipe with no portion is used. A product with neither consumes nothing.
        var recipe = this._recipes.Values.FirstOrDefault(r => r.IsActive && r.ProductId == product.Id && r.PortionId == portionId && portionId.HasValue)
                     ?? this._recipes.Values.FirstOrDefault(r => r.IsActive && r.ProductId == product.Id && r.PortionId is null);
        if (recipe is null) return totals;

        var lines = recipe.Lines;
        decimal multiplier = 1m;
        // An output recipe with no lines of its own borrows the lines of the portionless recipe,
        // whether or not that recipe is active, and scales them by OutputQuantity. For example, an
        // output of 2 doubles every borrowed line.
        if (recipe.OutputQuantity is { } output && recipe.Lines.Count == 0)
        {
            multiplier = output;
            lines = this._recipes.Values.FirstOrDefault(r => r.ProductId == product.Id && r.PortionId is null)?.Lines
                    ?? new List<RecipeLineRequest>();
        }

        foreach (var line in lines)
        {
            if (!this._stockItems.TryGetValue(line.StockItemId, out var item)) continue;
            // A line whose unit or conversion cannot be resolved is skipped. Because of this, a
            // sale is never blocked by a bad recipe line.
            try
            {
                decimal factor = ResolveUnit(item, line.Unit, line.ConversionId).Item1;
                decimal gross = RecipeMath.Gross(line.Quantity * factor, line.WastePercent) * multiplier;
                totals[item.Id] = totals.GetValueOrDefault(item.Id) + gross;
            }
            catch (ApiException)
            {
            }
        }

        // Modifier effects are added without waste. A negative effect can offset a recipe line for
        // the same item.
        foreach (var modifierId in modifierIds)
        {
            foreach (var effect in this._modifierStockEffects.GetValueOrDefault(modifierId) ?? new List<ModifierStockEffectLineRequest>())
            {
                if (!this._stockItems.TryGetValue(effect.StockItemId, out var item)) continue;
                try
                {
                    decimal factor = ResolveUnit(item, effect.Unit, effect.ConversionId).Item1;
                    // For example, an effect of 0.5 with a factor of 1000 adds 500 base units for
                    // each ordered unit.
                    totals[item.Id] = totals.GetValueOrDefault(item.Id) + effect.Quantity * factor;
                }
                catch (ApiException)
                {
                }
            }
        }

        // Items whose total is zero or below are dropped, so modifiers can never produce a stock
        // increase. Totals are per unit until they are multiplied by the line quantity here. For
        // example, 500 × 3 gives 1500 before rounding.
        return totals.Where(kv => kv.Value > 0m).ToDictionary(kv => kv.Key, kv => RoundQuantity(kv.Value * quantity));
    }

    private Guid ResolveWarehouse(DemoStockItem item, string? station)
    {
        // An active warehouse bound to the product's kitchen station takes priority over the
        // item's own default.
        if (!string.IsNullOrWhiteSpace(station))
        {
            var stationWarehouse = this._warehouses.Values.FirstOrDefault(w => w.IsActive && string.Equals(w.KitchenStation, station, StringComparison.OrdinalIgnoreCase));
            if (stationWarehouse is not null) return stationWarehouse.Id;
        }

        // The item's default applies only if it still exists and is active. Otherwise the global
        // default is used.
        if (item.DefaultWarehouseId is { } itemWarehouseId
            && this._warehouses.TryGetValue(itemWarehouseId, out var warehouse) && warehouse.IsActive)
            return itemWarehouseId;

        return DefaultWarehouseId;
    }

    private void ConsumeStock(DemoOrder order, IEnumerable<DemoOrderLine> lines, bool seeding = false)
    {
        // Seeding bypasses the inventory switch so that demo history is built even while inventory
        // is off.
        if (!seeding && !InventoryActive) return;

        foreach (var line in lines)
        {
            // Each order line is consumed at most once, even if this is called again for lines
            // already sent.
            if (!this._consumedLines.Add(line.Id)) continue;

            foreach (var (itemId, qty) in ComputeConsumption(line.Product, line.Portion?.Id, line.Modifiers.Select(m => m.ModifierId), line.Quantity))
            {
                var item = this._stockItems[itemId];
                var movement = AddMovement(
                    line.IsWaste ? StockMovementType.Waste : StockMovementType.Sale,
                    item, ResolveWarehouse(item, line.Product.KitchenStation), -qty, item.UnitCost,
                    null, null, false, order.Id, line.Id, line.Product.Id);
                // Seeded movements are backdated to when the line was sent, or to when the order
                // opened, so the history matches the order.
                if (seeding)
                {
                    movement.OccurredAt = line.SentAt ?? order.OpenedAt;
                    movement.StaffId = order.StaffId;
                }
            }
        }
    }

    // ------------------------------ stok ------------------------------

    public Task<PagedResult<StockItemDto>> GetStockItemsAsync(
        string? search = null, string? group = null, bool includeInactive = false, int page = 1, int pageSize = 200, CancellationToken ct = default)
        => Run(() =>
        {
            Require(new[] { Permission.StockView, Permission.StockCount, Permission.StockManage });
            var q = this._stockItems.Values.Where(i => includeInactive || i.IsActive);
            if (!string.IsNullOrWhiteSpace(search))
            {
                var s = search.Trim();
                q = q.Where(i => i.Name.Contains(s, StringComparison.CurrentCultureIgnoreCase)
                    || i.Code == s || i.Barcode == s);
            }
            if (!string.IsNullOrWhiteSpace(group))
                q = q.Where(i => i.Group == group.Trim());

            var filtered = q.OrderBy(i => i.Group).ThenBy(i => i.Name, StringComparer.CurrentCulture).ToList();
            var (p, size) = Paging.Normalize(page, pageSize);
            var items = filtered.Skip((p - 1) * size).Take(size).Select(BuildStockItem).ToList();
            // The total is counted before paging so the caller can compute the page count.
            return new PagedResult<StockItemDto>(items, p, size, filtered.Count);
        });

    public async Task<IReadOnlyList<StockItemDto>> GetAllStockItemsAsync(
        bool includeInactive = false, CancellationToken ct = default)
        => (await GetStockItemsAsync(includeInactive: includeInactive, ct: ct)).Items;

    public Task<StockItemDto> GetStockItemAsync(Guid id, CancellationToken ct = default)
        => Run(() =>
        {
            Require(new[] { Permission.StockView, Permission.StockCount, Permission.StockManage });
            return BuildStockItem(RequireItem(id));
        });

    public Task<StockItemDto> SaveStockItemAsync(Guid? id, StockItemRequest r, CancellationToken ct = default)
        => Run(() =>
        {
            Require(Permission.StockManage, null, true, false);
            if (string.IsNullOrWhiteSpace(r.Name)) throw Api(baa.gaz.Bkf(), "Stok kaleminin adı boş olamaz.", HttpStatusCode.BadRequest);

            var incomingConversionNames = r.Conversions.Select(c => c.Name.Trim()).ToList();
            // Conversion names must be unique after trimming, ignoring case, and every factor must
            // be positive.
            if (r.Conversions.Any(c => c.Factor <= 0) || incomingConversionNames.Distinct(StringComparer.CurrentCultureIgnoreCase).Count() != incomingConversionNames.Count)
                throw Api(baa.gaz.arq(), "Birden çok birimle kayıt / kabul için en az bir birim ve tüm birim faktörleri 0'dan büyük olmalıdır.", HttpStatusCode.UnprocessableEntity);

            Guid defaultWhId;
            if (r.DefaultWarehouseId is { } wId)
            {
                defaultWhId = wId;
                // Only checks that the warehouse exists; the id is stored from the request below.
                RequireWarehouse(defaultWhId);
            }

            DemoStockItem item = id is { } itemId ? RequireItem(itemId) : new DemoStockItem
            {
                Id = Guid.NewGuid(),
                BaseUnit = r.Unit
            };

            // A stock item linked to a modifier must stay active and keep the ModifierAsStock
            // kind.
            if (item.LinkedModifierId.HasValue && (r.Kind != StockItemKind.RawMaterial || !r.IsActive))
                throw Api(baa.gaz.BOL(), baa.gaz.BOl(), HttpStatusCode.Conflict);

            string? defaultName = As(r.DefaultPurchaseUnitName);
            // The default purchase unit must name one of the submitted conversions. This
            // guarantees that the First call below finds a match.
            if (defaultName != null && r.Conversions.All(c => !string.Equals(c.Name.Trim(), defaultName, StringComparison.CurrentCultureIgnoreCase)))
                throw Api(baa.gaz.BOM(), baa.gaz.BOm(), HttpStatusCode.UnprocessableEntity);

            bool hasHistory = this._stockMovements.Any(m => m.ItemId == item.Id);

            item.Name = r.Name.Trim();
            item.Code = As(r.Code);
            item.Barcode = As(r.Barcode);
            item.Group = As(r.Group);
            item.Kind = r.Kind;
            // The base unit is locked once any movement references the item, because past
            // quantities are stored in that unit.
            if (!hasHistory) item.BaseUnit = r.Unit;
            item.MinQuantity = r.MinQuantity;
            item.TracksExpiry = r.TracksExpiry;
            item.DefaultWarehouseId = r.DefaultWarehouseId;
            item.IsActive = r.IsActive;
            // A submitted conversion keeps its id, so references to it survive the edit. A new
            // conversion gets a fresh id.
            item.Conversions = r.Conversions.Select(c => new StockItemConversionDto(c.Id ?? Guid.NewGuid(), c.Name.Trim(), c.Factor)).ToList();

            item.DefaultPurchaseConversionId = defaultName != null
                ? item.Conversions.First(c => string.Equals(c.Name, defaultName, StringComparison.CurrentCultureIgnoreCase)).Id
                : null;

            _stockItems[item.Id] = item;
            return BuildStockItem(item);
        });

    private static string? As(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    public Task DeactivateStockItemAsync(Guid id, CancellationToken ct = default)
        => Run(() =>
        {
            Require(Permission.StockManage, null, true, false);
            var item = RequireItem(id);
            // A linked item must be deactivated through its modifier, never directly.
            if (item.LinkedModifierId.HasValue)
                throw Api(baa.gaz.BOL(), "Ek ürünü stok taraftan başka yerde bağlı olduğu için doğrudan pasife alınamaz. Önce bağlı ek ürünü bulup pasife alın.", HttpStatusCode.Conflict);

            item.IsActive = false;
        });

    #region Tarif

    /// <summary>
    /// This recognises the single one-to-one recipe created by AddIngredientLine: no portion, no
    /// output, one line of quantity 1 with no waste, pointing at the item.
    /// </summary>
    private static bool IsImplicitIngredientRecipe(IReadOnlyList<DemoRecipe> recipes, Guid itemId)
        => recipes.Count == 1
           && recipes[0] is { PortionId: null, OutputQuantity: null, IsActive: true, Lines: { Count: 1 } lines }
           && lines[0] is { Quantity: 1m, WastePercent: 0m } l
           && l.StockItemId == itemId;

    private DemoRecipe AddIngredientLine(Guid productId, DemoStockItem item)
    {
        // Portion recipes are removed first. Otherwise they would take priority in
        // ComputeConsumption over the single ingredient line.
        foreach (var portionRecipe in this._recipes.Values
                     .Where(x => x.ProductId == productId && x.PortionId is not null)
                     .ToList())
        {
            this._recipes.Remove(portionRecipe.Id);
        }

        // An existing portionless recipe is reused so that its id stays stable. Its previous lines
        // are replaced.
        var recipe = this._recipes.Values.FirstOrDefault(x => x.ProductId == productId && x.PortionId is null)
                     ?? new DemoRecipe { ProductId = productId };

        recipe.OutputQuantity = null;
        recipe.IsActive = true;
        recipe.Name = baa.gaz.asf();
        recipe.Lines = new List<RecipeLineRequest> { new RecipeLineRequest { StockItemId = item.Id, Quantity = 1m } };
        this._recipes[recipe.Id] = recipe;
        return recipe;
    }

    private void RemoveIngredientLine(Guid productId, Guid itemId)
    {
        foreach (var r in this._recipes.Values
                     .Where(x => x.ProductId == productId && x.Lines.Any(l => l.StockItemId == itemId))
                     .ToList())
        {
            var keep = r.Lines.Where(l => l.StockItemId != itemId).ToList();
            // An output recipe left with no lines is kept, because it borrows lines from the
            // portionless recipe. When nothing would remain, its lines are left unchanged.
            if (keep.Count == 0 && r.OutputQuantity is null) this._recipes.Remove(r.Id);
            else if (keep.Count > 0) r.Lines = keep;
        }
    }

    #endregion
}
