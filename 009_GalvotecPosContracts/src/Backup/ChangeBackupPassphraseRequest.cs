using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Backup;

/// <summary>Yedek parolasını değiştir (POST /api/backup/passphrase).</summary>
public sealed record ChangeBackupPassphraseRequest : IValidatableObject
{
    /// <summary>Mevcut saklanan parola (kanıt). Henüz parola kurulmamış durumda boş bırakılabilir.</summary>
    [StringLength(128)]
    public string? CurrentPassphrase { get; init; }

    /// <summary>Yeni parola.</summary>
    [Required, StringLength(128, MinimumLength = 12)]
    public string NewPassphrase { get; init; } = string.Empty;

    /// <summary>Yeni parolanın tekrarı.</summary>
    [Required, StringLength(128)]
    public string ConfirmPassphrase { get; init; } = string.Empty;

    /// <summary>Parola ve onay tutarlı olmalı; yeni parola eskiyle aynı olamaz.</summary>
    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        // Ordinal comparison, so a confirmation differing only in letter case or culture-specific
        // equivalence is rejected; both results can be returned together.
        if (!string.Equals(NewPassphrase, ConfirmPassphrase, StringComparison.Ordinal))
            yield return new ValidationResult("Parola ve onayı aynı değil.", new[] { nameof(ConfirmPassphrase) });

        // The sameness check is skipped when no current passphrase is given, so a first-time setup
        // never fails it and nothing is compared against an empty value.
        if (!string.IsNullOrEmpty(CurrentPassphrase) &&
            string.Equals(NewPassphrase, CurrentPassphrase, StringComparison.Ordinal))
            yield return new ValidationResult("Yeni parola eskisiyle aynı olamaz.", new[] { nameof(NewPassphrase) });
    }
}
