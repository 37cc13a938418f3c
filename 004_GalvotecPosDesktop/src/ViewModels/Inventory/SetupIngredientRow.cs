using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Desktop.Domain;

namespace Galvotec.Pos.Desktop.ViewModels.Inventory;

/// <summary>One line in the setup screen's ingredient table. It holds an ingredient name,
/// which may match an existing stock item (<see cref="Existing"/>) or stand for a new one
/// (<see cref="IsNew"/>). It also holds a typed quantity and the unit it is measured in,
/// and may be pre-filled from a recipe template.</summary>
public sealed partial class SetupIngredientRow : ObservableObject
{
    private readonly Func<string, StockItemDto?> _find;
    private readonly Func<IReadOnlyList<string>> _names;
    private readonly Action<SetupIngredientRow> _remove;
    private readonly Action _changed;
    private readonly TemplateIngredient? _template;

    /// <summary>The units offered when no base unit is known for the line: the name matches
    /// no stock item and no template gives one.</summary>
    private static readonly StockUnit[] NewUnits =
        [StockUnit.Gram, StockUnit.Kilogram, StockUnit.Milliliter, StockUnit.Liter, StockUnit.Piece];

    public SetupIngredientRow(
        Func<string, StockItemDto?> find,
        Func<IReadOnlyList<string>> names,
        Action<SetupIngredientRow> remove,
        Action changed,
        TemplateIngredient? template = null)
    {
        _find = find;
        _names = names;
        _remove = remove;
        _changed = changed;
        _template = template;
        // Writing the backing fields directly skips OnNameChanged and OnQuantityChanged. The
        // single RefreshUnits call below replaces the name handler's work.
        _name = template?.Name ?? string.Empty;
        // Prints at most four decimals with trailing zeros dropped. For example, 2.5000 becomes
        // 2.5 and 0.12345 becomes 0.1235, using Money.Turkish for the separator.
        _quantity = template is null ? string.Empty : template.Quantity.ToString("0.####", Money.Turkish);
        // This sets Unit through the generated setter, so OnUnitChanged and _changed run during
        // construction. _changed must already be assigned above for that call to work.
        RefreshUnits(template?.Unit);
    }

    /// <summary>The ingredient name as typed or taken from a template.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNew))]
    private string _name;

    /// <summary>
    /// Calls the source on every read, so the list always reflects the current stock and rows.
    /// </summary>
    public IReadOnlyList<string> Names => _names();

    /// <summary>The master-data item this row's name refers to, if there is one.</summary>
    public StockItemDto? Existing => _find(Name);

    /// <summary>True for a named row that matches no existing stock item.</summary>
    public bool IsNew => !string.IsNullOrWhiteSpace(Name) && Existing is null;

    /// <summary>True for a row with neither a name nor a quantity.</summary>
    public bool IsBlank => string.IsNullOrWhiteSpace(Name) && string.IsNullOrWhiteSpace(Quantity);

    /// <summary>The quantity as typed, in the chosen <see cref="Unit"/>.</summary>
    [ObservableProperty]
    private string _quantity;

    /// <summary>
    /// Null for text that does not parse and for zero or negative amounts, so IsValid rejects all
    /// three alike.
    /// </summary>
    public decimal? QuantityValue =>
        Money.TryParse(Quantity, out decimal value) && value > 0m ? value : null;

    /// <summary>True if this row has a name of at most 100 characters, a positive quantity
    /// and a chosen <see cref="Unit"/>.</summary>
    public bool IsValid =>
        !string.IsNullOrWhiteSpace(Name)
        && Name.Trim().Length <= 100
        && QuantityValue is not null
        && Unit is not null;

    /// <summary>The unit a new ingredient from this line is stocked in: the template's own
    /// stock unit, otherwise the larger unit of the chosen unit's family, otherwise piece.</summary>
    public StockUnit StockUnitForNew =>
        _template?.StockUnit ?? Unit?.Value switch
        {
            StockUnit.Gram or StockUnit.Kilogram => StockUnit.Kilogram,
            StockUnit.Milliliter or StockUnit.Liter => StockUnit.Liter,
            StockUnit.Piece => StockUnit.Piece,
            _ => StockUnit.Piece,
        };

