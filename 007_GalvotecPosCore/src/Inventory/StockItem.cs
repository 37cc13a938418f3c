/*
 * Models a stock card: a base stock unit, named conversions to that unit, and running average and
 * last-purchase costs. ToStockQuantity converts an entered quantity to the base unit, using a
 * conversion's Factor or StockMath.TryConvert between units, and CostPer builds on it.
 * ApplyReceipt moves AverageCost through StockMath.NextAverageCost and ReverseReceipt backs a
 * receipt out again. SetExpectedCost only fills costs that are still zero, while CorrectCost
 * overwrites both. Linking a menu product keeps the card Resale and active until it is unlinked.
 */
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Security;

namespace Galvotec.Pos.Core.Inventory;

/// <summary>
/// Stok kartı. Ortalama maliyet girişlere göre güncellenir.
/// </summary>
public sealed class StockItem : Entity
{
    /// <summary>
    /// The conversions belong to this item. SyncConversions rejects duplicate names ignoring case,
    /// but AddConversion does not check.
    /// </summary>
    private readonly List<StockItemConversion> _conversions = [];

    public new string Name { get; private set; } = string.Empty;

    private StockItem()
    {
        Name = string.Empty;
    }

    /// <summary>
    /// The unit is checked first, then Update applies defaults: no barcode, no minimum, no expiry
    /// tracking, and active. The menu-link rule cannot fire here because LinkedProductId is still
    /// null.
    /// </summary>
    public StockItem(string name, StockUnit unit, StockItemKind kind = StockItemKind.RawMaterial, string? code = null, string? group = null)
    {
        if (!Enum.IsDefined(unit))
            throw new DomainException("validation_failed");

        Unit = unit;
        Update(name, kind, code, group, null, null, false, null, true);
    }

    public string? Code { get; private set; }
    public string? Barcode { get; private set; }
    public string? Group { get; private set; }
    public StockItemKind Kind { get; private set; }
    public StockUnit Unit { get; private set; }
    public decimal? MinQuantity { get; private set; }
    public bool TracksExpiry { get; private set; }
    public Guid? DefaultWarehouseId { get; private set; }
    public decimal AverageCost { get; private set; }
    public decimal LastPurchaseCost { get; private set; }
    public bool IsActive { get; private set; }
    public Guid? LinkedProductId { get; private set; }
    public Guid? DefaultPurchaseConversionId { get; private set; }
    public IReadOnlyList<StockItemConversion> Conversions => _conversions;

    public void Update(
        string name,
        StockItemKind kind,
        string? code,
        string? group,
        string? barcode,
        decimal? minQuantity,
        bool tracksExpiry,
        Guid? defaultWarehouseId,
        bool isActive)
    {
        if (!Enum.IsDefined(kind))
            throw new DomainException("validation_failed");
        // A null minimum passes this check.
        if (minQuantity is < 0)
            throw new DomainException("quantity_invalid");
        // Menüye bağlıysa ne türü değiştirilebilir ne de pasife alınabilir.
        if (LinkedProductId.HasValue && (kind != StockItemKind.Resale || !isActive))
            throw new DomainException("stock_item_menu_linked");

        // All fields are assigned only after every check has passed, so a rejected call changes
        // nothing.
        Name = RequireText(name, "name_required", 100);
        Kind = kind;
        Code = OptionalText(code, 30);
        Group = OptionalText(group, 60);
        Barcode = OptionalText(barcode, 50);
        MinQuantity = minQuantity is null ? null : StockMath.Qty(minQuantity.Value);
        TracksExpiry = tracksExpiry;
        DefaultWarehouseId = defaultWarehouseId;
        IsActive = isActive;
    }

    /// <summary>
    /// Only the unit is replaced. Conversion factors, AverageCost and MinQuantity stay as they
    /// were.
    /// </summary>
    public void ChangeUnit(StockUnit unit)
    {
        if (!Enum.IsDefined(unit))
            throw new DomainException("validation_failed");
        Unit = unit;
    }

