namespace Galvotec.Update;

/// <summary>
/// Defaults: no channel or component restriction, no rollback or newer check, expiry checked
/// against the UTC time at construction.
/// </summary>
public sealed class ManifestVerifyOptions
{
    /// <summary>null ise kanal kısıtı uygulanmaz.</summary>
    public string? DeviceChannel { get; init; }

    /// <summary>Beklenen bileşen; null ise denetim kapalı.</summary>
    public string? Component { get; init; }

    /// <summary>Geri alma denetimi için bu tüketicinin daha önce gördüğü en
    /// yüksek manifest sürümü; eski manifestle SESSİZCE KALINMAZ — tehdit B3.</summary>
    public string? LastSeenVersion { get; init; }

    /// <summary>Mevcut kurulu sürüm (RequireNewer ile birlikte: mevcut
    /// sürümden yeni olmayan manifest reddedilir).</summary>
    public string? CurrentVersion { get; init; }

    /// <summary>
    /// Needs CurrentVersion too; with either one missing, no newer-version check is made.
    /// </summary>
    public bool RequireNewer { get; init; }

    /// <summary>Test edilebilirlik için enjekte edilebilir saat.</summary>
    public DateTimeOffset Now { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// When off, only the ReleasedAt/ExpiresAt ordering is still enforced.
    /// </summary>
    public bool CheckExpiry { get; init; } = true;
}
