/*
 * Display models for the menu-board admin section: a board choice shown by its name, and a theme
 * choice that reads its label, hint and colors from Domain.MenuBoardThemes and tracks whether it
 * is selected.
 */
namespace Galvotec.Pos.Desktop.ViewModels.Admin;

using CommunityToolkit.Mvvm.ComponentModel;
using Galvotec.Pos.Contracts.MenuBoard;

public sealed record BoardOption(Guid? Id, string Name)
{
    public override string ToString() => Name;
}

public sealed partial class BoardThemeOption : ObservableObject
{
    public BoardThemeOption(BoardTheme theme) { Theme = theme; }

    public BoardTheme Theme { get; }
    public string Key       => Theme.ToString();
    public string Name      => Domain.MenuBoardThemes.Name(Theme);
    public string Hint      => Domain.MenuBoardThemes.Hint(Theme);
    public string Bg        => Domain.MenuBoardThemes.Of(Theme).Bg;
    public string TextColor => Domain.MenuBoardThemes.Of(Theme).Title;
    public string PriceColor=> Domain.MenuBoardThemes.Of(Theme).Price;

    /// <summary>
    /// The toolkit generates an IsSelected property from this field that raises change
    /// notifications, so the view can mark the chosen theme.
    /// </summary>
    [ObservableProperty] private bool _isSelected;
}
