namespace Galvotec.Pos.Desktop.Services.Demo;

/// <summary>
/// Rule of thumb for which pending pre-orders count toward an order: only those that arrived on the same
/// business date and **not earlier than 90 minutes before** the person's order was opened.
/// Pure functions.
/// </summary>
public static class PendingPreOrderWindow
{
    /// <summary>Window width: how far back from the target order's opening a pending pre-order is still considered to have arrived together.</summary>
    public const int Minutes = 90;

    /// <summary>
    /// Is a pre-order that arrived at <paramref name="arrivedAt"/> (on that day's business date) in the
    /// window for a set-price calculation at the target order (opened at <paramref name="orderOpenedAt"/>)?
    /// Requires business-date equality so a delayed arrival captured after midnight cannot stay matchable on
    /// a later business day even though the wall-clock window is still the same.
    /// </summary>
    public static bool IsPendingForOrder(
        DateTimeOffset arrivedAt, DateOnly arrivalBusinessDate, DateTimeOffset orderOpenedAt, DateOnly orderBusinessDate)
        => arrivalBusinessDate == orderBusinessDate && arrivedAt >= orderOpenedAt.AddMinutes(-Minutes);
}
