using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Core.Cash;

/// <summary>
/// Kasadaki para sayımının bir satırı — küpür ve adet.
/// </summary>
public sealed record CashCount(decimal Denomination, int Count)
{
    /// <summary>Bu satırın toplamı (kuruş yuvarlı).</summary>
    public decimal Amount => MoneyMath.Round(Denomination * Count);
}