    public void Deactivate()
    {
        // Update ile aynı kural: menüye bağlı kart pasife alınamaz.
        if (LinkedProductId.HasValue)
            throw new DomainException("stock_item_menu_linked");
        IsActive = false;
    }

    /// <summary>
    /// After linking, Update and Deactivate refuse to change the kind or deactivate the card.
    /// IsActive itself is not checked here.
    /// </summary>
    public void LinkToProduct(Guid productId)
    {
        // Yalnızca satılabilir (<see cref="StockItemKind.Resale"/>) kart menü ürününe bağlanabilir.
        if (Kind != StockItemKind.Resale)
            throw new DomainException("stock_item_not_sellable");
        if (productId == Guid.Empty)
            throw new DomainException("validation_failed");
        LinkedProductId = productId;
    }

    /// <summary>
    /// Unlinking lifts the kind and active restrictions that the link imposed.
    /// </summary>
    public void UnlinkProduct() => LinkedProductId = null;

    /// <summary>Varsayılan alış birimi — <paramref name="conversionName"/> boşsa silinir; verilmişse
    /// çevrim adına göre (büyük/küçük harf duyarsız) eşleştirilir.</summary>
    public void SetDefaultPurchaseUnit(string? conversionName)
    {
        if (string.IsNullOrWhiteSpace(conversionName))
        {
            DefaultPurchaseConversionId = null;
            return;
        }
        // This lookup uses the current culture, ignoring case. SyncConversions checks for
        // duplicates with ordinal ignore-case instead.
        var match = _conversions.FirstOrDefault(c => string.Equals(c.Name, conversionName.Trim(), StringComparison.CurrentCultureIgnoreCase))
            ?? throw new DomainException("stock_default_purchase_unit_invalid");
        DefaultPurchaseConversionId = match.Id;
    }

