using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Menu;

// Union-checkmark parity port: v48 `ChannelPrice` per-channel override.
// A (portion × channel) -> price row. `trng.ChannelPrice` is keyed (PortionId, Channel),
// so resolution is overlay-over-base: the per-channel row wins, falling back to the
// product's base price. This lands the data contract (PC/TG via the Products
// sync-pull, and the HQ admin upsert that owns the rows); the sale-time resolver in the
// order/tab-open path is scoped separately. PortionId null = the single
// placeholder portion (a per-product override); Channel reuses the union-checkmark
// OrderType wire values (0 InPlace / 1 TakeAway / 2 Delivery).
public sealed record ProductChannelPriceDto(
    Guid? PortionId,
    OrderType Channel,
    decimal Price);

// One /admin channel-prices request row. [EnumDataType] makes DataAnnotations validation reject
// an undefined OrderType; [Range] pins the portion-index and price bounds.
public sealed record ProductChannelPriceRequest
{
    /// <summary>
    /// Null means no portion index, so the price row applies to the product as a whole; 0 to 19
    /// addresses one of at most twenty portions.
    /// </summary>
    [Range(0, 19)] // matches the /menu portions [Range(0, 19)] index bounds.
    public int? PortionIndex { get; init; }

    /// <summary>
    /// Without this check any integer would bind to the enum; the attribute rejects values outside
    /// the defined OrderType members.
    /// </summary>
    [EnumDataType(typeof(OrderType))]
    public OrderType Channel { get; init; }

    /// <summary>
    /// Both bounds are inclusive, so a zero price passes validation; a negative price or one above
    /// a million fails it.
    /// </summary>
    [Range(0, 1_000_000)] // matches the /menu product-price bounds.
    public decimal Price { get; init; }
}
