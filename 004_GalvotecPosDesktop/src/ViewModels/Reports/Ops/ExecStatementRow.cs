/*
 * Immutable records of already formatted display text: single statement rows, grouped under a
 * labeled month.
 */
namespace Galvotec.Pos.Desktop.ViewModels.Reports.Ops;

public sealed record ExecStatementRow(
    string Date,
    string Register,
    string Expected,
    string Counted,
    string Difference,
    ExecTone Tone,
    string Note);

/// <summary>
/// The Overage, Shortage and Net strings are supplied by the caller; nothing here derives them from
/// Rows.
/// </summary>
public sealed record ExecStatementMonth(
    string Label,
    IReadOnlyList<ExecStatementRow> Rows,
    string Overage,
    string Shortage,
    string Net);
