/*
 * Holds one weekday-and-slot cell of occupancy, sales, kitchen and staffing figures as an
 * immutable record with value equality.
 */
namespace Galvotec.Pos.Contracts.Reports.Executive;

/// <summary>
/// AvgPrepMinutes is nullable, so a cell can carry no prep time at all.
/// </summary>
public sealed record DensityCellDto(
    int Weekday,
    int Slot,
    int Samples,
    double AvgOccupiedTables,
    int MaxOccupiedTables,
    decimal OccupancyPercent,
    double OrdersPerHour,
    decimal NetSales,
    double KitchenLines,
    int TakeAwayOrders,
    int DeliveryOrders,
    double? AvgPrepMinutes,
    int RecommendedWaiters,
    int RecommendedCashiers,
    double ActualStaff,
    int GapStaff);
