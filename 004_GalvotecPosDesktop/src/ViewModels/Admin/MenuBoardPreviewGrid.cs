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
    IReadOnlyList<BoardWeekCellView> Cells);
