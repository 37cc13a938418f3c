namespace Galvotec.Pos.Contracts.Backup;

/// <summary>
/// Yedek içe aktarma sonucu: eklenen yedek kaydı ve varsa uyarı.
/// </summary>
public sealed record BackupImportResultDto(
    BackupEntryDto Entry,
    string? Warning)
{
    /// <summary>İçe aktarılan yedek max boyut (2GB).</summary>
    public const long MaxBytes = 2147483648L;
}
