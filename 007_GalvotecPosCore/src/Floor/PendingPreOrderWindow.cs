namespace Galvotec.Pos.Core.Floor;

public static class PendingPreOrderWindow
{
    /// <summary>
    /// How far before the order was opened an arrival may have happened and still be offered.
    /// </summary>
    public const int Minutes = 90;

    /// <summary>True when a pending pre-order panel for this order should list this reservation.</summary>
    public static bool IsPendingForOrder(
        DateTimeOffset arrivedAt,
        DateOnly arrivalBusinessDate,
        DateTimeOffset orderOpenedAt,
        DateOnly orderBusinessDate)
        => arrivalBusinessDate == orderBusinessDate
           && arrivedAt >= orderOpenedAt.AddMinutes(-Minutes);
}
