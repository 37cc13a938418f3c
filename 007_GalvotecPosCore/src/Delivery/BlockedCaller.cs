using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Customers;

namespace Galvotec.Pos.Core.Delivery;

/// <summary>
/// Engelli arayan. Eklenme ya da son gözden geçirme anından 24 ay sonra yeniden gözden
/// geçirilmesi gerekir; gözden geçirme tarihi her okumada hesaplanır.
/// </summary>
public sealed class BlockedCaller : Entity
{
    /// <summary>Gözden geçirme aralığı — 24 ay.</summary>
    public const int ReviewMonths = 24;
    public const int ReasonMaxLength = 120;

    private BlockedCaller() { Phone = string.Empty; }

    public BlockedCaller(string phoneLookupHash, string? reason, DateTimeOffset now, Guid? byUserId)
    {
        if (string.IsNullOrWhiteSpace(phoneLookupHash))
            throw new DomainException("validation_failed");

        PhoneLookupHash = phoneLookupHash;
        // New entries match only by lookup hash; the plain phone is kept empty and only legacy
        // rows carry a value.
        Phone = string.Empty;
        Reason = OptionalText(reason, ReasonMaxLength);
        CreatedAt = now;
        CreatedByUserId = byUserId;
    }

    public string Phone { get; private set; }

    /// <summary>Telefonun arama hash'i — gelen aramayı engelli listesiyle eşleştirmek için kullanılır.</summary>
    public string PhoneLookupHash { get; private set; }
    public string? Reason { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }
    public Guid? CreatedByUserId { get; private set; }
    public DateTimeOffset? ReviewedAt { get; private set; }
    public Guid? ReviewedByUserId { get; private set; }
    /// <summary>Son gözden geçirilme anı — varsa o, yoksa ilk ekleme anı.</summary>
    public DateTimeOffset ReviewBase => ReviewedAt ?? CreatedAt;
    /// <summary>
    /// Computed on every read from ReviewedAt or CreatedAt, so a review pushes the due date 24
    /// months past the review moment, e.g. reviewed on 31 Mar gives 31 Mar two years on; AddMonths
    /// clamps day overflow to month end.
    /// </summary>
    public DateTimeOffset ReviewDueAt => ReviewBase.AddMonths(ReviewMonths);
    /// <summary>
    /// Due at exactly the due instant, not only after it.
    /// </summary>
    public bool IsReviewDue(DateTimeOffset now) => now >= ReviewDueAt;

    /// <summary>
    /// Eski düz telefon alanını temizler; bir değer temizlendiyse true döner.
    /// </summary>
    public bool ClearLegacyPhone()
    {
        if (Phone.Length == 0) return false;
        Phone = string.Empty;
        return true;
    }

    public void MarkReviewed(string? reason, DateTimeOffset now, Guid? byUserId)
    {
        // A null reason keeps the existing reason; an empty or blank one clears it through
        // OptionalText.
        if (reason != null) Reason = OptionalText(reason, ReasonMaxLength);
        ReviewedAt = now;
        ReviewedByUserId = byUserId;
    }
}
