namespace Galvotec.Pos.Contracts.Floor;

// Numbered as the core reservation enums; the server converts between the two.

/// <summary>A reservation is Pending (booked) until the guests arrive, cancel or do not come.</summary>
public enum ReservationStatus
{
    Pending = 1,
    Booked = Pending,
    Arrived = 2,
    Cancelled = 3,
    NoShow = 4
}

/// <summary>Where a reservation stands at a given moment (<see cref="ReservationTiming.PhaseOf"/>).</summary>
public enum ReservationPhase
{
    Waiting = 1,
    Locked = 2,
    Overdue = 3,
    Closed = 4
}
