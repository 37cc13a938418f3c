/*
 * Shows a fixed list of PickerItem rows as tiles or as a list, and closes with the row the user
 * picks.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.Input;

namespace Galvotec.Pos.Desktop.ViewModels.Dialogs;

/// <summary>Bir seçim satırı. Item: seçilen nesne, Text: büyük etiket, Detail: alt satır.</summary>
public sealed record PickerItem(object Item, string Text, string? Detail);

public sealed partial class PickerDialogViewModel : DialogViewModel<PickerItem>
{
    public PickerDialogViewModel(string title, IReadOnlyList<PickerItem> items, bool tiles = false) : base(title)
    {
        Items = items;
        IsTiles = tiles;
    }

    public IReadOnlyList<PickerItem> Items { get; }
    public bool IsTiles { get; }
    /// <summary>
    /// The inverse of IsTiles, so each layout can bind its own flag.
    /// </summary>
    public bool IsList => !IsTiles;

    [RelayCommand]
    private void Pick(PickerItem item) => Close(item);
}
