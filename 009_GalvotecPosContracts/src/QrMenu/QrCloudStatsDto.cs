namespace Galvotec.Pos.Contracts.QrMenu;

/// <summary>Aggregated stats for a cloud QR menu over a date range (inclusive).</summary>
public sealed record QrCloudStats(
    DateOnly From,
    DateOnly To,
    IReadOnlyList<QrCloudStatRow> Rows);

/// <summary>
/// One row per day, hour and menu item, so a day with several active hours yields several rows for
/// the same item; Views and Clicks are counts within that hour only, and summing rows gives the
/// range totals.
/// </summary>
public sealed record QrCloudStatRow(
    DateOnly Day,
    int Hour,
    int ItemType,
    Guid ItemId,
    int Views,
    int Clicks);
