using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Security;

namespace Galvotec.Pos.Core.Promotions;

/// <summary>
/// Kupon kodu — bir kampanyaya bağlanan kod. Bir <c>Promotion</c>'a birden
/// çok kod bağlanabilir; her kodun kendi kullanım sayacı, geçerlilik aralığı
/// ve aktiflik bayrağı vardır.
/// </summary>
public sealed class PromotionCoupon : Common.Entity
{
    public const int MaxCodeLength = 32;

    // EF Core varlık oluşturma için.
    private PromotionCoupon()
    {
        Code = string.Empty;
        CreatedByName = string.Empty;
    }

    public PromotionCoupon(
        Guid promotionId,
        string code,
        int? maxUses,
        DateOnly? validFrom,
        DateOnly? validTo,
        string? batchLabel,
        OpContext ctx)
    {
        ctx.Require(Permission.ManageCampaigns);

        PromotionId = promotionId;
        // The code is normalized before validation, so " abcd " is stored as "ABCD".
        Code = Normalize(code);
        if (!IsValidCode(Code))
        {
            throw new Common.DomainException("promotion_coupon_invalid", code);
        }

        // Null means unlimited uses; zero and negative values are rejected.
        if (maxUses is < 1)
        {
            throw new Common.DomainException("validation_failed");
        }

        // A one-day window (ValidFrom equal to ValidTo) is allowed. An open end on either side is
        // unbounded.
        if (validFrom.HasValue && validTo.HasValue && validTo.Value < validFrom.Value)
        {
            throw new Common.DomainException("validation_failed");
        }

        MaxUses = maxUses;
        ValidFrom = validFrom;
        ValidTo = validTo;
        BatchLabel = OptionalText(batchLabel, 60);
        IsActive = true;
        CreatedAt = ctx.Now;
        CreatedByName = ctx.UserName;
    }

    public Guid PromotionId { get; private set; }

    /// <summary>Büyük harfli, boşluksuz kod. Bkz. <see cref="CouponCodeGenerator"/>.</summary>
    public string Code { get; private set; }

    /// <summary>Boşsa sınırsız kullanım.</summary>
    public int? MaxUses { get; private set; }

    /// <summary>Kullanım sayacı.</summary>
    public int UsedCount { get; private set; }

    public DateOnly? ValidFrom { get; private set; }
    public DateOnly? ValidTo { get; private set; }
    public bool IsActive { get; private set; }

    /// <summary>Hangi dağıtım/tanıtım partisi; yalnız bilgi amaçlı.</summary>
    public string? BatchLabel { get; private set; }

    public DateTimeOffset CreatedAt { get; private set; }
    public string CreatedByName { get; private set; }

    public int? RemainingUses => MaxUses is null
        ? null
        : Math.Max(0, MaxUses.Value - UsedCount);

    public static string Normalize(string? code) => (code ?? string.Empty).Trim().ToUpperInvariant();

    public static bool IsValidCode(string code) =>
        code.Length is >= 4 and <= MaxCodeLength
        && code.All(c => char.IsAsciiLetterUpper(c) || char.IsAsciiDigit(c) || c == '-');

    /// <summary>Kod aktif ve verilen iş günü geçerlilik aralığında mı?</summary>
    public bool IsUsableOn(DateOnly businessDate)
    {
        if (!IsActive)
        {
            return false;
        }

        if (ValidFrom.HasValue && businessDate < ValidFrom.Value)
        {
            return false;
        }

        // Both ends are inclusive.
        return !ValidTo.HasValue || businessDate <= ValidTo.Value;
    }

    public void SetActive(bool active, OpContext ctx)
    {
        ctx.Require(Permission.ManageCampaigns);
        // Unlike Promotion.SetActive, this does not check archival and does not record the change
        // time.
        IsActive = active;
    }

    /// <summary>Kullanım sayacını bir artırır: siparişe bağlanan kod bir kullanım ayırır.</summary>
    public void Use() => UsedCount++;

    /// <summary>Kullanım sayacını bir azaltır (sıfırın altına inmez).</summary>
    public void ReleaseUse()
    {
        if (UsedCount > 0)
        {
            UsedCount--;
        }
    }
}
