/*
 * Immutable records for executive reports: saved report settings, a settings request with defaults
 * and validation ranges, a per-user cash statement summary, and the input and output of a menu
 * engineering classification. The Range attributes bound each request value only when
 * DataAnnotations validation is run on it.
 */
using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Reports.Executive;

public sealed record ExecReportSettingsDto(
    StaffingRulesDto Staffing,
    decimal CashDifferenceThreshold);

public sealed record ExecReportSettingsRequest
{
    [Range(1, 50)]
    public int MaxTablesPerWaiter { get; init; } = 6;

    [Range(1, 500)]
    public int MaxOrdersPerCashierHour { get; init; } = 40;

    /// <summary>
    /// Both minimums accept 0, while the per-waiter and per-cashier maximums start at 1.
    /// </summary>
    [Range(0, 20)]
    public int MinWaiters { get; init; } = 1;

    [Range(0, 10)]
    public int MinCashiers { get; init; } = 1;

    [Range(0, 100_000)]
    public decimal CashDifferenceThreshold { get; init; } = 50;
}

public sealed record CashStatementDto(
    string Currency,
    Guid UserId,
    string UserName,
    DateOnly From,
    DateOnly To,
    string? BusinessName,
    IReadOnlyList<CashStatementMonthDto> Months,
    int SessionCount,
    decimal Overage,
    decimal Shortage,
    decimal Net);

/// <summary>
/// UnitProfit is nullable, so an item can carry a quantity without a known profit.
/// </summary>
public readonly record struct MenuEngineeringItem(
    Guid ProductId,
    decimal Quantity,
    decimal? UnitProfit);

/// <summary>
/// Classes is keyed by product id; UnavailableReason pairs with Available being false.
/// </summary>
public sealed record MenuEngineeringResult(
    bool Available,
    string? UnavailableReason,
    decimal PopularityThresholdPercent,
    decimal AverageUnitProfit,
    IReadOnlyDictionary<Guid, MenuClass> Classes);
