/*
 * Carries a delivery ticket's print state, staleness flag, and its printed and current totals.
 */
namespace Galvotec.Pos.Contracts.Printing;

public sealed record DeliveryTicketStatusDto(
    bool Printed,
    bool IsStale,
    decimal? PrintedTotal,
    decimal CurrentTotal);
