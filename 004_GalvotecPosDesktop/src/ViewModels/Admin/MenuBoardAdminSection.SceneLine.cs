/*
 * Adds a per-scene seconds helper and a one-row scene record to the menu board section.
 */
using Galvotec.Pos.Contracts.MenuBoard;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

public sealed partial class MenuBoardAdminSection : AdminSection
{
    private int SceneSeconds(MenuBoardScene s) => Seconds(s);

    /// <summary>
    /// Seconds is held here as text, whereas SceneSeconds returns an int.
    /// </summary>
    public sealed record BoardSceneLine(string Glyph, string Text, string Seconds, bool IsCurrent);
}
