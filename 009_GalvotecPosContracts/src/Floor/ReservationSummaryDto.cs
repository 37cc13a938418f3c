/*
 * Reservation statistics for a From–To date range: status counts, no-show rate, pre-order figures,
 * deposit total.
 */
namespace Galvotec.Pos.Contracts.Floor;

public sealed record ReservationSummaryDto(
    DateOnly From,
    DateOnly To,
    int Total,
    int Arrived,
    int NoShow,
    int Cancelled,
    int Pending,
    decimal NoShowRate,   // Total==0 ⇒ 0
    int PreOrderCount,
    decimal PreOrderRevenue,
    decimal DepositTotal);
