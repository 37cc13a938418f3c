namespace Galvotec.Pos.Core.Floor;

public enum ReservationStatus
{
    Booked = 1,
    Arrived = 2,
    Cancelled = 3,
    NoShow = 4
}

/// <summary>Rezervasyonun an'a göre evresi (<see cref="ReservationRules.PhaseOf"/>); saklanmaz.</summary>
public enum ReservationPhase
{
    Waiting = 1,
    Locked = 2,
    Overdue = 3,
    Closed = 4
}

/// <summary>
/// Masanın saat ücreti modu. Inherit is 0, so a table with no setting follows its area.
/// </summary>
public enum TableTimeChargeMode
{
    Inherit = 0,
    Off = 1,
    Custom = 2
}

/// <summary>Ön sipariş kaporasının alındığı yol.</summary>
public enum DepositMethod
{
    Cash = 1
}
