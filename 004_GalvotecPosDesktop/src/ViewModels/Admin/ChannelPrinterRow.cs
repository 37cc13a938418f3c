/*
 * Holds one channel's printer choice. Every change to Printer calls the owner's shared callback,
 * including a change made through Load, so the owner hears about loaded values as well as user
 * edits.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>Tek bir kanal satırı; yazıcı seçimi değişince haber verir.</summary>
public sealed partial class ChannelPrinterRow : ObservableObject
{
    private readonly Action _changed;

    [ObservableProperty]
    private string? _printer;

    public ChannelPrinterRow(string key, string name, Action changed)
    {
        _changed = changed;
        Key = key;
        Name = name;
    }

    public string Key { get; }
    public string Name { get; }

    internal void Load(string? printer) => Printer = printer;

    partial void OnPrinterChanged(string? value) => _changed();
}
