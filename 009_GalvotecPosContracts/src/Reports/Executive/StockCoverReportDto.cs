namespace Galvotec.Pos.Contracts.Reports.Executive;

/// <summary>
/// Stock-cover (days of stock remaining) report DTO.
/// </summary>
public sealed record StockCoverReportDto(
    DateOnly AsOf,
    int ItemCount,
    int UrgentCount,
    int SoonCount,
    int NoDataCount,
    IReadOnlyList<StockCoverRowDto> Rows);
