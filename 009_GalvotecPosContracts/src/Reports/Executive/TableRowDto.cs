namespace Galvotec.Pos.Contracts.Reports.Executive;

/// <summary>Masa performans satırı.</summary>
public sealed record TableRowDto(
    Guid TableId,
    string Name,
    Guid AreaId,
    string AreaName,
    int Capacity,
    int SessionCount,
    decimal NetSales,
    decimal AverageTicket,
    int GuestCount,
    double OccupiedMinutes,
    double AverageSeatMinutes,
    decimal OccupancyPercent,
    decimal? SalesPerHour,
    int LayoutX,
    int LayoutY,
    decimal? PreviousNetSales);
