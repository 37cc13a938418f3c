using Galvotec.Pos.Contracts.Promotions;

namespace Galvotec.Pos.Desktop.ViewModels.Promotions;

/// <summary>
/// Sepet özeti "uygulanan promosyonlar" listesindeki tek satır.
/// </summary>
public sealed record AppliedPromotionRow(
    Guid PromotionId,
    string Name,
    string Label,
    PromotionKind Kind,
    PromotionLevel Level,
    decimal Amount,
    int Applications,
    string AmountText,
    string Detail,
    bool IsBasket,
    bool HasGift,
    string CouponCode);
