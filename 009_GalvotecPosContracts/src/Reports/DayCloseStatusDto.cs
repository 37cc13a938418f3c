/*
 * Day-close state for a target day: open orders, open registers and whether a fiscal Z is needed;
 * the last three parameters default to null.
 */
using Galvotec.Pos.Contracts.Cash;

namespace Galvotec.Pos.Contracts.Reports;

public sealed record DayCloseStatusDto(
    DateOnly BusinessDate, DateOnly TargetDay, DateOnly? PendingDay,
    int TargetOpenOrderCount,
    IReadOnlyList<string> TargetOpenRegisters,
    bool TargetNeedsFiscalZ, decimal? CarryOverCash,
    AutoCloseResultDto LastAutoClose = null,
    DateTimeOffset? LastSaleAt = null, DateTimeOffset? LastClosedAt = null);
