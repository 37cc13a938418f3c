/*
 * Data passed around for executive reports: per-category sales rows and a menu-engineering
 * summary, as positional records that compare by value.
 */
using System;

namespace Galvotec.Pos.Contracts.Reports.Executive;

/// <summary>
/// Cost, Profit, MarginPercent and PreviousNetSales are nullable, so a row can leave them out.
/// </summary>
public sealed record CategoryRowDto(
    Guid? CategoryId,
    string Name,
    int ProductCount,
    decimal Quantity,
    decimal NetSales,
    decimal SharePercent,
    decimal? Cost,
    decimal? Profit,
    decimal? MarginPercent,
    decimal? PreviousNetSales);

/// <summary>
/// UnavailableReason is the only nullable member and goes with the Available flag.
/// </summary>
public sealed record MenuEngineeringDto(
    bool Available,
    string? UnavailableReason,
    decimal PopularityThresholdPercent,
    decimal AverageUnitProfit,
    int StarCount,
    int PlowhorseCount,
    int PuzzleCount,
    int DogCount);
