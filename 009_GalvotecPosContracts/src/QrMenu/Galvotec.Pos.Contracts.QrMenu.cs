/*
 * Defines data contracts for QR menu statistics: a query with a date span, an optional category
 * and hour bounds, and immutable product and category result rows.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Galvotec.Pos.Contracts.Reports.Executive;

namespace Galvotec.Pos.Contracts.QrMenu;
public sealed record QrMenuStatsQuery
{
    public DateOnly From { get; init; }
    public DateOnly To { get; init; }
    public Guid? CategoryId { get; init; }
    /// <summary>
    /// Range accepts 0 through 24 inclusive, and a null hour passes the check; it is enforced only
    /// where DataAnnotations validation runs.
    /// </summary>
    [Range(0, 24)] public int? FromHour { get; init; }
    [Range(0, 24)] public int? ToHour { get; init; }
}


/// <summary>
/// MenuClass comes from the executive reports namespace imported above.
/// </summary>
public sealed record QrMenuStatsProductRow(
    Guid ProductId,
    string Name,
    Guid CategoryId,
    string CategoryName,
    int SortOrder,
    int Views,
    int Clicks,
    decimal ClickRatePercent,
    decimal SoldQuantity,
    decimal ConversionPercent,
    decimal NetSales,
    decimal? UnitProfit,
    MenuClass Class,
    int CurrentRank,
    int SuggestedRank);


public sealed record QrMenuStatsCategoryRow(
    Guid CategoryId,
    string Name,
    int SortOrder,
    int Views,
    int Clicks,
    decimal ClickRatePercent,
    decimal SoldQuantity,
    decimal NetSales);
