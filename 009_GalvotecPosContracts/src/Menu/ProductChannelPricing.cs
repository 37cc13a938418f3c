namespace Galvotec.Pos.Contracts.Menu;

// Resolves a product's price for an order channel. Product.Price is the
// default price; Product.ChannelPrices carries overrides for the priced
// channels.
public static class ProductChannelPricing
{
    /// <summary>
    /// Only Delivery and TakeAway can carry overrides; every other channel always uses the stored
    /// prices.
    /// </summary>
    public static bool IsPricedChannel(OrderType type) =>
        type is OrderType.Delivery or OrderType.TakeAway;

    // The override for (channel, portion), or null when none is stored — the
    // caller then falls back to Product.Price / the chosen portion's price.
    public static decimal? Find(ProductDto product, OrderType type, Guid? portionId)
    {
        // Non-priced channels return null even when matching overrides are stored.
        if (!IsPricedChannel(type)) return null;
        // A null portion id matches only the product-level override, never a portion row; with
        // duplicates the first stored entry wins.
        return product.ChannelPrices?.FirstOrDefault(c =>
            c.Channel == type && Nullable.Equals(c.PortionId, portionId))?.Price;
    }

    // A read-only projection: Product.Price and every portion's price are
    // replaced by the channel override where one is stored; anything without
    // an override keeps its own price (the same resolution as Find).
    public static ProductDto Effective(ProductDto product, OrderType type)
    {
        // Returns the same instance with no copy when nothing can change.
        if (!IsPricedChannel(type) || product.ChannelPrices is not { Count: > 0 })
            return product;

        // Example: Price 50 with a Pos override of 45 and no portion overrides gives Price 45 and
        // unchanged portions.
        return product with
        {
            Price = Find(product, type, null) ?? product.Price,
            Portions = product.Portions
                .Select(p => Find(product, type, p.Id) is { } v ? p with { Price = v } : p)
                .ToList(),
        };
    }
}
