/*
 * Immutable record holding one staff grid cell: its slot number, display text, tooltip string and
 * tone.
 */
namespace Galvotec.Pos.Desktop.ViewModels.Reports.Ops;

public sealed record ExecStaffCell(int Slot, string Text, string Tooltip, ExecTone Tone);
