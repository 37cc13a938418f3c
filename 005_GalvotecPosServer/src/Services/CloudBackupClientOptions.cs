namespace Galvotec.Pos.Server.Services;

public sealed class CloudBackupClientOptions
{
    // Defaults: 8 MiB chunks, 3 retries, 120 s timeout, 10 pending backups.
    public const string Section = "CloudBackup";

    /// <summary>
    /// 8 * 1024 * 1024 = 8,388,608 bytes per chunk; being an int, it stays below 2 GiB.
    /// </summary>
    public int ChunkSizeBytes { get; set; } = 8 * 1024 * 1024;
    public int ChunkRetries { get; set; } = 3;
    public int TimeoutSeconds { get; set; } = 120;
    public int MaxPending { get; set; } = 10;
}
