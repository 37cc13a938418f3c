/*
 * Models stock recipes for products and portions, their ingredient lines and modifier stock
 * effects, and turns them into the stock consumed by a sale. RecipeCalculator.Resolve picks the
 * active recipe lines for a portion. PerUnit converts those lines to stock units with waste and
 * portion scale and adds modifier effects, ForQuantity multiplies by the sold count, and Cost
 * prices the result at average cost. Recipe enforces its rules in its constructor, Update and
 * SetLines, and Validate checks convertibility against stock items, while the calculator silently
 * skips lines it cannot convert.
 */
using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Core.Inventory;

/// <summary>
/// Satış ürünü veya porsiyon için stok reçetesi.
/// Porsiyon (portionId) reçetesi, ürüne bağlı reçeteden önce uygulanır; varyantsız
/// ürünlerde tek reçete kapsamı ürün(product_id) geçerlidir.
/// </summary>
public sealed class Recipe : Entity
{
    /// <summary>
    /// Only SetLines replaces the contents; Lines exposes them read-only.
    /// </summary>
    private readonly List<RecipeLine> _lines = new();

    /// <summary>
    /// Leaves every property at its default and is reachable only from inside the class.
    /// </summary>
    private Recipe()
    {
    }

    public Recipe(Guid productId, Guid? portionId)
    {
        // Only the product id is required. A null portionId makes the recipe product-scoped, which
        // Resolve uses as the fallback. New recipes start active.
        if (productId == Guid.Empty)
        {
            throw new DomainException("stock_recipe_invalid");
        }

        ProductId = productId;
        PortionId = portionId;
        IsActive = true;
    }

    public Guid ProductId { get; private set; }
    public Guid? PortionId { get; private set; }
    public decimal? ScaleOfBase { get; private set; }
    public string? Note { get; private set; }
    public bool IsActive { get; private set; }

    public IReadOnlyList<RecipeLine> Lines => _lines;

    public void Update(decimal? scaleOfBase, string? note, bool isActive)
    {
        // When a scale is given it must be above 0 and at most 100; null passes and clears the
        // scale.
        if (scaleOfBase is <= 0 or > 100m)
        {
            throw new DomainException("stock_recipe_invalid");
        }

        // Only a portion recipe may carry a scale, because Resolve applies a scale only when a
        // portion recipe borrows the product recipe's lines.
        if (scaleOfBase.HasValue && PortionId is null)
        {
            throw new DomainException("stock_recipe_invalid");
        }

        // The scale is stored rounded to four places away from zero, so 0.33335 becomes 0.3334.
        ScaleOfBase = scaleOfBase is null ? null : Math.Round(scaleOfBase.Value, 4, MidpointRounding.AwayFromZero);
        Note = OptionalText(note, 300);
        IsActive = isActive;
    }

    public void SetLines(IEnumerable<(Guid StockItemId, decimal Quantity, StockUnit? Unit, Guid? ConversionId, decimal WastePercent)> lines)
    {
        var rows = lines.ToList();
        // More than 100 rows are rejected before the existing lines are cleared, so this failure
        // leaves the old lines in place.
        if (rows.Count > 100)
        {
            throw new DomainException("stock_recipe_invalid");
        }

        _lines.Clear();
        // SortOrder starts at 1 and follows the input order.
        int order = 0;
        foreach (var row in rows)
        {
            // RecipeLine's constructor validates each row, and each line is tied to this recipe's
            // Id.
            _lines.Add(new RecipeLine(Id, row.StockItemId, row.Quantity, row.Unit, row.ConversionId, row.WastePercent, ++order));
        }

        // An empty line list is allowed only for a scaled recipe, which borrows the product
        // recipe's lines in Resolve. Update must therefore set the scale before SetLines is called
        // with no lines.
        if (_lines.Count == 0 && ScaleOfBase is null)
        {
            throw new DomainException("stock_document_lines_required");
        }
    }

    /// <summary>
    /// Unlike PerUnit, which skips bad lines, this method throws: NotFoundException for an unknown
    /// item, and whatever ToStockQuantity throws for a unit or conversion that cannot be converted.
    /// The converted value is discarded.
    /// </summary>
    public void Validate(IReadOnlyDictionary<Guid, StockItem> items)
    {
        foreach (var line in _lines)
        {
            if (!items.TryGetValue(line.StockItemId, out var item))
            {
                throw new NotFoundException("Stok kalemi", line.StockItemId);
            }

            item.ToStockQuantity(line.Quantity, line.Unit, line.ConversionId);
        }
    }
}

