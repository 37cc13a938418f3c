/*
 * Wraps an order line for the by-items split screen, with a display name, a formatted total and a
 * bindable selection flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Desktop.Domain;

namespace Galvotec.Pos.Desktop.ViewModels;

/// <summary>Ürüne göre bölme ekranındaki ödemeye verilebilir bir satır.</summary>
public sealed partial class SelectableLineViewModel : ObservableObject
{
    public SelectableLineViewModel(OrderLineDto line)
    {
        Line = line;
    }

    public OrderLineDto Line { get; }
    /// <summary>
    /// Quantity 1 shows only the name. For 2.5 it shows "2.5 × name", with at most three decimals.
    /// </summary>
    public string Name => Line.Quantity == 1 ? Line.ProductName : $"{Line.Quantity:0.###} × {Line.ProductName}";
    public string TotalText => Money.Format(Line.TotalAmount, "TRY");

    [ObservableProperty] private bool _isSelected;
}
