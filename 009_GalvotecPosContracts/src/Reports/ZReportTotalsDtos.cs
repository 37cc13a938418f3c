using System.Text.Json.Serialization;

namespace Galvotec.Pos.Contracts.Reports;

/// <summary>Per-tax-rate sales summary — VAT gross / VAT / net.</summary>
public sealed record TaxRateTotalDto(
    decimal RatePercent, // KDV oranı
    decimal GrossAmount, // KDV dahil toplam
    decimal NetAmount, // brüt - KDV
    decimal TaxAmount); // KDV tutarı

/// <summary>Per-order-type sales breakdown.</summary>
public sealed record OrderTypeTotalDto(
    OrderType Type,
    int OrderCount,
    decimal Amount);

/// <summary>
/// Per-product totals.
/// <para>
/// Optional <see cref="ProductSalesCellDto"/> per-product breakdown in <c>Cells</c>.
/// </para>
/// </summary>
public sealed record ProductSalesLineDto(
    Guid ProductId,
    string ProductName,
    decimal Quantity,
    decimal Amount,
    decimal CompQuantity,
    decimal VoidedQuantity = 0m,
    Guid? CategoryId = null,
    string? CategoryName = null,
    IReadOnlyList<ProductSalesCellDto>? Cells = null)
{
    /// <summary>
    /// Paid (non-complimentary) portion of the sold quantity. Differs from the raw
    /// <see cref="Quantity"/> total which counts comps too.
    /// </summary>
    [JsonIgnore]
    public decimal PaidQuantity => Quantity - CompQuantity;
}

/// <summary>Per-user sales aggregation — orders + amount + guests served.</summary>
public sealed record UserSalesLineDto(
    Guid UserId,
    string UserName,
    int OrderCount,
    decimal Amount,
    int GuestCount);

/// <summary>
/// Per-void receipt line.
/// <para>
/// <see cref="VoidedAt"/> is nullable.
/// </para>
/// </summary>
public sealed record VoidLineDto(
    int OrderNo,
    string ProductName,
    decimal Quantity,
    decimal Amount,
    string Reason,
    string VoidedBy,
    Guid? ApprovedByUserId,
    DateTimeOffset? VoidedAt,
    bool WasSentToKitchen);
