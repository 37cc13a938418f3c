using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Galvotec.Pos.Contracts.Inventory;

/// <summary>
/// Bir dokümanın (irsaliye, fatura veya sayım) tek bir satırı. Sayım satırlarında
/// SystemQuantity/CountedQuantity/Difference alanları dolar; fiyatsız satırlarda
/// UnitPrice/VatRate null geçer.
/// </summary>
/// <param name="EnteredQuantity">
/// Kullanıcının dokümana girdiği ham miktar (giriş ekranı + PDF + Excel'de görünen).
/// Birim çarpanına göre <see cref="Quantity"/>'ye çevrilip stok hareketi oraya yazılır.
/// </param>
/// <param name="UnitLabel">
/// Giriş anındaki birim etiketinin (stok kartı Unit alanının) snapshot'ı — sonradan
/// stok kartı düzenlense bile eski dökümanda "kutu" yazmaya devam eder.
/// </param>
public sealed record StockDocumentLineDto(
    Guid Id,
    int LineNo,
    Guid StockItemId,
    string StockItemName,
    decimal EnteredQuantity,
    string UnitLabel,
    decimal Quantity,
    StockUnit StockUnit,
    decimal? UnitPrice,
    decimal? VatRate,
    decimal NetAmount,
    decimal VatAmount,
    decimal UnitCost,
    DateOnly? ExpiryDate,
    string? LotNo,
    decimal? SystemQuantity,
    decimal? CountedQuantity,
    decimal? Difference,
    decimal? DifferenceValue);
