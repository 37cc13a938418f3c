/*
 * Carries four integer staffing limits as one immutable value with record equality.
 */
namespace Galvotec.Pos.Contracts.Reports.Executive;

public sealed record StaffingRulesDto(
    int MaxTablesPerWaiter,
    int MaxOrdersPerCashierHour,
    int MinWaiters,
    int MinCashiers);
