namespace Galvotec.Pos.Contracts.Menu;

/// <summary>
/// How a product is sold; the numbers match the core enum and the stored column. Piece (0) is the
/// stored default, and Whole is the same fixed-piece sale under the name the requests use.
/// </summary>
public enum ProductSaleUnit
{
    Piece = 0,
    Whole = Piece,
    Kilogram = 1
}

/// <summary>What marked a product sold out; a stored value, numbered as the core enum.</summary>
public enum ProductSoldOutSource
{
    Manual = 1,
    DayStartReopen = 2,
    QrImport = 3
}

/// <summary>The field a bulk product operation changes.</summary>
public enum ProductBulkKind
{
    Category = 1,
    Price = 2,
    Tax = 3,
    Stations = 4
}

/// <summary>How the given station names apply to the products' current stations.</summary>
public enum ProductBulkStationMode
{
    Replace = 1,
    Add = 2,
    Remove = 3,
    Clear = 4
}

/// <summary>What the value field of a scale barcode holds.</summary>
public enum ScaleValueKind
{
    Weight = 0,
    Price = 1
}
