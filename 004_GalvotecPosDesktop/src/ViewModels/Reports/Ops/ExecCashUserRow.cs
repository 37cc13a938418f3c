/*
 * Immutable record holding one named row of already formatted display text plus an ExecTone value.
 */
namespace Galvotec.Pos.Desktop.ViewModels.Reports.Ops;

public sealed record ExecCashUserRow(
    string Name,
    string Sessions,
    string Net,
    string Average,
    string Overage,
    string Shortage,
    string ShortageSessions,
    string Largest,
    ExecTone Tone);
