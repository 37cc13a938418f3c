namespace Galvotec.Pos.Licensing;

/// <summary>
/// Faz + POS'a gösterilecek bilgi. Banner + Settings'te "Abonelik: <b>{Kalan}</b> gün" alanı
/// bunu okur.
/// </summary>
public sealed record SubscriptionPhaseInfo(
    SubscriptionPhase Phase,
    DateTime? ExpiresAt,
    DateTime? GraceEndsAt,
    int DaysLeft,
    bool IsTrial,
    string Message);
