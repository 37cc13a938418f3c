namespace Galvotec.Pos.Fiscal.Models;

/// <summary>
/// Fişin kapanışında tahsil edilen tek bir ödeme/tahsilat kaydını temsil eder.
/// Bir fiş birden fazla ödeme kaydına sahip olabilir (ör. kısmen nakit, kısmen kart).
/// </summary>
public sealed record FiscalPayment
{
    /// <summary>Ödeme türü (nakit/kart/yemek/diğer).</summary>
    public required FiscalPaymentType Type { get; init; }

    /// <summary>Ödenen tutar (TL).</summary>
    public required decimal Amount { get; init; }

    /// <summary>
    /// Opsiyonel serbest açıklama; özellikle <see cref="FiscalPaymentType.Other"/> ya da
    /// <see cref="FiscalPaymentType.MealCard"/> için marka/açıklama bilgisi.
    /// </summary>
    public string? Label { get; init; }

    /// <summary>
    /// Taksit sayısı.
    /// </summary>
    public int Installments { get; init; }

    /// <summary>
    /// Kart dekont no / onay kodu gibi referans değer.
    /// </summary>
    public string? Reference { get; init; }

    /// <summary>
    /// Nakit tahsilat kaydı üretir.
    /// </summary>
    /// <param name="amount">Ödenen TL tutarı.</param>
    /// <returns>Tip="Cash" olan <see cref="FiscalPayment"/> kaydı.</returns>
    public static FiscalPayment Cash(decimal amount) => new() { Type = FiscalPaymentType.Cash, Amount = amount };

    /// <summary>
    /// Kredi/banka kartıyla tahsilat kaydı üretir.
    /// </summary>
    /// <param name="amount">Ödenen TL tutarı.</param>
    /// <returns>Tip="Card" olan <see cref="FiscalPayment"/> kaydı.</returns>
    public static FiscalPayment Card(decimal amount) => new() { Type = FiscalPaymentType.Card, Amount = amount };

    /// <summary>
    /// Yemek kartı ile tahsilat kaydı üretir.
    /// </summary>
    /// <param name="amount">Ödenen TL tutarı.</param>
    /// <param name="brand">Yemek kartı markası.</param>
    /// <returns>Tip="MealCard" olan <see cref="FiscalPayment"/> kaydı.</returns>
    public static FiscalPayment MealCard(decimal amount, string brand) => new() { Type = FiscalPaymentType.MealCard, Amount = amount, Label = brand };

    /// <summary>
    /// Diğer tahsilatlar için genel kayıt üretir.
    /// </summary>
    /// <param name="amount">Ödenen TL tutarı.</param>
    /// <param name="label">Ödeme yönteminin adı.</param>
    /// <returns>Tip="Other" olan <see cref="FiscalPayment"/> kaydı.</returns>
    public static FiscalPayment Other(decimal amount, string label) => new() { Type = FiscalPaymentType.Other, Amount = amount, Label = label };
}
