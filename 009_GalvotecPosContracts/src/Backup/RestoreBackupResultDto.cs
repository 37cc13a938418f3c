namespace Galvotec.Pos.Contracts.Backup;

/// <summary>Geri dönüş sonucu: kaynak yedek, alınan güvenlik yedeği, zaman ve geri yüklenen dosyalar.</summary>
public sealed record RestoreBackupResultDto(
    string RestoredFrom,
    string SafetyBackup,
    DateTimeOffset At,
    string Message,
    int FilesRestored = 0,
    string? FilesNote = null);
