namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>Önizlemenin ortak görünüm verisi.</summary>
public sealed record BoardWeekCellView(
    string Text,
    string? Note,
    int Tone,
    bool IsNow);

/// <summary>
/// Cells holds one entry per column of the week grid for this time window.
/// </summary>
public sealed record BoardWeekRowView(
    string Window,
    IReadOnlyList<BoardWeekCellView> Cells)
{
    /// <summary>A week grid row as the view shows it; a cell with no playlist reads "—".</summary>
    public BoardWeekRowView(Domain.MenuBoardRules.WeekRow row)
        : this(row.Window, row.Cells.Select(c => new BoardWeekCellView(c.PlaylistName ?? "—", c.Note, c.Tone, c.IsNow)).ToList())
    {
    }
}
