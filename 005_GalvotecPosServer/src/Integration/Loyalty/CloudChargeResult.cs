namespace Galvotec.Pos.Server.Integration.Loyalty;

/// <summary>
/// Kasa-Cloud ödeme (charge) yanıtının mağaza-tarafı karşılığı: tutar,
/// kullanılan nakit/bonus, kazanılan puan/damga/yıldız, üye bilgisi ve
/// durum zaman damgaları.
/// </summary>
public sealed record CloudChargeResult(
    Guid Id,
    string Status,
    string Kind,
    decimal Amount,
    string? ReceiptNo,
    decimal CashUsed,
    decimal BonusUsed,
    decimal PointsEarned,
    int StampsEarned,
    string MemberDisplayName,
    decimal? RemainingBalance,
    decimal? RemainingPoints,
    DateTime CreatedAt,
    DateTime? ApprovalExpiresAt,
    DateTime? CompletedAt,
    DateTime? VoidedAt,
    string? RejectReason,
    decimal BonusEarned = 0m,
    int RewardsUnlocked = 0,
    string? LocationName = null,
    int StarsEarned = 0)
{
    /// <summary>
    /// Bu charge ile kazanılan toplam puan: PointsEarned + BonusEarned.
    /// </summary>
    public decimal TotalPointsEarned => PointsEarned + BonusEarned;

    /// <summary>
    /// Dışa dönük yıldız sayısı: StampsEarned ile StarsEarned'ün büyüğü.
    /// </summary>
    public int TotalStarsEarned => Math.Max(StampsEarned, StarsEarned);
}
