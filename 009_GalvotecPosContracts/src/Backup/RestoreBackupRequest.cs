using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Backup;

/// <summary>
/// Bir yedekten GERİ DÖNÜŞ. `Confirm=true` yazılmadan çalışmaz (yanlış tuşla kasanın silinmesini önler).
/// Şifreli yedek için <c>Password</c> doldurulur.
/// </summary>
public sealed record RestoreBackupRequest
{
    /// <summary>Geri dönülecek yedeğin dosya adı (BackupEntryDto.FileName).</summary>
    [Required, StringLength(120, MinimumLength = 10)]
    public string FileName { get; init; } = string.Empty;

    /// <summary>Şifreli yedek ise parola. Normal yedek için null/boş.</summary>
    [StringLength(128)]
    public string? Password { get; init; }

    /// <summary>
    /// Güvenlik onayı — operatörün UI'da "Evet, geri dön" tikine basması. False ise iş reddedilir.
    /// </summary>
    public bool Confirm { get; init; }
}
