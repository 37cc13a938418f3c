using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Backup;

/// <summary>
/// "Şimdi Yedekle" eylemi. Şifreli yedek istenirse Password dolar, normal yedek için null.
/// </summary>
public sealed record CreateBackupNowRequest
{
    /// <summary>Şifreli yedek istiyorsan parola. Boş/null = ham kopya.</summary>
    [StringLength(128, MinimumLength = 8)] public string? Password { get; init; }
}
