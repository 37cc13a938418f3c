/*
 * Describes one backup file in a listing; FilesFileName is null when not given.
 */
namespace Galvotec.Pos.Contracts.Backup;

public sealed record BackupEntryDto(string FileName, long SizeBytes, DateTimeOffset CreatedAt,
    BackupKind Kind, BackupKeyKind KeyKind, bool InExternalDirectory, string? FilesFileName = null);