/// <summary>
/// One ingredient of a recipe. Its constructor is internal, and Recipe.SetLines creates the lines.
/// </summary>
public sealed class RecipeLine : Entity
{
    private RecipeLine()
    {
    }

    internal RecipeLine(
        Guid recipeId,
        Guid stockItemId,
        decimal quantity,
        StockUnit? unit,
        Guid? conversionId,
        decimal wastePercent,
        int sortOrder)
    {
        // Quantity must be positive and waste must be between 0 and 95 percent. A given unit must
        // be a defined StockUnit value.
        if (quantity <= 0)
        {
            throw new DomainException("quantity_invalid");
        }

        if (wastePercent is < 0 or > 95m)
        {
            throw new DomainException("stock_waste_percent_invalid");
        }

        if (unit is { } u && !Enum.IsDefined(u))
        {
            throw new DomainException("validation_failed");
        }

        RecipeId = recipeId;
        StockItemId = stockItemId;
        Quantity = StockMath.Qty(quantity);
        Unit = unit;
        ConversionId = conversionId;
        // Waste is kept to two decimals, so 12.345 becomes 12.35.
        WastePercent = Math.Round(wastePercent, 2, MidpointRounding.AwayFromZero);
        SortOrder = sortOrder;
    }

    public Guid RecipeId { get; private set; }
    public Guid StockItemId { get; private set; }
    public decimal Quantity { get; private set; }
    public StockUnit? Unit { get; private set; }
    public Guid? ConversionId { get; private set; }
    public decimal WastePercent { get; private set; }
    public int SortOrder { get; private set; }
}

/// <summary>Modifier'ın (değişken) stok etkisi.</summary>
public sealed class ModifierStockEffect : Entity
{
    private ModifierStockEffect()
    {
    }

    public ModifierStockEffect(Guid modifierId, Guid stockItemId, decimal quantity, StockUnit? unit = null, Guid? conversionId = null)
    {
        if (modifierId == Guid.Empty || stockItemId == Guid.Empty)
        {
            throw new DomainException("stock_recipe_invalid");
        }

        // Unlike a recipe line, the quantity may be negative, so a modifier can reduce an item's
        // requirement; only zero is rejected.
        if (quantity == 0)
        {
            throw new DomainException("quantity_invalid");
        }

        if (unit is { } u && !Enum.IsDefined(u))
        {
            throw new DomainException("validation_failed");
        }

        ModifierId = modifierId;
        StockItemId = stockItemId;
        Quantity = StockMath.Qty(quantity);
        Unit = unit;
        ConversionId = conversionId;
    }

    public Guid ModifierId { get; private set; }
    public Guid StockItemId { get; private set; }
    public decimal Quantity { get; private set; }
    public StockUnit? Unit { get; private set; }
    public Guid? ConversionId { get; private set; }
}

/// <summary>Çözülmüş, tek bir sipariş kalemi için gereken stok ihtiyacı.</summary>
/// <param name="Quantity">Stok birimi miktarı (fire dahil brüt).</param>
public sealed record StockRequirement(Guid StockItemId, decimal Quantity);

/// <summary>Reçete, porsiyon oranı, fire ve modifier etkisini birleştirir.</summary>
public static class RecipeCalculator
{
    /// <summary>Aktif reçeteyi çözer: porsiyon reçetesi varsa o kullanılır; yoksa porsiyonsuz reçeteye düşer.</summary>
    public static IReadOnlyList<(RecipeLine Line, decimal Scale)> Resolve(
        IEnumerable<Recipe> productRecipes,
        Guid? portionId)
    {
        // Inactive recipes are ignored. If several active recipes share a scope, the first one in
        // input order wins.
        var active = productRecipes.Where(r => r.IsActive).ToList();
        Recipe? productScoped = active.FirstOrDefault(r => r.PortionId is null);
        Recipe? portionScoped = portionId is not null
            ? active.FirstOrDefault(r => r.PortionId == portionId)
            : null;

        // A matching portion recipe takes precedence over the product recipe. If neither exists,
        // the result is empty.
        var chosen = portionScoped ?? productScoped;
        if (chosen is null)
        {
            return Array.Empty<(RecipeLine, decimal)>();
        }

        decimal scale = portionScoped is not null
            ? (portionScoped.ScaleOfBase ?? 1m)
            : 1m;

        // The scale applies only when the portion recipe has a scale, no lines, and a product
        // recipe exists; then the product lines come back with that scale, such as 0.5. In every
        // other case the chosen recipe's own lines come back with scale 1. A scaled portion recipe
        // that has lines therefore ignores its scale, and one with no lines and no product recipe
        // yields nothing.
        if (portionScoped is not null && portionScoped.ScaleOfBase.HasValue && portionScoped.Lines.Count == 0 && productScoped is not null)
        {
            return productScoped.Lines.Select(l => (l, scale)).ToList();
        }

        return chosen.Lines.Select(l => (l, 1m)).ToList();
    }

