/*
 * Immutable reservation-change record; TableId is nullable and Kind is a plain string.
 */
namespace Galvotec.Pos.Contracts.Realtime;

public sealed record ReservationChangedEvent(
    Guid ReservationId,
    Guid? TableId,
    string Kind,
    DateTimeOffset ReservedFor,
    DateTimeOffset At);
