/*
 * Holds one editable set-menu line with a fixed product, optional portion and label, and an
 * observable quantity that starts at 1. Decrease stops at 1.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

public sealed partial class SetMenuItemEdit(Guid productId, Guid? portionId, string name) : ObservableObject
{
    public Guid ProductId { get; } = productId;
    public Guid? PortionId { get; } = portionId;
    public string Name { get; } = name;

    [ObservableProperty]
    private decimal _quantity = 1m;

    [RelayCommand]
    private void Increase() => Quantity += 1m;

    [RelayCommand]
    private void Decrease() => Quantity = Math.Max(1m, Quantity - 1m);
}