    /// <summary>
    /// Listed ids are kept and updated, existing conversions whose ids are not listed are removed,
    /// and entries without a matching id are added as new. For example, existing A and B with input
    /// [(A's id, "Box", 12), (null, "Pack", 6)] removes B, changes A to Box with Factor 12, and
    /// adds Pack.
    /// </summary>
    public void SyncConversions(IEnumerable<(Guid? Id, string Name, decimal Factor)> conversions)
    {
        var list = conversions.ToList();
        var keep = list.Where(c => c.Id.HasValue).Select(c => c.Id!.Value).ToHashSet();
        _conversions.RemoveAll(c => !keep.Contains(c.Id));

        // Varsayılan alış birimi kaldırılan çevrimlerden biriyse temizlenir.
        if (DefaultPurchaseConversionId is { } defaultId && _conversions.All(c => c.Id != defaultId))
            DefaultPurchaseConversionId = null;

        foreach (var (id, name, factor) in list)
        {
            var existing = id.HasValue ? _conversions.FirstOrDefault(c => c.Id == id.Value) : null;
            if (existing is null)
                _conversions.Add(new StockItemConversion(Id, name, factor));
            else
                existing.Update(name, factor);
        }

        if (_conversions.GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1))
            throw new DomainException("stock_conversion_invalid");
    }

    /// <summary>
    /// The factor is validated inside StockItemConversion.Update, but the name is not checked
    /// against existing conversions.
    /// </summary>
    public StockItemConversion AddConversion(string name, decimal factor)
    {
        var conversion = new StockItemConversion(Id, name, factor);
        _conversions.Add(conversion);
        return conversion;
    }

    /// <summary>
    /// A conversion id takes precedence over unit, and an unknown id throws. Without one, the given
    /// unit, or the base unit if none, goes through StockMath.TryConvert, and this throws when
    /// TryConvert reports no conversion.
    /// </summary>
    public decimal ToStockQuantity(
        decimal quantity,
        StockUnit? unit = null,
        Guid? conversionId = null)
    {
        if (conversionId is { } cid)
        {
            var conversion = _conversions.FirstOrDefault(c => c.Id == cid)
                ?? throw new DomainException("stock_conversion_invalid");
            return quantity * conversion.Factor;
        }

        var sourceUnit = unit ?? Unit;
        return StockMath.TryConvert(quantity, sourceUnit, Unit, out var converted)
            ? converted
            : throw new DomainException("stock_unit_mismatch", Name, StockMath.Symbol(sourceUnit), StockMath.Symbol(Unit));
    }

    /// <summary>
    /// This is the average cost per base unit multiplied by the base units in one entered unit. For
    /// example, AverageCost 2.5 with a Factor-12 box gives 30.
    /// </summary>
    public decimal CostPer(StockUnit? unit = null, Guid? conversionId = null)
        => StockMath.Cost(AverageCost * ToStockQuantity(1, unit, conversionId));

    /// <summary>
    /// onHandBefore comes from the caller. LastPurchaseCost changes only for purchases with a
    /// positive quantity.
    /// </summary>
    public void ApplyReceipt(decimal onHandBefore, decimal quantity, decimal unitCost, bool isPurchase)
    {
        AverageCost = StockMath.NextAverageCost(onHandBefore, AverageCost, quantity, unitCost);
        if (isPurchase && quantity > 0)
            LastPurchaseCost = StockMath.Cost(unitCost);
    }

    public void ReverseReceipt(decimal onHandBefore, decimal quantity, decimal unitCost)
    {
        // This undoes the weighted average with (before × average − quantity × cost) / remaining.
        // For example, 10 on hand at 3, reversing 4 at 2, gives 22 / 6 ≈ 3.67. The average is left
        // unchanged if nothing would remain or the numerator is not positive.
        var afterQuantity = onHandBefore - quantity;
        if (afterQuantity <= 0 || onHandBefore <= 0)
            return;

        var numerator = onHandBefore * AverageCost - quantity * unitCost;
        AverageCost = numerator <= 0 ? AverageCost : StockMath.Cost(numerator / afterQuantity);
    }

    /// <summary>
    /// A negative cost throws and zero is ignored. Otherwise only costs that are still zero are
    /// filled in.
    /// </summary>
    public void SetExpectedCost(decimal cost)
    {
        if (cost < 0)
            throw new DomainException("price_invalid");
        if (cost == 0)
            return;
        if (AverageCost == 0)
            AverageCost = StockMath.Cost(cost);
        if (LastPurchaseCost == 0)
            LastPurchaseCost = StockMath.Cost(cost);
    }

    /// <summary>
    /// Both cost fields are overwritten, and the cost must be positive.
    /// </summary>
    public void CorrectCost(decimal cost)
    {
        if (cost <= 0)
            throw new DomainException("price_invalid");
        AverageCost = StockMath.Cost(cost);
        LastPurchaseCost = StockMath.Cost(cost);
    }

    /// <summary>
    /// This is an internal setter with no validation; the value is only rounded through
    /// StockMath.Cost.
    /// </summary>
    internal void SetAverageCost(decimal cost) => AverageCost = StockMath.Cost(cost);
}

/// <summary>
/// Stok birim çevrimi: bir birim = <see cref="Factor"/> stok birimi.
/// </summary>
public sealed class StockItemConversion : Entity
{
    public new string Name { get; private set; } = string.Empty;

    private StockItemConversion()
    {
        Name = string.Empty;
    }

    /// <summary>
    /// stockItemId is the owning item's Id.
    /// </summary>
    internal StockItemConversion(Guid stockItemId, string name, decimal factor)
    {
        StockItemId = stockItemId;
        Update(name, factor);
    }

    public Guid StockItemId { get; private set; }
    public decimal Factor { get; private set; }

    internal void Update(string name, decimal factor)
    {
        // The factor must be positive and is rounded to 6 decimals, so 1/3 becomes 0.333333. The
        // name is required and limited to 30 characters.
        if (factor <= 0)
            throw new DomainException("stock_conversion_invalid");

        Name = RequireText(name, "name_required", 30);
        Factor = Math.Round(factor, 6, MidpointRounding.AwayFromZero);
    }
}
