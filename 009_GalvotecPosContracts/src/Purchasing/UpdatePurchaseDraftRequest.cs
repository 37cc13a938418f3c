/*
 * Request records for editing, posting and cancelling a purchase draft, with data-annotation
 * limits on their fields.
 */
using Galvotec.Pos.Contracts.Common;
using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Purchasing;

public sealed record UpdatePurchaseDraftRequest
{
    [NotEmptyGuid]
    public required Guid WarehouseId { get; init; }

    /// <summary>
    /// Kayıtlı tedarikçi seçildiğinde doldurulur.
    /// </summary>
    public Guid? SupplierId { get; init; }

    /// <summary>
    /// Serbest metin tedarikçi adı.
    /// </summary>
    [StringLength(120)]
    public string? SupplierName { get; init; }

    [StringLength(500)]
    public string? Note { get; init; }

    /// <summary>Tahmini teslim / gelmesi beklenen tarih (tüm gün).</summary>
    public DateOnly? ExpectedDate { get; init; }

    /// <summary>
    /// [Required] fails only on null, so an empty list still passes that check.
    /// </summary>
    [Required]
    [CountRange(1, 200)]
    public required List<PurchaseDraftLineRequest> Lines { get; init; } = [];
}

/// <summary>
/// Every field is optional, and StringLength only caps the length, so null and empty strings pass.
/// </summary>
public sealed record PostPurchaseDraftRequest
{
    [StringLength(40)]
    public string? InvoiceNo { get; init; }

    public DateOnly? InvoiceDate { get; init; }

    [StringLength(500)]
    public string? Note { get; init; }
}

/// <summary>
/// StringLength accepts a null Reason and caps any text at 200 characters.
/// </summary>
public sealed record CancelPurchaseDraftRequest
{
    [StringLength(200)]
    public string? Reason { get; init; }
}
