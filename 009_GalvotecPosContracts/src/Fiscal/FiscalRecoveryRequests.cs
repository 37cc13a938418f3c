using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Fiscal;

/// <summary>
/// Fiscal_Recovery queue cözüm aksiyonu.
/// </summary>
public enum FiscalRecoveryAction
{
    /// <summary>
    /// CardRefunded is the default Action for a recovery request that omits it.
    /// </summary>
    CardRefunded,
    VoidRecorded,
    Dismissed,
}

/// <summary>
/// Note is required and must be 2 to 200 characters, so a request with a blank or one-letter note
/// fails validation. ReceiptNo stays optional even for VoidRecorded, and only its length is
/// checked.
/// </summary>
public sealed record ResolveFiscalRecoveryRequest
{
    /// <summary>
    /// "Kart iadesi yapıldı" / "İptal kaydedildi" / "Manuel düzelt — kaldır" branchleri.
    /// </summary>
    [EnumDataType(typeof(FiscalRecoveryAction))]
    public FiscalRecoveryAction Action { get; init; } = FiscalRecoveryAction.CardRefunded;

    /// <summary>
    /// İptal kaydedildiyse fiş no.
    /// </summary>
    [StringLength(50)]
    public string? ReceiptNo { get; init; }

    /// <summary>
    /// Operatör notu.
    /// </summary>
    [Required]
    [StringLength(200, MinimumLength = 2)]
    public string Note { get; init; } = string.Empty;
}

/// <summary>
/// Fiscal_Open zombie fiş temizliği.
/// </summary>
public enum OpenReceiptAction
{
    /// <summary>
    /// Void is the default Action. Because [EnumDataType] rejects values outside these members, a
    /// request with no explicit action voids the open receipt.
    /// </summary>
    Void,
    Close,
}

public sealed record ResolveOpenReceiptRequest
{
    /// <summary>
    /// "İptal Et" / "Ödeme Al".
    /// </summary>
    [EnumDataType(typeof(OpenReceiptAction))]
    public OpenReceiptAction Action { get; init; } = OpenReceiptAction.Void;

    /// <summary>
    /// Operatör notu.
    /// </summary>
    [Required]
    [StringLength(200, MinimumLength = 2)]
    public string Note { get; init; } = string.Empty;
}

/// <summary>
/// Açık fiş kontrolünün sonucu — operatöre gösterilecek mesaj ve varsa fiş no.
/// </summary>
public sealed record OpenReceiptResolutionDto(
    bool WasOpen,
    string Message,
    string? ReceiptNo);
