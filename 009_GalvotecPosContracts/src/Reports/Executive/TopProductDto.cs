namespace Galvotec.Pos.Contracts.Reports.Executive;

/// <summary>
/// A single product's performance and its share of net sales.
/// </summary>
public sealed record TopProductDto(
    Guid ProductId,
    string Name,
    string CategoryName,
    decimal Quantity,
    decimal NetSales,
    decimal SharePercent);
