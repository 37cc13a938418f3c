using CommunityToolkit.Mvvm.ComponentModel;
using Galvotec.Pos.Contracts;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>
/// Jedan modifier u AdminModifierGroupDialog-u. Id == null znači
/// novi modifier koji ne postoji u bazi.
/// </summary>
public sealed partial class ModifierEditRow : ObservableObject
{
    public ModifierEditRow(Guid? id, string name, ModifierKind kind, string price, bool isActive)
    {
        Id = id;
        // Backing fields are set directly so that building the row raises no change notifications.
        _name = name;
        _kind = kind;
        _price = price;
        _isActive = isActive;
    }

    /// <summary>
    /// A null Id means a new row; it cannot change after construction.
    /// </summary>
    public Guid? Id { get; }

    [ObservableProperty] private string _name;

    /// <summary>
    /// PriceEnabled is computed from Kind, so changing Kind must also notify PriceEnabled or the
    /// price cell keeps its old enabled state.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PriceEnabled))]
    private ModifierKind _kind;

    [ObservableProperty] private string _price;
    [ObservableProperty] private bool _isActive;

    /// <summary>Za None modifier deltaj nema smisla, UI deshabilituje cell.</summary>
    public bool PriceEnabled => Kind != ModifierKind.Remove;
}
