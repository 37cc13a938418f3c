/*
 * Defines local backup settings whose defaults come from BackupStandard, and BackupStandard.Apply
 * normalizes a settings object in place and returns it. BackupStateRecord holds the outcome of the
 * latest backup attempt. IBackupUploader is the cloud upload contract: Readiness is derived from
 * IsAvailable, and RetryPendingAsync does nothing unless an implementation overrides it.
 * NoOpBackupUploader reports itself unavailable and only logs a warning for each upload request.
 */
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Server.Services;

/// <summary>
/// Yerel yedek ayarları.
/// </summary>
public sealed class BackupSettingsRecord
{
    public bool Enabled { get; set; } = true;

    /// <summary>Günlük yedek saati, «HH:mm» biçiminde.</summary>
    public string DailyTime { get; set; } = BackupStandard.DailyTime;

    public bool AfterEndOfDay { get; set; } = true;

    public int KeepDaily { get; set; } = 14;
    public int KeepWeekly { get; set; } = 8;

    public string? ExternalDirectory { get; set; }

    public bool CloudUploadEnabled { get; set; }

    public string? CloudUploadUrl { get; set; }

    public int HealthWarningHours { get; set; } = BackupStandard.HealthWarningHours;

    public bool CloudUploadExplicit { get; set; }
}

public sealed record CloudBackupDefaults(string BaseUrl)
{
    /// <summary>
    /// Two built-in base URLs, both pointing at the local machine on port 8081.
    /// </summary>
    public static readonly IReadOnlyList<string> BuiltIn = ["http://localhost:8081", "http://127.0.0.1:8081"];
}

/// <summary>
/// Yedekleme standardı.
/// </summary>
public static class BackupStandard
{
    public const int KeepDaily = 14;
    public const int KeepWeekly = 8;
    public const int HealthWarningHours = 48;
    public const string DailyTime = "03:00";

    /// <summary>
    /// Standart ayarları uygular: yedekleme ve gün sonu yedeği hep açık, saklama süreleri
    /// sınırlar içinde, sağlık uyarı süresi sabit; geçersiz saat varsayılana döner.
    /// </summary>
    public static BackupSettingsRecord Apply(BackupSettingsRecord s)
    {
        // Both flags are forced on whatever the stored settings say, so they cannot be switched
        // off.
        s.Enabled = true;
        s.AfterEndOfDay = true;
        // Daily retention is clamped to 14..90: 3 becomes 14 and 120 becomes 90.
        s.KeepDaily = Math.Clamp(s.KeepDaily, KeepDaily, 90);
        // Weekly retention is clamped to 8..52, so 4 becomes 8.
        s.KeepWeekly = Math.Clamp(s.KeepWeekly, 8, 52);
        s.HealthWarningHours = HealthWarningHours;
        // The time must parse exactly as two-digit 24-hour "HH:mm" in the invariant culture; a
        // value such as "25:00" fails and is replaced by "03:00".
        if (!TimeOnly.TryParseExact(s.DailyTime, "HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _))
            s.DailyTime = DailyTime;
        return s;
    }
}

/// <summary>Son yedekleme durumu.</summary>
public sealed class BackupStateRecord
{
    public DateTimeOffset? LastSuccessAt { get; set; }
    public string? LastError { get; set; }
    public DateOnly? LastScheduledDate { get; set; }
    public DateTimeOffset? LastAttemptAt { get; set; }
    public DateTimeOffset? FirstSeenAt { get; set; }
    public bool? LastHealthy { get; set; }
}

/// <summary>
/// Yedek dosyalarını buluta yükleyen hizmet.
/// </summary>
public interface IBackupUploader
{
    bool IsAvailable { get; }

    System.Threading.Tasks.Task UploadAsync(string path, string fileName, string url, System.Threading.CancellationToken ct);

    /// <summary>
    /// Default member: NoOpBackupUploader has IsAvailable false, so it reports NotPaired.
    /// </summary>
    public CloudBackupReadiness Readiness =>
        IsAvailable ? CloudBackupReadiness.Ready : CloudBackupReadiness.NotPaired;

    /// <summary>
    /// Default member returns an already completed task, so pending uploads are not retried unless
    /// an implementation overrides it.
    /// </summary>
    public System.Threading.Tasks.Task RetryPendingAsync(string directory, string url, System.Threading.CancellationToken ct) =>
        System.Threading.Tasks.Task.CompletedTask;
}

/// <summary>
/// Bulut yüklemesi olmayan sürüm; yükleme isteğini yalnız uyarı olarak kaydeder.
/// </summary>
public sealed class NoOpBackupUploader : IBackupUploader
{
    private readonly ILogger<NoOpBackupUploader> logger;

    public NoOpBackupUploader(ILogger<NoOpBackupUploader> logger) => this.logger = logger;

    public bool IsAvailable => false;

    public System.Threading.Tasks.Task UploadAsync(string path, string fileName, string url, System.Threading.CancellationToken ct)
    {
        // Nothing is sent; the task is returned already completed so callers continue without
        // error.
        logger.LogWarning(AciklamaAciklanmak.zg(), fileName);
        return System.Threading.Tasks.Task.CompletedTask;
    }
}
