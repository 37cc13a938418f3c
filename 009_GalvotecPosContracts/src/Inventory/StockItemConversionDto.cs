namespace Galvotec.Pos.Contracts.Inventory;

// Stok birim çevrimi: bir eşleme — birim adı ve stok biriminin kaçı.
public sealed record StockItemConversionDto(
    Guid Id,
    string Name,
    decimal Factor
);
