/*
 * Presents one backup entry as display text (local time, size, kind, key type); localized lookups
 * fall back to the enum name when no resource exists.
 */
using Galvotec.Pos.Contracts.Backup;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>Yedek ekranının listesinde tek satır — sunucu DTO'sunu okunur
/// metin haline çevirir (tarih, boyut, tür).</summary>
public sealed record BackupRow(BackupEntryDto Dto)
{
    /// <summary>
    /// Converted to local time before formatting.
    /// </summary>
    public string When => Dto.CreatedAt.ToLocalTime()
        .ToString("dd.MM.yyyy HH:mm", Money.Turkish);

    public string Size => BackupTexts.Size(Dto.SizeBytes);

    /// <summary>
    /// The resource key is "BackupKind_" followed by the enum name.
    /// </summary>
    public string KindText => Strings.ResourceManager.GetString(
        "BackupKind_" + Dto.Kind, Strings.Culture) ?? Dto.Kind.ToString();

    public string KeyText => Strings.ResourceManager.GetString(
        "BackupKeyKind_" + Dto.KeyKind, Strings.Culture) ?? Dto.KeyKind.ToString();

    /// <summary>Özel anahtarlı yedekte şifre gerekir.</summary>
    public bool NeedsPassword => Dto.KeyKind == BackupKeyKind.Password;

    /// <summary>
    /// Shows only whether FilesFileName is set.
    /// </summary>
    public string FilesText => Dto.FilesFileName is null ? "Yok" : "Var";
}
