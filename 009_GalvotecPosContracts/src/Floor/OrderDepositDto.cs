/*
 * Pairs an order with its reservation's deposit figures: total, applied, applied now and
 * remaining.
 */
using Galvotec.Pos.Contracts.Orders;

namespace Galvotec.Pos.Contracts.Floor;

public sealed record OrderDepositDto(
    OrderDto Order,
    Guid ReservationId,
    decimal DepositAmount,
    decimal AppliedAmount,
    decimal AppliedNow,            // bu çağrıda düşen
    decimal Remaining);            // kalan
