using System.Text.Json.Serialization;

namespace Galvotec.Pos.Fiscal.Vendors.Token;

/// <summary>
/// Token'ın sepet sonucu (köprüde serialIn tip 3, bulutta GET /basket "sale" nesnesi).
/// Status 0 başarıdır. Kodun okuduğu alanlar yazıldı; alan adları sepet modelinin adlandırmasını izler.
/// </summary>
public sealed record TokenSaleResult
{
    [JsonPropertyName("basketID")]
    public string? BasketId { get; init; }

    [JsonPropertyName("status")]
    public int Status { get; init; }

    [JsonPropertyName("message")]
    public string? Message { get; init; }

    [JsonPropertyName("receiptNo")]
    public int? ReceiptNo { get; init; }

    [JsonPropertyName("zNo")]
    public int? ZNo { get; init; }

    [JsonPropertyName("documentNo")]
    public string? DocumentNo { get; init; }

    [JsonPropertyName("authCode")]
    public string? AuthCode { get; init; }
}

/// <summary>Token'ın mali bilgisi (getFiscalInfo / mali parametreler): cihazdaki bölümler.</summary>
public sealed record TokenFiscalInfo
{
    [JsonPropertyName("sections")]
    public IReadOnlyList<TokenSection>? Sections { get; init; }
}

/// <summary>Cihazda tanımlı bölüm ve KDV oranı.</summary>
public sealed record TokenSection
{
    [JsonPropertyName("sectionNo")]
    public int SectionNo { get; init; }

    [JsonPropertyName("taxPercent")]
    public int TaxPercent { get; init; }
}
