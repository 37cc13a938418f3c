namespace Galvotec.Pos.Contracts.Licensing;

/// <summary>
/// Lisans yenileme durumu payload'u. Status / LockState alanları
/// aşağıdaki string sabitlerinden birini taşır.
/// </summary>
public sealed record LicenseRenewalDto(
    string? Status = null,
    DateTime? RenewsAt = null,
    string? LockState = null,
    string? DealerName = null,
    string? DealerPhone = null)
{
    /// <summary>
    /// The Status field carries one of these four values, or null when no status is sent.
    /// </summary>
    public const string StatusActive = "active";
    public const string StatusRenewalDue = "renewal_due";
    public const string StatusRenewalExpired = "renewal_expired";
    public const string StatusDemo = "demo";

    /// <summary>
    /// The LockState field carries one of these two values. A value of sales_locked marks sales as
    /// locked.
    /// </summary>
    public const string LockNone = "none";
    public const string LockSalesLocked = "sales_locked";
}
