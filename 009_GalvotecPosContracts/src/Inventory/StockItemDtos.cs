/*
 * Defines the stock item contracts: a read record holding an item with its unit conversions and
 * current stock level, and init-only request bodies for creating or updating an item and its
 * conversions. Data annotations bound text lengths and numeric ranges before the request is used.
 */
using System.ComponentModel.DataAnnotations;
using Galvotec.Pos.Contracts.Common;

namespace Galvotec.Pos.Contracts.Inventory;

/// <summary>Detay görünüm / liste satırı (dönüşümler ve stok durumuyla birlikte).</summary>
public sealed record StockItemDto(
    Guid Id,
    string Name,
    string? Code,
    string? Barcode,
    string? Group,
    StockItemKind Kind,
    StockUnit Unit,
    decimal? MinQuantity,
    bool TracksExpiry,
    Guid? DefaultWarehouseId,
    decimal AverageCost,
    decimal LastPurchaseCost,
    bool IsActive,
    IReadOnlyList<StockItemConversionDto> Conversions,
    decimal OnHand,
    StockLevelStatus Status,
    Guid? LinkedProductId = null,
    string? LinkedProductName = null,
    Guid? DefaultPurchaseConversionId = null);

/// <summary>Oluşturma / güncelleme gövdesi.</summary>
public sealed record StockItemRequest
{
    /// <summary>
    /// Required rejects a null or empty name; the name may be 1 to 100 characters.
    /// </summary>
    [Required, StringLength(100, MinimumLength = 1)]
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Null passes StringLength, so Code, Barcode and Group are optional and only their length is
    /// checked.
    /// </summary>
    [StringLength(30)]
    public string? Code { get; init; }

    [StringLength(50)]
    public string? Barcode { get; init; }

    [StringLength(60)]
    public string? Group { get; init; }

    /// <summary>
    /// If the body omits Kind and Unit, the item becomes a raw material measured in kilograms.
    /// </summary>
    public StockItemKind Kind { get; init; } = StockItemKind.RawMaterial;

    public StockUnit Unit { get; init; } = StockUnit.Kilogram;

    /// <summary>
    /// A null MinQuantity passes Range, so only a given value must lie within 0 to 10,000,000.
    /// </summary>
    [Range(0, 10_000_000)]
    public decimal? MinQuantity { get; init; }

    public bool TracksExpiry { get; init; }

    public Guid? DefaultWarehouseId { get; init; }

    /// <summary>
    /// If the body omits IsActive, the item is created active.
    /// </summary>
    public bool IsActive { get; init; } = true;

    [CountRange(0, 20)]
    public List<StockItemConversionRequest> Conversions { get; init; } = [];

    [StringLength(30)]
    public string? DefaultPurchaseUnitName { get; init; }
}

/// <summary>
/// A Factor of 0 fails validation because the range starts at 0.000001; for a Kilogram item, a 25
/// kg sack would carry Factor 25.
/// </summary>
public sealed record StockItemConversionRequest
{
    public Guid? Id { get; init; }

    [Required, StringLength(30, MinimumLength = 1)]
    public string Name { get; init; } = string.Empty;

    /// <summary>Ana birimin kendisi tam olarak 1; bu kalemdeki tüm değerler 1 ana birimin kaçına eşit.</summary>
    [Range(0.000001, 1_000_000)]
    public decimal Factor { get; init; }
}
