namespace Galvotec.Pos.Core.MultiBranch;

/// <summary>Merkez menü bağlantısının gösterdiği katalog kaydının türü.</summary>
public enum CentralMenuKind
{
    TaxRate = 1,
    Category = 2,
    ModifierGroup = 3,
    Modifier = 4,
    Product = 5,
    ProductPortion = 6
}
