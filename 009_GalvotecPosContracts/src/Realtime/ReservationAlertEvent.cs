/*
 * Immutable reservation alert record with value equality; the table and customer fields are
 * nullable.
 */
namespace Galvotec.Pos.Contracts.Realtime;

public sealed record ReservationAlertEvent(
    Guid ReservationId,
    Guid? TableId,
    string? TableName,
    string? CustomerName,
    int PartySize,
    DateTimeOffset ReservedFor,
    string Kind,
    bool TableOccupied,
    string Message,
    DateTimeOffset At);
