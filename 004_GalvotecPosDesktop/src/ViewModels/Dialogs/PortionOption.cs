/*
 * Shows one portion's name and its price formatted in TRY. IsSelected is a plain observable flag
 * with no change hook, so this class enforces no exclusivity itself.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Desktop.Domain;

namespace Galvotec.Pos.Desktop.ViewModels.Dialogs;

public sealed partial class PortionOption : ObservableObject
{
    public PortionOption(PortionDto portion) => Portion = portion;

    public PortionDto Portion { get; }
    public string Name        => Portion.Name;
    public string PriceText   => Money.Format(Portion.Price, "TRY");
    [ObservableProperty] private bool _isSelected;
}
