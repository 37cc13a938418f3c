using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Fiscal;

/// <summary>
/// Adisyon kapatma ekrani fatura seciminde gonderilen alici bilgileri. Nakit
/// standart adisyon disinda bir dokuman istemiyorsa body'nin tamami bos
/// gonderilebilir; her seyin null/varsayilan olmasi bunu destekler. Fatura
/// secildiginde VKN veya TCKN ile alici adi zorunlu olur.
/// </summary>
public sealed record FiscalDocumentRequest : IValidatableObject
{
    /// <summary>Tur secilmediyse (Default) hicbir dokuman uretilmez, standart adisyon dokumu yetinlidir.</summary>
    [EnumDataType(typeof(FiscalDocumentType))]
    public FiscalDocumentType DocumentType { get; init; } = FiscalDocumentType.Default;

    /// <summary>VKN (10 hane) ya da TCKN (11 hane).</summary>
    [RegularExpression(@"^[0-9]{10,11}$")]
    public string? BuyerTaxId { get; init; }

    /// <summary>
    /// These fields only limit length or format when given; requiring them depends on the document
    /// type in Validate.
    /// </summary>
    [StringLength(150)] public string? BuyerName { get; init; }
    [StringLength(60)] public string? BuyerTaxOffice { get; init; }
    [StringLength(500)] public string? BuyerAddress { get; init; }
    [StringLength(150)][EmailAddress] public string? BuyerEmail { get; init; }

    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        // With the Default type no document is produced, so an empty body passes and buyer fields
        // are not checked.
        if (DocumentType == FiscalDocumentType.Default) yield break;
        // Both checks run independently, so a request missing tax number and name returns two
        // results, each tied to its own member.
        if (string.IsNullOrWhiteSpace(BuyerTaxId))
        {
            yield return new ValidationResult("Fatura için VKN (10) ya da TCKN (11) zorunludur.", [nameof(BuyerTaxId)]);
        }
        if (string.IsNullOrWhiteSpace(BuyerName))
        {
            yield return new ValidationResult("Fatura için alıcı adı / unvanı zorunludur.", [nameof(BuyerName)]);
        }
    }
}
