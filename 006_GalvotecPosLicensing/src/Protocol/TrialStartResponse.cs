namespace Galvotec.Pos.Licensing.Protocol;

/// <summary>
/// Reply to a trial start; string members default to empty so a missing field never reads as null.
/// </summary>
public sealed record TrialStartResponse
{
    /// <summary>Uygulamanın sonradan görüntülediği trial referansı.</summary>
    public Guid TrialId { get; init; }

    /// <summary>Düz format anahtar — kullanıcı aktivasyona geçince doğrudan girilir.</summary>
    public string LicenseKey { get; init; } = string.Empty;

    /// <summary>Backend'in ayırdığı SERIAL.</summary>
    public string Serial { get; init; } = string.Empty;

    /// <summary>Sertifikanın mutlak bitiş anı (UTC).</summary>
    public DateTime ExpiresAt { get; init; }

    /// <summary>Sertifikanın geçerlilik süresi.</summary>
    public int Days { get; init; }

    /// <summary>Satış / ödeme sayfası.</summary>
    public string? PurchaseUrl { get; init; }
}
