/*
 * Row view models for a recipe editor: product list rows, portion choices, editable stock-item
 * quantity lines and modifier effect rows. ItemQuantityEdit holds the item, its unit options, the
 * chosen unit and the quantity text. Each edit runs the subclass's OnChanged to re-announce
 * derived display properties, then the callback given to the constructor so the owning editor can
 * react. RecipeLineEdit costs a line with waste through RecipeMath. EffectLineEdit shows a signed
 * cost for a modifier's stock effect.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;
using System.Collections.ObjectModel;

namespace Galvotec.Pos.Desktop.ViewModels.Inventory;

public sealed record RecipeProductRow(ProductDto Product, string CategoryName, bool HasRecipe)
{
    public string Name => Product.Name;
    public string PriceText => Money.Format(Product.Price);
}

public sealed record PortionChoice(Guid? PortionId, string? Name, decimal Price)
{
    public override string ToString() => Name!;
}

public abstract partial class ItemQuantityEdit(Action changed) : ObservableObject
{
    [ObservableProperty]
    public partial StockItemDto? Item { get; set; }

    [ObservableProperty]
    public partial IReadOnlyList<UnitOption> Units { get; set; } = [];

    [ObservableProperty]
    public partial UnitOption? Unit { get; set; }

    [ObservableProperty]
    public partial string Quantity { get; set; } = string.Empty;

    /// <summary>
    /// Null when the text does not parse, which leaves dependent costs and validity unset.
    /// </summary>
    public decimal? QuantityValue => Money.TryParse(Quantity, out var quantity)
        ? quantity
        : null;

    protected virtual UnitOption? PreferredUnit(StockItemDto item, IReadOnlyList<UnitOption> units)
        => units.FirstOrDefault();

    /// <summary>
    /// Assigning Item first runs OnItemChanged, which fills Units and picks a preferred unit; the
    /// saved unit or conversion then replaces that choice when options exist.
    /// </summary>
    internal void Load(StockItemDto item, StockUnit? unit, Guid? conversionId, decimal quantity)
    {
        Item = item;
        if (Units.Count > 0) Unit = StockUnits.Find(Units, unit, conversionId);
        // Shows at most four decimals with trailing zeros dropped, so 2.50 shows one decimal and
        // 0.12345 rounds to four.
        Quantity = quantity.ToString("0.####", Money.Turkish);
    }

    /// <summary>
    /// Units is replaced before Unit so PreferredUnit sees the new list; setting Unit also fires
    /// OnUnitChanged, so the owner callback can run more than once per item change.
    /// </summary>
    partial void OnItemChanged(StockItemDto? value)
    {
        Units = value is null ? [] : StockUnits.OptionsFor(value);
        Unit = value is null ? null : PreferredUnit(value, Units);
        Changed();
    }

    partial void OnUnitChanged(UnitOption? value) => Changed();
    partial void OnQuantityChanged(string value) => Changed();

    protected void Changed()
    {
        OnChanged();
        changed();
    }

    protected virtual void OnChanged()
    {
    }
}

public sealed partial class RecipeLineEdit : ItemQuantityEdit
{
    public RecipeLineEdit(Action changed) : base(changed)
    {
    }

    [ObservableProperty]
    public partial string Waste { get; set; } = "0";

    public decimal? WasteValue => Money.TryParse(Waste, out var waste) ? waste : null;

    /// <summary>
    /// A quantity of zero or less fails, as does waste that does not parse or that
    /// RecipeMath.IsValidWaste rejects.
    /// </summary>
    public bool IsValid => Item is not null
        && Unit is not null
        && QuantityValue is > 0
        && WasteValue is { } waste
        && RecipeMath.IsValidWaste(waste);

    /// <summary>
    /// The null-forgiving accesses rely on IsValid having checked every input.
    /// </summary>
    public RecipeLineCost? Cost => IsValid
        ? RecipeMath.Line(QuantityValue!.Value, Unit!, WasteValue!.Value, Item!.AverageCost)
        : null;

    /// <summary>
    /// A valid line shows the gross amount in the item's stock unit; rejected waste shows the
    /// warning; anything else shows a dash.
    /// </summary>
    public string GrossText => Cost is { } line
        ? StockUnits.FormatQuantity(line.GrossStockQuantity, Item!.Unit)
        : WasteValue is { } waste && !RecipeMath.IsValidWaste(waste)
            ? Strings.Rcp_WasteInvalid : "—";

    public string CostText => Cost is { } line ? Money.Format(line.Cost) : "—";
    public string UnitCostText => Item is null ? "—" : StockUnits.FormatUnitCost(Item.AverageCost, Item.Unit);
    /// <summary>
    /// The note only appears for positive waste, so a line with zero waste gets none.
    /// </summary>
    public string? GrossNote => WasteValue is { } waste && !RecipeMath.IsValidWaste(waste)
        ? Strings.Rcp_WasteInvalid
        : Cost is { } line && WasteValue > 0
            ? $"Fireyle stoktan düşen: {StockUnits.FormatQuantity(line.GrossStockQuantity, Item!.Unit)}"
            : null;

    partial void OnWasteChanged(string value) => Changed();

    /// <summary>
    /// These properties are all computed without backing fields, so each must be re-announced
    /// whenever an input changes.
    /// </summary>
    protected override void OnChanged()
    {
        OnPropertyChanged(nameof(IsValid));
        OnPropertyChanged(nameof(Cost));
        OnPropertyChanged(nameof(GrossText));
        OnPropertyChanged(nameof(CostText));
        OnPropertyChanged(nameof(UnitCostText));
        OnPropertyChanged(nameof(GrossNote));
    }
}

public sealed class EffectLineEdit : ItemQuantityEdit
{
    public EffectLineEdit(Action changed) : base(changed)
    {
    }

    public string CostText
    {
        get
        {
            // Zero is treated like missing input, since it has no effect to show.
            if (Item is null || Unit is null || QuantityValue is not { } quantity || quantity == 0)
                return "—";

            var value = RecipeMath.EffectCost(quantity, Unit, Item.AverageCost);
            // The sign comes from the quantity and the amount from the absolute cost, so a
            // quantity of −2 shows "−" followed by the formatted positive cost.
            return (quantity > 0 ? "+" : "−") + Money.Format(Math.Abs(value));
        }
    }

    protected override void OnChanged() => OnPropertyChanged(nameof(CostText));
}

public sealed partial class ModifierEffectRow(ModifierDto modifier, string groupName) : ObservableObject
{
    public ModifierDto Modifier { get; } = modifier;
    public string GroupName { get; } = groupName;
    public ObservableCollection<EffectLineEdit> Lines { get; } = [];
    [ObservableProperty]
    public partial bool IsDirty { get; set; }

    public string Title => $"{Modifier.Name} · {GroupName}";
    /// <summary>
    /// Any kind other than Extra or Remove is labelled as an option.
    /// </summary>
    public string KindText => Modifier.Kind switch
    {
        ModifierKind.Extra => Strings.Mod_Extra,
        ModifierKind.Remove => Strings.Mod_Remove,
        _ => Strings.Mod_Option,
    };
    public bool IsRemove => Modifier.Kind == ModifierKind.Remove;
}
