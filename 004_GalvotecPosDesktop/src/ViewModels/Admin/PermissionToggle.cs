/*
 * Pairs one permission with an observable checked flag that a checkbox can bind to; the display
 * name is looked up on each read.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Desktop.Domain;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>Bir yetki satırı (elle zorluk editörü / Yetkiler matrisi).</summary>
public sealed partial class PermissionToggle : ObservableObject
{
    public PermissionToggle(Permission permission, bool isChecked)
    {
        Permission = permission;
        // Sets the backing field directly, so no change notification fires during construction.
        _isChecked = isChecked;
    }

    public Permission Permission { get; }
    public string Name => PermissionNames.Of(Permission);

    [ObservableProperty] private bool _isChecked;
}
