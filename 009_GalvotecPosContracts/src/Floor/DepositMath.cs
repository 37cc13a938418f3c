namespace Galvotec.Pos.Contracts.Floor;

/// <summary>
/// Kapora, ödeme sırasında hesap bakiyesinden düşülür.
/// </summary>
public static class DepositMath
{
    /// <summary>Hesaptan düşülecek kapora tutarı (kalan kapora ile bakiyenin küçüğü).</summary>
    public static decimal PendingOnBill(decimal remainingDeposit, decimal balance) =>
        remainingDeposit <= 0 || balance <= 0
            ? 0m
            : Math.Min(remainingDeposit, balance);
}