    public string? Group => _template?.Group;

    /// <summary>
    /// With no template, a line carries zero waste.
    /// </summary>
    public decimal WastePercent => _template?.WastePercent ?? 0m;

    /// <summary>The chosen unit for this line, paired with its label
    /// (<see cref="StockUnits.Label"/>) for the dropdown.</summary>
    [ObservableProperty]
    private Choice<StockUnit>? _unit;

    [ObservableProperty]
    private IReadOnlyList<Choice<StockUnit>> _unitChoices = Array.Empty<Choice<StockUnit>>();

    /// <summary>Recomputes <see cref="UnitChoices"/> from the base unit (the existing item's,
    /// otherwise the template's): the units compatible with it
    /// (<see cref="StockUnits.AreCompatible"/>), or <see cref="NewUnits"/> when none is known.
    /// <paramref name="prefer"/> is kept if it is still among the choices; otherwise the
    /// default unit is picked.</summary>
    private void RefreshUnits(StockUnit? prefer)
    {
        // The matched stock item's unit wins over the template's. A template line whose name
        // matches an existing item is offered that item's units.
        StockUnit? baseUnit = Existing?.Unit ?? _template?.StockUnit;
        StockUnit[] allowed = baseUnit is { } b
            ? Enum.GetValues<StockUnit>().Where(u => StockUnits.AreCompatible(u, b)).ToArray()
            : NewUnits;
        // The list is only replaced when the set of units changes. Otherwise every keystroke in
        // Name would hand the dropdown a new list and disturb the selection.
        if (!UnitChoices.Select(c => c.Value).SequenceEqual(allowed))
            UnitChoices = allowed.Select(u => new Choice<StockUnit>(u, StockUnits.Label(u))).ToList();

        // A preferred unit that the new base unit does not allow is discarded. For example, Litre
        // after the name switches to a kilogram item falls back to Gram.
        StockUnit wanted = prefer is { } p && allowed.Contains(p) ? p : DefaultUnit(baseUnit, allowed);
        // A rebuilt UnitChoices list holds new Choice objects, so the current Unit may not be
        // among them even when its value matches. Reassigning it keeps the dropdown's selection
        // pointing at an item that is actually in its list.
        if (Unit?.Value != wanted || !UnitChoices.Contains(Unit))
            Unit = UnitChoices.First(c => c.Value == wanted);
    }

    private static StockUnit DefaultUnit(StockUnit? baseUnit, StockUnit[] allowed) =>
        baseUnit switch
        {
            StockUnit.Kilogram or StockUnit.Gram => StockUnit.Gram,   // recipe uses grams, not kilograms.
            StockUnit.Liter or StockUnit.Milliliter => StockUnit.Milliliter, // not litres.
            { } b => b,
            _ => allowed[0],
        };

    /// <summary>Drops this row from the setup.</summary>
    [RelayCommand]
    private void Remove() => _remove(this);

    partial void OnNameChanged(string value)
    {
        // The name decides which units are offered (see RefreshUnits); the current pick is kept if possible.
        RefreshUnits(Unit?.Value);
        _changed();
    }

    /// <summary>
    /// Quantity affects IsValid and IsBlank, so the owner is told after every edit.
    /// </summary>
    partial void OnQuantityChanged(string value) => _changed();

    partial void OnUnitChanged(Choice<StockUnit>? value) => _changed();

    /// <summary>Turns this row into a recipe line with the chosen unit and the stock unit
    /// for a new ingredient.</summary>
    internal SetupRecipeLine ToRequest() => new()
    {
        IngredientName = Name.Trim(),
        StockUnit = StockUnitForNew,
        Group = Group,
        Quantity = QuantityValue!.Value,
        Unit = Unit!.Value,
        WastePercent = WastePercent,
    };
}
