namespace Galvotec.Pos.Core.Menu;

/// <summary>
/// Ürünün satış birimi. Piece is 0, the stored default: existing products stay sold by the piece.
/// </summary>
public enum ProductSaleUnit
{
    Piece = 0,
    Kilogram = 1
}

/// <summary>Ürünü tükendi olarak işaretleyen kaynak; saklanan değerdir.</summary>
public enum ProductSoldOutSource
{
    Manual = 1,
    DayStartReopen = 2,
    QrImport = 3
}
