namespace Galvotec.Pos.Fiscal.Models;

/// <summary>
/// Fiş üzerinde bilgisi gönderilmesi istenen cari/müşteri verisi.
/// </summary>
public sealed record FiscalCustomer
{
    /// <summary>
    /// Vergi numarası veya TC kimlik numarası.
    /// </summary>
    public required string TaxId { get; init; }

    /// <summary>Müşteri adı / firma unvanı.</summary>
    public string? Name { get; init; }

    /// <summary>Vergi dairesi adı.</summary>
    public string? TaxOffice { get; init; }

    /// <summary>Adres bilgisi.</summary>
    public string? Address { get; init; }

    /// <summary>E-posta adresi.</summary>
    public string? Email { get; init; }

    /// <summary>Vergi numarası 10 hane ise kurumsal cari olarak değerlendirilir.</summary>
    public bool IsCompany => TaxId.Length == 10;
}
