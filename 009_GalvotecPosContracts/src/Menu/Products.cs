using System.ComponentModel.DataAnnotations;
using Galvotec.Pos.Contracts.Common;

namespace Galvotec.Pos.Contracts.Menu;

/// <summary>One operation applied to a selection of products.</summary>
public sealed record ProductBulkRequest
{
    /// <summary>Products to process; 1..2000 per request.</summary>
    [CountRange(1, 2000)]
    public List<Guid> ProductIds { get; init; } = new();

    /// <summary>
    /// A plain enum property accepts any integer from the payload, so this attribute makes
    /// validation reject values that are not defined members of ProductBulkKind.
    /// </summary>
    [EnumDataType(typeof(ProductBulkKind))]
    public ProductBulkKind Kind { get; init; }

    /// <summary>
    /// Null passes validation whatever the Kind, because no attribute requires a value here, so a
    /// request can leave it out when the operation does not change the category.
    /// </summary>
    public Guid? CategoryId { get; init; }

    /// <summary>
    /// As with CategoryId, null passes validation for every Kind, since nothing here demands a tax
    /// rate.
    /// </summary>
    public Guid? TaxRateId { get; init; }

    /// <summary>How <see cref="Stations"/> is interpreted.</summary>
    public ProductBulkStationMode StationMode { get; init; } = ProductBulkStationMode.Replace;

    /// <summary>Station names; at most 5.</summary>
    [CountRange(0, 5)]
    public List<string> Stations { get; init; } = new();

    /// <summary>-90..+300 percentage. Negative means a decrease.</summary>
    [Range(-90, 300)]
    public decimal Percent { get; init; }

    /// <summary>0..100; 0 = no rounding.</summary>
    [Range(0, 100)]
    public decimal RoundTo { get; init; }
}

/// <summary>One affected product line of a bulk preview/apply.</summary>
public sealed record ProductBulkLineDto(Guid ProductId, string Name, string Before, string After);

/// <summary>One portion price row of a <see cref="ProductBulkSnapshot"/>.</summary>
public sealed record ProductBulkPortionPrice(Guid PortionId, decimal Price);

/// <summary>One channel override row of a <see cref="ProductBulkSnapshot"/>.</summary>
public sealed record ProductBulkChannelPrice(Guid? PortionId, OrderType Channel, decimal Price);

/// <summary>The state of one product for a bulk apply, optionally with its post-apply state in <see cref="After"/>.</summary>
public sealed record ProductBulkSnapshot(
    Guid ProductId,
    Guid CategoryId,
    Guid TaxRateId,
    string KitchenStation,
    IReadOnlyList<string> ExtraStations,
    decimal Price,
    IReadOnlyList<ProductBulkPortionPrice> Portions,
    IReadOnlyList<ProductBulkChannelPrice> ChannelPrices,
    ProductBulkSnapshot? After = null);
