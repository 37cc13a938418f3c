namespace Galvotec.Pos.Core.Cash;

/// <summary>
/// Kasa hareketinin kaynağı (RefId neyi gösterir). Manual is 0, the value movements stored before
/// the column existed read as.
/// </summary>
public enum CashMovementKind
{
    Manual = 0,
    LoyaltyTopUp = 1,
    ReservationDeposit = 2,
    FiscalCancelRefund = 3
}
