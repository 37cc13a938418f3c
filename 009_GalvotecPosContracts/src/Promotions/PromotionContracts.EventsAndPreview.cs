/// <summary>
/// Promosyon motoru contract'ları — küçük event endpoint'leri + preview.
/// </summary>
using System.ComponentModel.DataAnnotations;
using Galvotec.Pos.Contracts.Common;

namespace Galvotec.Pos.Contracts.Promotions;

/// <summary>
/// Reason must be 2 to 200 characters, so a blank or one-letter reason is rejected.
/// </summary>
public sealed record SuppressPromotionRequest
{
    /// <summary>Durdurma gerekçesi (kayıt için zorunlu).</summary>
    [Required, StringLength(200, MinimumLength = 2)]
    public string Reason { get; init; } = string.Empty;
}

public sealed record StaffDiscountRequest
{
    /// <summary>Sipariş sahibi personelin UserId'si.</summary>
    [NotEmptyGuid] public Guid StaffUserId { get; init; }
}

public sealed record LoyaltyMemberPromotionRequest
{
    /// <summary>Müşteri kartındaki QR/NFC token'ı.</summary>
    [Required, StringLength(512, MinimumLength = 8)]
    public string QrToken { get; init; } = string.Empty;
}

/// <summary>Preview için kalem girdisi.</summary>
public sealed record PromotionPreviewLine
{
    /// <summary>
    /// NotEmptyGuid rejects an all-zero product id, which a plain Guid would otherwise default to.
    /// </summary>
    [NotEmptyGuid] public Guid ProductId { get; init; }
    public Guid? PortionId { get; init; }
    /// <summary>
    /// Quantity must lie between 0.001 and 9999, so fractional amounts such as 0.5 are accepted but
    /// zero is rejected; it defaults to 1 when omitted.
    /// </summary>
    [Range(0.001, 9999)] public decimal Quantity { get; init; } = 1m;
    /// <summary>
    /// UnitPrice is optional; when a value is given it must lie between 0 and 1,000,000, so zero is
    /// allowed.
    /// </summary>
    [Range(0, 1_000_000)] public decimal? UnitPrice { get; init; }
    public DateTimeOffset? AddedAt { get; init; }
}

/// <summary>
/// Backoffice "Deneme Ekranı" isteği. Gerçek sipariş açılmaz; kurallar değerlendirilir.
/// </summary>
public sealed record PromotionPreviewRequest
{
    /// <summary>
    /// A trial run needs at least one line and accepts at most 100, so an empty list fails
    /// validation.
    /// </summary>
    [Required, MinLength(1), MaxLength(100)]
    public List<PromotionPreviewLine> Lines { get; init; } = new();

    public OrderType OrderType { get; init; } = OrderType.TakeAway;
    public DateTimeOffset? At { get; init; }
    /// <summary>
    /// At most 32 characters; null means no coupon is applied.
    /// </summary>
    [StringLength(32)] public string? CouponCode { get; init; }
    public bool Staff { get; init; }
    public bool LoyaltyMember { get; init; }
    public bool Customer { get; init; }
    [Range(0, 100000)] public int CustomerPreviousOrders { get; init; }

    /// <summary>
    /// Kaydedilmemiş bir taslak kampanya (UI'nin önizlemede gözlemlediği alan).
    /// Null ise yalnız kayıtlı kurallar değerlendirilir.
    /// </summary>
    public PromotionDefinitionDto? Draft { get; init; }

    /// <summary>
    /// true: yalnız <see cref="Draft"/> değerlendirilir (kaydedilmemiş koşulların
    /// gerçek aktif sipariş etkisiyle kural sıralamasına karışmaması için).
    /// false (varsayılan): mevcut davranış — kayıtlı kurallar + varsa draft.
    /// </summary>
    public bool OnlyDraft { get; init; }
}

/// <summary>
/// Önizleme sonucundaki bir satırın özeti.
/// </summary>
public sealed record PreviewLineDto(
    Guid LineId,
    string ProductName,
    decimal Quantity,
    decimal UnitPrice,
    decimal Gross,
    decimal Discount,
    decimal Total,
    string Label,
    decimal GiftQuantity);
