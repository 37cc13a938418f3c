/*
 * Keeps a free-text note and a set of preset toggles in step both ways: toggling a preset rewrites
 * Text through NoteText.Toggle, and any Text change re-derives every preset's IsSelected from
 * NoteText.Parts. The _syncing flag stops those derived selection changes from feeding back into
 * Text.
 */
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Desktop.Domain;

namespace Galvotec.Pos.Desktop.ViewModels.Dialogs;

/// <summary>
/// Not hazır seçeneği. Seçili seçenek metne eklenir ya da çıkarılır;
/// not el ile de yazılabilir.
/// </summary>
public sealed partial class NotePresetOption : ObservableObject
{
    [ObservableProperty] private bool _isSelected;
    public NotePresetOption(string text) => Text = text;
    public string Text { get; }
}

public sealed partial class NoteDialogViewModel : DialogViewModel<string>
{
    private bool _syncing;

    public NoteDialogViewModel(string title, string? current) : base(title)
    {
        Presets = Domain.SalesTexts.NotePresets.Select(p => new NotePresetOption(p)).ToList();
        _text = current ?? string.Empty;
        // Runs before the handlers are attached, so the initial selections never rewrite the
        // incoming note.
        SyncPresetsFromText();
        foreach (var p in Presets)
        {
            p.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(NotePresetOption.IsSelected))
                {
                    OnPresetToggled((NotePresetOption)s!);
                }
            };
        }
    }

    [ObservableProperty] private string _text;

    public IReadOnlyList<NotePresetOption> Presets { get; }

    private void OnPresetToggled(NotePresetOption preset)
    {
        if (_syncing)
        {
            return;
        }

        Text = NoteText.Toggle(Text, preset.Text, preset.IsSelected);
    }

    private void SyncPresetsFromText()
    {
        if (Presets is null)
        {
            return;
        }

        // Without this flag, each IsSelected set here would call Toggle and reformat the text the
        // user is typing.
        _syncing = true;
        var parts = NoteText.Parts(Text);
        foreach (var p in Presets)
        {
            p.IsSelected = parts.Contains(p.Text, System.StringComparer.CurrentCultureIgnoreCase);
        }

        _syncing = false;
    }

    [RelayCommand]
    private void ClearNote() => Text = string.Empty;

    public override void Accept() => Close(Text.Trim());

    partial void OnTextChanged(string value) => SyncPresetsFromText();
}

/// <summary>Not metnini parçalara ayırır ve hazır seçenekleri ekler/çıkarır.</summary>
public static class NoteText
{
    public const string Separator = " · ";

    /// <summary>
    /// Splits on any known separator, trims and drops empties, so "a, b;;c" gives [a, b, c].
    /// </summary>
    public static IReadOnlyList<string> Parts(string? text) =>
        string.IsNullOrWhiteSpace(text)
            ? System.Array.Empty<string>()
            : text.Split(new[] { Separator, "·", ",", ";" }, System.StringSplitOptions.TrimEntries | System.StringSplitOptions.RemoveEmptyEntries);

    /// <summary>Bilinen ayraçlarla ayrılmış metne o seçeneği ekler/çıkarır; 200 sınırına sığar.</summary>
    public static string Toggle(string? text, string preset, bool add)
    {
        var parts = Parts(text).ToList();
        // Removing first, case-insensitively, keeps a preset from appearing twice. Re-adding moves
        // it to the end, and every join normalises separators, so "a, b" plus c becomes "a · b ·
        // c".
        parts.RemoveAll(p => p.Equals(preset, System.StringComparison.CurrentCultureIgnoreCase));
        if (add)
        {
            parts.Add(preset);
        }

        var joined = string.Join(Separator, parts);
        // Longer results are cut to the first 200 characters, which can split a preset.
        return joined.Length <= 200 ? joined : joined[..200];
    }
}
