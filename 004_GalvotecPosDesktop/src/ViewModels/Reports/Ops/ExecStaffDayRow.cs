/*
 * Immutable record pairing a day label with a read-only list of that day's staff cells.
 */
using System.Collections.Generic;

namespace Galvotec.Pos.Desktop.ViewModels.Reports.Ops;

public sealed record ExecStaffDayRow(string Day, IReadOnlyList<ExecStaffCell> Cells);
