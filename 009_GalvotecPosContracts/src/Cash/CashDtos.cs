namespace Galvotec.Pos.Contracts.Cash;

/// <summary>
/// Para çekme akışıyla ilgili sözleşme (POS_CASH_WITHDRAWAL_TZ.md §3).
/// </summary>
public enum CashMovementPurpose
{
    /// <summary>Vardiya sırasında kasadan alınan para.</summary>
    Withdrawal = 1,
    /// <summary>
    /// Every value here starts at 1, so a zero purpose names no member.
    /// </summary>
    WithdrawalReturn = 2,
    /// <summary>Mal sahibinin aldığı para.</summary>
    OwnerDraw = 3,
    OwnerDrawReversal = 4
}

/// <summary>Para çekme defteri kaydının durumu.</summary>
public enum CashWithdrawalState
{
    Open = 1,
    Closed = 2
}

/// <summary>
/// Mal sahibinin para giriş/çıkış akışındaki hesabın türü (POS_CASH_WITHDRAWAL_TZ.md §8-G5: Banka/Kasa/Diğer).
/// </summary>
public enum OwnerAccountKind
{
    /// <summary>
    /// This also starts at 1, so a zero kind names no account type.
    /// </summary>
    Bank = 1,
    Cash = 2,
    Other = 3
}
