namespace Galvotec.Pos.Server.Menu;

/// <summary>When a product counts as sold out.</summary>
public static class ProductAvailabilityRules
{
    /// <summary>
    /// A product is sold out while it carries a sold-out mark; with <paramref name="autoReopen"/> the
    /// mark holds only for the business day it was set on.
    /// </summary>
    public static bool IsEffectivelySoldOut(DateTimeOffset? soldOutAt, bool autoReopen, Func<DateTimeOffset, DateOnly> dateAt, DateOnly today)
        => soldOutAt is { } at && (!autoReopen || dateAt(at) >= today);
}
