/*
 * Carries backup schedule, retention and destination settings together with last-run health state.
 */
namespace Galvotec.Pos.Contracts.Backup;

public sealed record BackupSettingsDto(bool Enabled, string DailyTime, bool AfterEndOfDay, int KeepDaily,
    int KeepWeekly, string? ExternalDirectory, bool CloudUploadEnabled, string? CloudUploadUrl,
    bool HasPassphrase, int HealthWarningHours, DateTimeOffset? LastSuccessAt, string? LastError,
    bool Healthy, string? LocalDirectory);
