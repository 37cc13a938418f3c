namespace Galvotec.Pos.Contracts.Import;

/// <summary>Starts at 1: ImportKinds.TryParse relies on default not being a kind.</summary>
public enum ImportKind
{
    Products = 1,
    StockItems = 2,
    Recipes = 3
}

public enum ImportFileFormat
{
    Csv = 1,
    Xlsx = 2
}

public enum ImportRowAction
{
    Add = 1,
    Update = 2,
    Unchanged = 3,
    Error = 4
}
