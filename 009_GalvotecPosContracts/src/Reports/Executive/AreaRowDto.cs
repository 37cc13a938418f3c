namespace Galvotec.Pos.Contracts.Reports.Executive;

/// <summary>Bölge performans satırı.</summary>
public sealed record AreaRowDto(
    Guid AreaId,
    string Name,
    int TableCount,
    int SessionCount,
    decimal NetSales,
    decimal AverageTicket,
    double AverageSeatMinutes,
    decimal OccupancyPercent,
    decimal? PreviousNetSales);