    /// <summary>
    /// Birim fire ve porsiyon oranı uygulanmış brüt miktarları stok birimine çevirerek gruplar.
    /// Modifier etkileri <paramref name="modifierIds"/> içinde yer alanlara göre çarpanla eklenir.
    /// </summary>
    public static IReadOnlyList<StockRequirement> PerUnit(
        IEnumerable<Recipe> productRecipes,
        Guid? portionId,
        IEnumerable<Guid> modifierIds,
        IEnumerable<ModifierStockEffect> modifierEffects,
        IReadOnlyDictionary<Guid, StockItem> items)
    {
        var totals = new Dictionary<Guid, decimal>();

        // Lines whose item is missing or whose unit cannot be converted are skipped. Each
        // converted quantity first goes through GrossForWaste with the line's waste percent and is
        // then multiplied by the scale. Repeated items are summed.
        foreach (var (line, scale) in Resolve(productRecipes, portionId))
        {
            if (!items.TryGetValue(line.StockItemId, out var item) ||
                !TryToStock(item, line.Quantity, line.Unit, line.ConversionId, out var qty))
            {
                continue;
            }

            Add(totals, item.Id, StockMath.GrossForWaste(qty, line.WastePercent) * scale);
        }

        var selected = modifierIds.ToList();
        foreach (var effect in modifierEffects)
        {
            // An effect counts once for each occurrence of its modifier id, so a modifier chosen
            // twice with a 10-unit effect adds 20. Effects get neither waste nor portion scale.
            int count = selected.Count(id => id == effect.ModifierId);
            if (count == 0 ||
                !items.TryGetValue(effect.StockItemId, out var item) ||
                !TryToStock(item, effect.Quantity, effect.Unit, effect.ConversionId, out var qty))
            {
                continue;
            }

            Add(totals, item.Id, qty * count);
        }

        // Items whose total is zero or negative are dropped, such as those cancelled out by a
        // negative modifier effect.
        return totals
            .Where(t => t.Value > 0)
            .Select(t => new StockRequirement(t.Key, t.Value))
            .ToList();
    }

    /// <summary>Birim ihtiyacı satış adedi ile çarpıp adetin stok tüketimini verir.</summary>
    public static IReadOnlyList<StockRequirement> ForQuantity(
        IReadOnlyList<StockRequirement> perUnit,
        decimal quantity)
    {
        // Each product is rounded with StockMath.Qty. Entries that become zero or negative are
        // dropped, for example all of them when the quantity is 0.
        return perUnit
            .Select(r => r with { Quantity = StockMath.Qty(r.Quantity * quantity) })
            .Where(r => r.Quantity > 0)
            .ToList();
    }

    /// <summary>İhtiyaçların ortalama maliyetle toplam maliyeti.</summary>
    public static decimal Cost(IEnumerable<StockRequirement> requirements, IReadOnlyDictionary<Guid, StockItem> items)
    {
        // Unknown items add nothing to the cost. The sum of quantity times AverageCost is rounded
        // once with StockMath.Value, not per line.
        return StockMath.Value(requirements.Sum(r =>
            items.TryGetValue(r.StockItemId, out var item) ? r.Quantity * item.AverageCost : 0m));
    }

    /// <summary>
    /// A missing key starts from zero.
    /// </summary>
    private static void Add(Dictionary<Guid, decimal> totals, Guid id, decimal qty) =>
        totals[id] = totals.GetValueOrDefault(id) + qty;

    /// <summary>Birim uygunsuzluğu veya eksik dönüşüm satış akışını engellemez.</summary>
    private static bool TryToStock(StockItem item, decimal qty, StockUnit? unit, Guid? conversionId, out decimal result)
    {
        // Only a DomainException turns into false with a zero result; any other exception
        // propagates.
        try
        {
            result = item.ToStockQuantity(qty, unit, conversionId);
            return true;
        }
        catch (DomainException)
        {
            result = 0m;
            return false;
        }
    }
}
