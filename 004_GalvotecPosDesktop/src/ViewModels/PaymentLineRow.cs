namespace Galvotec.Pos.Desktop.ViewModels;

/// <summary>Fiş özetinde tek ürün satırı.</summary>
public sealed record PaymentLineRow(string Name, string QuantityText, string TotalText, bool IsVoided);
