namespace Galvotec.Pos.Contracts.MenuBoard;

// These members are the values stored in the menu board configuration; the first member of each
// is the default a screen or scene gets when the field is left out.

public enum ScreenOrientation
{
    Landscape = 0,
    Portrait = 1
}

/// <summary>How a sold-out product shows on the board.</summary>
public enum SoldOutDisplay
{
    Strike = 0,
    Hide = 1
}

/// <summary>Colour theme; the board falls back to Terakota for an unknown value.</summary>
public enum BoardTheme
{
    Terakota = 0,
    Deniz = 1,
    Sade = 2,
    Dark = 3
}

/// <summary>Layout of the menu rows on a menu scene.</summary>
public enum BoardTemplate
{
    Classic = 0,
    Grid = 1,
    List = 2
}

public enum SceneKind
{
    Menu = 0,
    Image = 1,
    Video = 2,
    Featured = 3
}

/// <summary>How a media file fills the screen.</summary>
public enum MediaFit
{
    Fill = 0,
    Fit = 1,
    /// <summary>Ekranın yönüne uymayan görsel o ekranda atlanır.</summary>
    Skip = 2
}

public enum MediaKind
{
    Image = 0,
    Video = 1
}

public enum ScheduleRuleKind
{
    Weekly = 0,
    DateRange = 1,
    SpecialDay = 2
}

/// <summary>
/// Stagger plays the same content shifted across the screens; SplitMenu shares the menu out
/// between them.
/// </summary>
public enum MenuBoardGroupMode
{
    Stagger = 1,
    SplitMenu = 2
}

/// <summary>In SplitMenu mode, the content categories one screen of the group shows.</summary>
public sealed record MenuBoardSplitAssignment
{
    public Guid ScreenId { get; init; }

    public List<Guid> CategoryIds { get; init; } = [];
}
