/*
 * Holds one labelled weekday slot with its occupancy, order rate and net sales.
 */
namespace Galvotec.Pos.Contracts.Reports.Executive;

public sealed record DensitySlotRankDto(
    int Weekday,
    int Slot,
    string Label,
    double AvgOccupiedTables,
    double OrdersPerHour,
    decimal NetSales);
