using System;

namespace Galvotec.Pos.Core.Orders;

/// <summary>
/// Odeme tanimi.
/// </summary>
public sealed record PaymentDraft(
    PaymentType Type,
    decimal Amount,
    MealCardType? MealCardType = null,
    Guid? CustomerId = null,
    string? Reference = null,
    string? ExternalTransactionId = null,
    Guid? DepositPreOrderId = null);
