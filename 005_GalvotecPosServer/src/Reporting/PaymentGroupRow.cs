using Galvotec.Pos.Core.Orders;

namespace Galvotec.Pos.Server.Reporting;

/// <summary>Ödeme türüne göre kırılım.</summary>
public sealed record PaymentGroupRow(
    PaymentType Type,
    MealCardType? MealCardType,
    int Count,
    decimal Amount);
