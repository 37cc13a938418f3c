namespace Galvotec.Pos.Desktop.Domain;

/// <summary>Stok ekranının bölümleri, sol gezinmedeki sırayla.</summary>
public enum StockSectionKind
{
    Levels,
    QuickPurchase,
    Items,
    Warehouses,
    Suppliers,
    Recipes,
    Documents,
    Counts,
    Reports
}
