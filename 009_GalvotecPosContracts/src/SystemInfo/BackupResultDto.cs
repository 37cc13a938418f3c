namespace Galvotec.Pos.Contracts.SystemInfo;

/// <summary>Yedek kopya sonucu — metadata, içerik değil.</summary>
public sealed record BackupResultDto(
    string FileName,
    long SizeBytes,
    DateTimeOffset CreatedAt,
    string Sha256);
