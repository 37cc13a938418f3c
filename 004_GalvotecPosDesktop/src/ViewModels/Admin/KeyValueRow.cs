/*
 * Bindable key/value pair whose two text fields raise change notifications when edited, so a bound
 * row updates in place.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>Kod-değer satırı.</summary>
public sealed partial class KeyValueRow : ObservableObject
{
    [ObservableProperty] private string _key;
    [ObservableProperty] private string _value;

    public KeyValueRow(string key, string value)
    {
        _key = key;
        _value = value;
    }
}
