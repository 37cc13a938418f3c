namespace Galvotec.Pos.Contracts.Reports.Executive;

/// <summary>
/// Cash-session row DTO.
/// </summary>
public sealed record CashSessionRowDto(
    Guid SessionId,
    DateOnly BusinessDate,
    string RegisterName,
    CashSessionStatus Status,
    Guid OpenedByUserId,
    string OpenedByName,
    DateTimeOffset OpenedAt,
    Guid? ClosedByUserId,
    string? ClosedByName,
    DateTimeOffset? ClosedAt,
    decimal OpeningCash,
    decimal CashSales,
    decimal CardSales,
    decimal OtherSales,
    decimal MovementsIn,
    decimal MovementsOut,
    decimal TopUpCashIn,
    decimal? ExpectedCash,
    decimal? CountedCash,
    decimal? Difference,
    bool OverThreshold,
    string? CloseNote);
