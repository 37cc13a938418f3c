/*
 * Kinds of pre-order ticket: a new order, a revision, a cancellation or a postponement.
 */
namespace Galvotec.Pos.Server.Reservations;

public enum PreOrderTicketKind
{
    Order = 0,
    Revised = 1,
    Cancelled = 2,
    Postponed = 3
}
