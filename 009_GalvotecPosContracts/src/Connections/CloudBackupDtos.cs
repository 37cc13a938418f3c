using System;

namespace Galvotec.Pos.Contracts.Connections;

/// <summary>
/// Cloud backup status, reported alongside the base backup contract
/// (<see cref="Backup.BackupEntryDto"/>). The cloud upload leg has its own
/// flag next to the module flag.
/// </summary>
public sealed record CloudBackupStatusDto(
    bool ModuleEnabled,
    string ModuleName,
    bool IsTrial,
    bool UploadEnabled,
    string? CloudUrl,
    bool HasPassphrase,
    DateTimeOffset? LastLocalBackupAt,
    DateTimeOffset? LastUploadAt,
    string? LastUploadedFile,
    string? LastError,
    int PendingUploads,
    /// <summary>Backups carry an encrypted key bundle.</summary>
    bool KeysIncluded,
    RecoveryStatusDto Recovery,
    string Message,
    /// <summary>The lifecycle state the UI renders from.</summary>
    string State = "off",
    bool FreePlan = false);

/// <summary>Turn the cloud upload leg on / off.</summary>
public sealed record UpdateCloudBackupRequest
{
    /// <summary>
    /// Only this flag is settable here; the module itself is enabled elsewhere. On the status it
    /// appears as UploadEnabled, separate from ModuleEnabled, so a record with this set to true
    /// does not by itself make ModuleEnabled true. A default-constructed request has it false, so
    /// an empty body turns uploads off.
    /// </summary>
    public bool UploadEnabled { get; init; }
}

/// <summary>Result of on-demand cloud upload.</summary>
public sealed record CloudBackupUploadResultDto(
    Backup.BackupEntryDto Backup,
    bool Uploaded,
    string? Message);

/// <summary>
/// Cloud-bucket row: only what the object store itself tells us.
/// KeyKind is null for payloads without a key envelope.
/// </summary>
public sealed record CloudBackupItemDto(
    System.Guid Id,
    string FileName,
    long SizeBytes,
    DateTimeOffset CompletedAt,
    Backup.BackupKeyKind? KeyKind);
