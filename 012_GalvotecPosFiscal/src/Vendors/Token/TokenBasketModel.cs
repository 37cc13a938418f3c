/*
 * Immutable records that define the JSON shape of a basket sent to or read from the Token vendor,
 * with TokenBasket as the root holding line items, payments, customer data and a basket-level
 * TokenAdjust. Each JsonPropertyName attribute pins the exact wire name (for example "basketID"),
 * so renaming a C# property does not change the JSON.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace Galvotec.Pos.Fiscal.Vendors.Token;

public sealed record TokenBasket
{
    /// <summary>
    /// Because this is required, System.Text.Json deserialization fails when "basketID" is missing.
    /// </summary>
    [JsonPropertyName("basketID")]
    public required string BasketId { get; init; }

    [JsonPropertyName("documentType")]
    public int DocumentType { get; init; }

    [JsonPropertyName("createInvoice")]
    public bool CreateInvoice { get; init; }

    [JsonPropertyName("isVoid")]
    public bool IsVoid { get; init; }

    /// <summary>
    /// Record equality compares these lists by reference, so two baskets holding equal items in
    /// different list instances are unequal.
    /// </summary>
    [JsonPropertyName("items")]
    public IReadOnlyList<TokenItem>? Items { get; init; }

    [JsonPropertyName("paymentItems")]
    public IReadOnlyList<TokenPaymentItem>? PaymentItems { get; init; }

    [JsonPropertyName("customerInfo")]
    public TokenCustomerInfo? CustomerInfo { get; init; }

    [JsonPropertyName("adjust")]
    public TokenAdjust? Adjust { get; init; }

    [JsonPropertyName("note")]
    public string? Note { get; init; }

    /// <summary>
    /// Nullable amounts let an absent JSON field read back as null rather than zero.
    /// </summary>
    [JsonPropertyName("taxFreeAmount")]
    public long? TaxFreeAmount { get; init; }

    [JsonPropertyName("checkNumber")]
    public long? CheckNumber { get; init; }

    [JsonPropertyName("title")]
    public string? Title { get; init; }
}

public sealed record TokenItem
{
    /// <summary>
    /// Like BasketId, a missing "name" makes deserialization throw.
    /// </summary>
    [JsonPropertyName("name")]
    public required string Name { get; init; }

    [JsonPropertyName("price")]
    public long Price { get; init; }

    [JsonPropertyName("sectionNo")]
    public int SectionNo { get; init; }

    [JsonPropertyName("taxPercent")]
    public int TaxPercent { get; init; }

    [JsonPropertyName("quantity")]
    public long Quantity { get; init; }

    [JsonPropertyName("unit")]
    public string? Unit { get; init; }

    [JsonPropertyName("barcode")]
    public string? Barcode { get; init; }

    [JsonPropertyName("adjust")]
    public TokenAdjust? Adjust { get; init; }
}

/// <summary>
/// The same adjustment shape serves a whole basket or a single item.
/// </summary>
public sealed record TokenAdjust
{
    [JsonPropertyName("description")]
    public string? Description { get; init; }

    [JsonPropertyName("discountOrSurcharge")]
    public int DiscountOrSurcharge { get; init; }

    [JsonPropertyName("type")]
    public int Type { get; init; }

    /// <summary>
    /// Value and TotalValue stay null unless set.
    /// </summary>
    [JsonPropertyName("value")]
    public long? Value { get; init; }

    [JsonPropertyName("totalValue")]
    public long? TotalValue { get; init; }
}

/// <summary>
/// Amounts are whole numbers, so fractional values cannot be carried.
/// </summary>
public sealed record TokenPaymentItem
{
    [JsonPropertyName("amount")]
    public long Amount { get; init; }

    [JsonPropertyName("type")]
    public int Type { get; init; }

    [JsonPropertyName("operatorId")]
    public int? OperatorId { get; init; }

    [JsonPropertyName("description")]
    public string? Description { get; init; }
}

/// <summary>
/// Every customer field is optional.
/// </summary>
public sealed record TokenCustomerInfo
{
    [JsonPropertyName("taxID")]
    public string? TaxId { get; init; }

    [JsonPropertyName("name")]
    public string? Name { get; init; }

    [JsonPropertyName("taxScheme")]
    public string? TaxScheme { get; init; }

    [JsonPropertyName("email")]
    public string? Email { get; init; }

    [JsonPropertyName("street")]
    public string? Street { get; init; }
}
