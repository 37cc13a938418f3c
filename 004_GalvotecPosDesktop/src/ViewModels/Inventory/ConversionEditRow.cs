/*
 * Holds one editable unit conversion as typed text. Editing the name or the factor re-announces
 * Preview, which reads the current base unit through the supplied delegate each time it is built.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Desktop.Domain;

namespace Galvotec.Pos.Desktop.ViewModels.Inventory;

/// Сатыр — атау + қайта есеп («1 Кесе = 6 x Флакон»).
public sealed partial class ConversionEditRow(Func<StockUnit> unit, Guid? id, string name, string factor) : ObservableObject
{
    public Guid? Id { get; } = id;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Preview))] private string _name = name;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Preview))] private string _factor = factor;

    public decimal? FactorValue => Money.TryParse(Factor, out var v) ? v : null;

    public string Preview
    {
        // Shows a dash until the factor parses and the name has non-whitespace text. The name is
        // trimmed before it goes into the conversion text.
        get => FactorValue is { } f && !string.IsNullOrWhiteSpace(Name)
            ? StockUnits.ConversionText(unit(), Name.Trim(), f)
            : "—";
    }

    internal void Refresh() => OnPropertyChanged(nameof(Preview));
}
