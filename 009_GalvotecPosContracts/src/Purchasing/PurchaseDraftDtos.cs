using System.ComponentModel.DataAnnotations;
using Galvotec.Pos.Contracts.Common;
using Galvotec.Pos.Contracts.Inventory;

namespace Galvotec.Pos.Contracts.Purchasing;

/// <summary>
/// Davranış: satın alma taslağının liste özeti; iş kuralı yok.
/// </summary>
public sealed record PurchaseDraftSummaryDto(
    Guid Id,
    string Code,
    PurchaseDraftStatus Status,
    DateOnly BusinessDate,
    DateTimeOffset CreatedAt,
    string CreatedByName,
    string SupplierName,
    string WarehouseName,
    int LineCount,
    decimal NetTotal,
    string PostedDocumentCode,
    string SlipNo = "",
    DateTimeOffset? SentAt = null,
    DateTimeOffset? ReceivedAt = null,
    DateOnly? ExpectedDate = null,
    decimal GrossTotal = 0m);

/// <summary>
/// Davranış: satın alma taslağı satırı isteği; iş kuralı yok.
/// </summary>
public sealed record PurchaseDraftLineRequest
{
    [NotEmptyGuid]
    public Guid StockItemId { get; init; }

    /// <summary>
    /// Zero and negative quantities fail validation, since the lower bound is 0.0001; the smallest
    /// accepted quantity is 0.0001.
    /// </summary>
    [Range(0.0001, 10000000)]
    public decimal Quantity { get; init; }

    public StockUnit? Unit { get; init; }

    public Guid? ConversionId { get; init; }

    /// <summary>
    /// A null price passes, because Range checks only values that are present; 0 is allowed.
    /// </summary>
    [Range(0, 10000000)]
    public decimal? UnitPrice { get; init; }

    /// <summary>
    /// VAT is a percentage from 0 to 100, so 18 means 18%, not 0.18. Null skips the check.
    /// </summary>
    [Range(0, 100)]
    public decimal? VatRate { get; init; }

    [Range(0, 10000000)]
    public decimal? SuggestedStockQuantity { get; init; }

    [StringLength(300)]
    public string? Reason { get; init; }

    /// <summary>
    /// Davranış: satırın tedarikçi kimliği (opsiyonel).
    /// </summary>
    public Guid? SupplierId { get; init; }

    /// <summary>
    /// Davranış: satırın tedarikçi adı ayrı alanda taşınır.
    /// </summary>
    [StringLength(120)]
    public string? SupplierName { get; init; }
}

/// <summary>
/// Davranış: birden fazla satın alma taslağı oluşturma isteği; iş kuralı burada bırakılmaz.
/// </summary>
public sealed record CreatePurchaseDraftsRequest
{
    /// <summary>
    /// Davranış: isteğe ait ortak depo kimliği (opsiyonel).
    /// </summary>
    public Guid? WarehouseId { get; init; }

    /// <summary>
    /// Defaults to an empty string, so an omitted note is never null.
    /// </summary>
    [StringLength(500)]
    public string Note { get; init; } = string.Empty;

    /// <summary>
    /// Required rejects only a missing list, not an empty one.
    /// </summary>
    [Required]
    [CountRange(1, 500)]
    public List<PurchaseDraftLineRequest> Lines { get; init; } = new();
}
