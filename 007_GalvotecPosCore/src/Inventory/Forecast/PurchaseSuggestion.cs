using System.Collections.Generic;

namespace Galvotec.Pos.Core.Inventory.Forecast;

/// <summary>
/// Satın alma önerisi.
/// </summary>
/// <param name="CoverageDays">Toplam kapsama süresi (gün).</param>
/// <param name="LeadTimeDays">Tedarikçinin teslim süresi (gün).</param>
/// <param name="ReviewDays">Sipariş gözden geçirme aralığı (gün).</param>
/// <param name="Need">Kapsama süresi boyunca tahmini toplam ihtiyaç.</param>
/// <param name="SafetyStock">Güvenlik stoğu.</param>
/// <param name="OnHand">Stokta halihazırda var ve mevcut olan miktar</param>
/// <param name="InTransit">Yolda olan, henüz teslim alınmamış miktar.</param>
/// <param name="RawQuantity">Yuvarlama öncesi ham sipariş miktarı.</param>
/// <param name="SuggestedQuantity">Önerilen sipariş miktarı.</param>
/// <param name="Pack">Paket bilgisi.</param>
/// <param name="SuggestedPacks">Önerilen paket sayısı; aksi halde null.</param>
/// <param name="Confidence">Tahminin güven seviyesi.</param>
/// <param name="Notes">Tahmine ilişkin notlar ve uyarılar.</param>
/// <param name="Reason">Önerinin gerekçesi.</param>
public sealed record PurchaseSuggestion(
    int CoverageDays,
    int LeadTimeDays,
    int ReviewDays,
    decimal Need,
    decimal SafetyStock,
    decimal OnHand,
    decimal InTransit,
    decimal RawQuantity,
    decimal SuggestedQuantity,
    PackSize Pack,
    decimal? SuggestedPacks,
    ForecastConfidence Confidence,
    IReadOnlyList<ForecastNote> Notes,
    string Reason);
