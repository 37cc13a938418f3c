/*
 * Immutable stock-expiry summary with expiring and expired counts and lot details for one business
 * date.
 */
using Galvotec.Pos.Contracts.Inventory;

namespace Galvotec.Pos.Contracts.Realtime;

public sealed record StockExpiryAlertEvent(
    DateOnly BusinessDate,
    int Days,
    int ExpiringCount,
    int ExpiredCount,
    IReadOnlyList<ExpiringLotDto> Lots,
    DateTimeOffset At);
