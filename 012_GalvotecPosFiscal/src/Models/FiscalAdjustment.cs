namespace Galvotec.Pos.Fiscal.Models;

/// <summary>
/// Bir satır veya fişe uygulanan yüzde veya tutarsal düşüm/iskonto bilgisini tutan kayıt.
/// </summary>
/// <param name="Kind">Düşümün türünü belirtir (yüzde bazlı veya mutlak tutar).</param>
/// <param name="Value">Düşüm miktarı; <see cref="FiscalAdjustmentKind.Percent"/> için yüzde değeri, <see cref="FiscalAdjustmentKind.Amount"/> için TL tutar yazılır.</param>
/// <param name="Label">Serbest metin açıklama (ör. "KAMPANYA").</param>
public sealed record FiscalAdjustment(FiscalAdjustmentKind Kind, decimal Value, string? Label = null)
{
    /// <summary>
    /// Yüzde bazlı iskonto üretir.
    /// </summary>
    /// <param name="percent">Uygulanacak yüzde değeri.</param>
    /// <param name="label">Opsiyonel açıklama.</param>
    /// <returns>Yüzde türüyle <see cref="FiscalAdjustment"/> kaydı.</returns>
    public static FiscalAdjustment Percent(decimal percent, string? label = null)
        => new(FiscalAdjustmentKind.Percent, percent, label);

    /// <summary>
    /// Tutarsal iskonto üretir.
    /// </summary>
    /// <param name="amount">Uygulanacak TL cinsinden düşüm tutarı.</param>
    /// <param name="label">Opsiyonel açıklama.</param>
    /// <returns>Tutar türüyle <see cref="FiscalAdjustment"/> kaydı.</returns>
    public static FiscalAdjustment Amount(decimal amount, string? label = null)
        => new(FiscalAdjustmentKind.Amount, amount, label);
}
