/*
 * Pairs a table's report data with its display strings.
 */
using Galvotec.Pos.Contracts.Reports.Executive;

namespace Galvotec.Pos.Desktop.ViewModels.Reports.Ops;

public sealed record ExecTableRow(
    TableRowDto Dto,
    string Name,
    string Area,
    string Sessions,
    string NetSales,
    string Average,
    string Occupied,
    string Seat,
    string Occupancy)
{
    /// <summary>
    /// Converts the percent to a 0–1 ratio, clamped at both ends, so 42.5 gives 0.425 and 135 gives
    /// 1.0.
    /// </summary>
    public double OccupancyRatio => (double)decimal.Clamp(Dto.OccupancyPercent / 100m, 0m, 1m);
}
