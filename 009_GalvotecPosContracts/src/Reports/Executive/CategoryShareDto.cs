namespace Galvotec.Pos.Contracts.Reports.Executive;

/// <summary>
/// A menu category and its share of net sales within the relevant period.
/// </summary>
public sealed record CategoryShareDto(
    Guid? CategoryId,
    string Name,
    decimal Quantity,
    decimal NetSales,
    decimal SharePercent);
