/*
 * Lists the keyboard shortcuts shown in a help dialog. Each entry pairs a fixed key label with its
 * description from the localized Strings resources. The dialog's result type is bool, and Accept
 * closes it with true.
 */
using Galvotec.Pos.Desktop.Resources;

namespace Galvotec.Pos.Desktop.ViewModels.Dialogs;

/// <summary>
/// One keyboard shortcut: the key and its localized description.
/// </summary>
public sealed record ShortcutInfo(string Key, string Description);

public sealed class ShortcutsDialogViewModel : DialogViewModel<bool>
{
    public ShortcutsDialogViewModel() : base(Strings.Shortcuts_Title) { }

    /// <summary>
    /// Built per instance as sixteen fixed entries in display order. Key labels are literal text,
    /// while the descriptions are read from Strings when the view model is constructed.
    /// </summary>
    public IReadOnlyList<ShortcutInfo> Items { get; } =
    [
        new("F1",     Strings.Shortcut_F1),
        new("F2",     Strings.Shortcut_F2),
        new("F3",     Strings.Shortcut_F3),
        new("F4",     Strings.Shortcut_F4),
        new("F5",     Strings.Shortcut_F5),
        new("F6",     Strings.Shortcut_F6),
        new("F7",     Strings.Shortcut_F7),
        new("F8",     Strings.Shortcut_F8),
        new("F9",     Strings.Shortcut_F9),
        new("F10",    Strings.Shortcut_F10),
        new("F11",    Strings.Shortcut_F11),
        new("F12",    Strings.Shortcut_F12),
        new("Enter",  Strings.Shortcut_Enter),
        new("Esc",    Strings.Shortcut_Esc),
        new("+ / −",  Strings.Shortcut_PlusMinus),
        new("Del",    Strings.Shortcut_Delete),
    ];

    /// <summary>
    /// Closes the dialog with true as its result; this view model sets no other result.
    /// </summary>
    public override void Accept() => Close(true);
}
