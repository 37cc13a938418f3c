/*
 * Defines the request bodies for inventory operations (purchases, opening stock, transfers and
 * modifier stock effects) as immutable records whose limits are declared with data-annotation
 * attributes. Purchase, opening-stock and transfer requests share StockDocumentLineRequest for
 * their lines, while modifier effects use their own line type. The records hold no logic; checking
 * relies on whatever evaluates these attributes.
 */
using System.ComponentModel.DataAnnotations;
using Galvotec.Pos.Contracts.Common;

namespace Galvotec.Pos.Contracts.Inventory;

/// <summary>
/// Bir ikincil parçanın (modifier) stok etkisini tarif eden tek satır.
/// </summary>
public sealed record ModifierStockEffectLineRequest
{
    [NotEmptyGuid]
    public Guid StockItemId { get; init; }

    /// <summary>
    /// The range includes zero and negatives, so an effect line can either add to or take away from
    /// stock.
    /// </summary>
    [Range(-1000000, 1000000)]
    public decimal Quantity { get; init; }

    public StockUnit? Unit { get; init; }

    /// <summary>
    /// Kalem-spesifik dönüşüm.
    /// </summary>
    public Guid? ConversionId { get; init; }
}

/// <summary>
/// İkincil parçaların stok etkisi satırları.
/// </summary>
public sealed record ModifierStockEffectsRequest
{
    /// <summary>
    /// The zero lower bound allows a modifier with no stock effects; the list starts empty rather
    /// than null.
    /// </summary>
    [CountRange(0, 20)]
    public List<ModifierStockEffectLineRequest> Effects { get; init; } = new();
}

public sealed record StockDocumentLineRequest
{
    [NotEmptyGuid]
    public Guid StockItemId { get; init; }

    /// <summary>
    /// The 0.0001 lower bound rejects zero and negative quantities on document lines.
    /// </summary>
    [Range(0.0001, 10000000.0)]
    public decimal Quantity { get; init; }

    /// <summary>
    /// İşlemin girilen birimi.
    /// </summary>
    public StockUnit? Unit { get; init; }

    /// <summary>
    /// Kalem-spesifik dönüşüm.
    /// </summary>
    public Guid? ConversionId { get; init; }

    [Range(0, 10000000)]
    public decimal? UnitPrice { get; init; }

    [Range(0, 100)]
    public decimal? VatRate { get; init; }

    public DateOnly? ExpiryDate { get; init; }

    [StringLength(40)]
    public string? LotNo { get; init; }
}

public sealed record PurchaseRequest
{
    [NotEmptyGuid]
    public Guid WarehouseId { get; init; }

    public Guid? SupplierId { get; init; }

    [StringLength(120)]
    public string? SupplierName { get; init; }

    [StringLength(40)]
    public string? InvoiceNo { get; init; }

    public DateOnly? InvoiceDate { get; init; }

    [StringLength(500)]
    public string? Note { get; init; }

    [Required]
    [CountRange(1, 200)]
    public List<StockDocumentLineRequest> Lines { get; init; } = new();
}

public sealed record OpeningStockRequest
{
    [NotEmptyGuid]
    public Guid WarehouseId { get; init; }

    [StringLength(500)]
    public string? Note { get; init; }

    [Required]
    [CountRange(1, 500)]
    public List<StockDocumentLineRequest> Lines { get; init; } = new();
}

public sealed record TransferRequest
{
    [NotEmptyGuid]
    public Guid FromWarehouseId { get; init; }

    [NotEmptyGuid]
    public Guid ToWarehouseId { get; init; }

    [StringLength(500)]
    public string? Note { get; init; }

    [Required]
    [CountRange(1, 200)]
    public List<StockDocumentLineRequest> Lines { get; init; } = new();
}
