/*
 * A positional record describing one register's cash session, with its movements and count lines;
 * the closing figures are nullable, and callers may omit CloseSummary, which defaults to null.
 */
namespace Galvotec.Pos.Contracts.Cash;

public sealed record CashSessionDto(
    Guid Id,
    string RegisterName,
    DateOnly BusinessDate,
    CashSessionStatus Status,
    decimal OpeningCash,
    string OpenedByName,
    DateTimeOffset OpenedAt,
    DateTimeOffset? ClosedAt,
    string? ClosedByName,
    decimal? CashSales,
    decimal? ExpectedCash,
    decimal? CountedCash,
    decimal? Difference,
    IReadOnlyList<CashMovementDto> Movements,
    IReadOnlyList<CashCountDto> CountLines,
    CashCloseSummaryDto? CloseSummary = null);
