namespace Galvotec.Pos.Contracts.Reports.Executive;

/// <summary>
/// Distribución del cobro por tipo de pago.
/// MealCardType es opcional.
/// </summary>
public sealed record PaymentShareDto(
    PaymentType Type,
    MealCardType? MealCardType,
    int Count,
    decimal Amount,
    decimal SharePercent
);
