namespace Galvotec.Pos.Desktop.ViewModels.Promotions;

/// <summary>
/// Sepet ekranında satırın üzerine basılan promosyon rozeti.
/// </summary>
public sealed record LinePromotionBadge(
    Guid LineId,
    string Text,
    decimal Amount,
    bool IsGift,
    bool AddedByPromotion);
