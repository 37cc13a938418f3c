using Galvotec.Pos.Fiscal.Models;

namespace Galvotec.Pos.Fiscal;

/// <summary>Z sayacı ve alındığı an.</summary>
public sealed record FiscalZBaseline(int? ZNo, DateTimeOffset? TakenAt);

/// <summary>İptal isteğinin sonucu.</summary>
public sealed record FiscalAbortResult(bool Requested, string Message);

/// <summary>
/// Kayıtta bulunan bekleyen POS satışı.
/// </summary>
public sealed record FiscalPendingSale
{
    public string? SaleNumber { get; init; }
    public string? OrderNo { get; init; }
    public decimal Total { get; init; }
    /// <summary>
    /// Null means no remaining amount was recorded, which is not the same as zero.
    /// </summary>
    public decimal? Remaining { get; init; }
    public int? RawStatus { get; init; }
    /// <summary>Ödemenin alınıp alınmadığı.</summary>
    public bool PaymentTaken { get; init; }
    /// <summary>
    /// Set when the sale came from Lokmo.
    /// </summary>
    public bool FromLokmo { get; init; }
    public IReadOnlyList<string> Items { get; init; } = [];
}
