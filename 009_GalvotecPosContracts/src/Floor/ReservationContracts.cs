/*
 * Data contracts for table reservations: reservation settings, a validated request to change them,
 * a reservation view, and a per-table option with area, capacity, availability and any conflicting
 * reservation.
 */
using System.ComponentModel.DataAnnotations;
namespace Galvotec.Pos.Contracts.Floor;

public sealed record ReservationSettingsDto(
    int DefaultLockLeadMinutes,
    int NoShowGraceMinutes,
    int DurationMinutes
);

/// <summary>
/// Unlike ReservationSettingsDto, this record carries range limits and defaults, so an instance
/// with nothing set holds 60, 30 and 90 minutes.
/// </summary>
public sealed record ReservationSettingsRequest
{
    [Range(0, 720)]
    public int DefaultLockLeadMinutes { get; init; } = 60;

    [Range(5, 240)]
    public int NoShowGraceMinutes { get; init; } = 30;

    [Range(15, 480)]
    public int DurationMinutes { get; init; } = 90;
}

public sealed record TableReservationDto(
    Guid ReservationId,
    string CustomerName,
    DateTimeOffset ReservedFor,
    int PartySize,
    DateTimeOffset NoShowAfter,
    bool TableBusy,
    bool HasPreOrder = false
);

public sealed record ReservationTableOptionDto(
    Guid TableId,
    Guid AreaId,
    string AreaName,
    string Name,
    int Capacity,
    bool Available,
    string? ConflictText,
    Guid? ConflictReservationId
);
