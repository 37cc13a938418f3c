namespace Galvotec.Pos.Desktop.Domain;

/// <summary>Date ranges offered by the product sales report.</summary>
public enum ProductSalesPreset
{
    Today,
    Yesterday,
    ThisWeek,
    ThisMonth,
    LastMonth,
    ThisYear,
    Custom
}
