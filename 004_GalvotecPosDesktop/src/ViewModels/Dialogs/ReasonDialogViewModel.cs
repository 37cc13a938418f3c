/*
 * Both dialogs complete with a string. The reason dialog closes at once with a tapped preset, or
 * on OK with the trimmed text, which must be at least two characters when a reason is required.
 * The plain text dialog closes with its trimmed text.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Desktop.Resources;

namespace Galvotec.Pos.Desktop.ViewModels.Dialogs;

/// <summary>
/// Gerekçe diyaloğu: hazır gerekçelerden biri seçilir ya da serbest metin girilir; zorunluysa en az 2 karakter.
/// </summary>
public sealed partial class ReasonDialogViewModel : DialogViewModel<string>
{
    public ReasonDialogViewModel(string title, IReadOnlyList<string> presets, bool required)
        : base(title)
    {
        Presets = presets;
        Required = required;
    }

    public IReadOnlyList<string> Presets { get; }
    public bool Required { get; }

    [ObservableProperty]
    private string _text = string.Empty;

    [RelayCommand]
    private void Choose(string preset) => Close(preset);

    public override void Accept()
    {
        var value = Text.Trim();
        if (Required && value.Length < 2)
        {
            Error = Strings.Reason_Required;
            return;
        }
        // An empty optional reason completes with null instead of an empty string; for example,
        // three spaces give null.
        Close(value.Length == 0 ? null! : value);
    }
}

/// <summary>
/// Serbest metin diyaloğu.
/// </summary>
public sealed partial class TextDialogViewModel : DialogViewModel<string>
{
    public TextDialogViewModel(string title, string? initial, int maxLength) : base(title)
    {
        _text = initial ?? string.Empty;
        MaxLength = maxLength;
    }

    public int MaxLength { get; }

    [ObservableProperty]
    private string _text;

    public override void Accept() => Close(Text.Trim());
}
