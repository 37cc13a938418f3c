/*
 * Carries backup integrity state: a suspicious flag with its time and reasons, the last sound
 * backup, and optional recovery details.
 */
namespace Galvotec.Pos.Contracts.Backup;

/// <summary>
/// The recovery fields and Notice default to null, so callers can omit them.
/// </summary>
public sealed record BackupIntegrityDto(
    bool Suspicious,
    DateTimeOffset? SuspiciousAt,
    DateTimeOffset? LastSoundAt,
    string? LastSoundFile,
    IReadOnlyList<string> Reasons,
    string? Message,
    string? RecoveryState = null,
    DateTimeOffset? RecoveryBackupAt = null,
    DateTimeOffset? RestoredAt = null,
    string? RecoveryMessage = null,
    string? Notice = null);
