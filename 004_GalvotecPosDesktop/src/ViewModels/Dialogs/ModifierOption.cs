/*
 * Models one modifier in a group and shows its name, a signed price and a remove marker. Every
 * real change to IsSelected is forwarded to the owning group, which may revert it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Desktop.Domain;

namespace Galvotec.Pos.Desktop.ViewModels.Dialogs;

public sealed partial class ModifierOption : ObservableObject
{
    public ModifierOption(ModifierDto modifier, ModifierGroupOption group)
    {
        Modifier = modifier;
        Group    = group;
    }

    public ModifierDto Modifier { get; }
    public ModifierGroupOption Group { get; }
    public string Name => Modifier.Name;
    /// <summary>
    /// Zero deltas and remove-kind modifiers show no price, and a positive delta gets a leading
    /// "+".
    /// </summary>
    public string? PriceText
        => Modifier.PriceDelta == 0 || IsRemove ? null : (Modifier.PriceDelta > 0 ? "+" : "") + Money.Format(Modifier.PriceDelta, "TRY");
    public bool IsRemove => Modifier.Kind == Galvotec.Pos.Contracts.ModifierKind.Remove;
    public string? KindText => IsRemove ? "ÇIKAR" : null;

    [ObservableProperty] private bool _isSelected;
    /// <summary>
    /// The generated setter calls this only when the value actually changes, so the group's revert
    /// does not loop.
    /// </summary>
    partial void OnIsSelectedChanged(bool value) => Group.OnOptionChanged(this, value);
}
