namespace Galvotec.Pos.Contracts.Reports.Executive;

/// <summary>
///     One row in the report list, aggregated per cashier over the display window.
/// </summary>
/// <param name="UserId">The user's identifier.</param>
/// <param name="Name">Display name of the user.</param>
/// <param name="SessionCount">How many sessions fall inside the window.</param>
/// <param name="NetDifference">Signed sum of every difference: overages add, shortages subtract.</param>
/// <param name="OverageTotal">Sum of the positive differences only.</param>
/// <param name="ShortageTotal">Sum of the shortages only.</param>
/// <param name="AverageDifference">Average difference per session.</param>
/// <param name="ShortageSessionCount">How many sessions produced a shortage.</param>
/// <param name="LargestShortage">The single biggest shortage any session in the window produced.</param>
public sealed record CashUserRowDto(
    Guid UserId,
    string Name,
    int SessionCount,
    decimal NetDifference,
    decimal OverageTotal,
    decimal ShortageTotal,
    decimal AverageDifference,
    int ShortageSessionCount,
    decimal LargestShortage);
