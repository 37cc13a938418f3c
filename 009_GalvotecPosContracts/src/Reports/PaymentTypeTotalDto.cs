namespace Galvotec.Pos.Contracts.Reports;

/// <summary>
/// Ödeme tipine göre toplamların bir dökümü.
/// <para>
/// <see cref="MealCardType"/>: yemek kartı ödemelerinde kart türü; eski istemciler
/// alanı göndermez (null).
/// </para>
/// </summary>
public sealed record PaymentTypeTotalDto(
    PaymentType Type,
    MealCardType? MealCardType,
    int Count,
    decimal Amount);
