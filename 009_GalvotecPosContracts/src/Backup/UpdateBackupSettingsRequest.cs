using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Backup;

/// <summary>
/// Yönetici yedekleme ayarlarını günceller (PUT /api/backup/settings). Passphrase boş gönderilirse
/// mevcut parola korunur.
/// </summary>
public sealed record UpdateBackupSettingsRequest
{
    /// <summary>Yedekleme etkin mi.</summary>
    public bool Enabled { get; init; } = true;

    /// <summary>HH:mm formatında günlük tetik saati.</summary>
    [Required, RegularExpression("^([01][0-9]|2[0-3]):[0-5][0-9]$")]
    public string DailyTime { get; init; } = "03:00";

    /// <summary>Gün sonundan sonra da yedek al.</summary>
    public bool AfterEndOfDay { get; init; } = true;

    /// <summary>Kaç günlük yedek tutulacak (1-90).</summary>
    [Range(1, 90)]
    public int KeepDaily { get; init; } = 14;

    /// <summary>Kaç haftalık yedek tutulacak (0-52).</summary>
    [Range(0, 52)]
    public int KeepWeekly { get; init; } = 8;

    /// <summary>İkincil klasöre de kopya (opsiyonel UNC veya yerel yol, max 260 karakter).</summary>
    [StringLength(260)]
    public string? ExternalDirectory { get; init; }

    /// <summary>Bulut kopyası etkin mi.</summary>
    public bool CloudUploadEnabled { get; init; }

    /// <summary>Bulut endpoint'i HTTPS ile başlamalı.</summary>
    [StringLength(300), RegularExpression("^https://.+")]
    public string? CloudUploadUrl { get; init; }

    /// <summary>Yedek parolası (boşsa mevcut saklanan parola korunur).</summary>
    [StringLength(128)]
    public string? Passphrase { get; init; }

    /// <summary>Son başarılı yedekten kaç saat sonra uyarı gösterilecek (12-168 saat).</summary>
    [Range(12, 168)]
    public int HealthWarningHours { get; init; } = 48;
}
