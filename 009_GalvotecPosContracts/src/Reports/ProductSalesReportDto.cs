namespace Galvotec.Pos.Contracts.Reports;

/// <summary>A single (date, group) cell of the pivot — quantity and money sold.</summary>
public sealed record ProductSalesCellDto(decimal Quantity, decimal Amount);

/// <summary>Grand totals of the pivot; summed entirely on the server.</summary>
public sealed record ProductSalesTotalsDto(
    int ProductCount,
    decimal Quantity,
    decimal Amount,
    decimal CompQuantity,
    decimal VoidedQuantity,
    IReadOnlyList<ProductSalesCellDto>? Cells = null);

/// <summary>Internal aggregation unit (not a wire contract): one sold product on one date.</summary>
public sealed record ProductSalesFact(
    Guid ProductId,
    string ProductName,
    Guid? CategoryId,
    string? CategoryName,
    DateOnly Date,
    decimal Quantity,
    decimal Amount,
    decimal CompQuantity,
    decimal VoidedQuantity);
