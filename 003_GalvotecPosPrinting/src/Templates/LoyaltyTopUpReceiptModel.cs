/*
 * Immutable data for printing a loyalty card top-up receipt with an optional bonus. Members marked
 * required must be set in the object initializer or the code won't compile. All other members
 * default to null, zero, false or an empty array.
 */
using System;
using System.Collections.Generic;

namespace Galvotec.Pos.Printing.Templates;

/// <summary>Sadakat kart yükleme + isteğe bağlı bonus fişi için yazdırma modeli.</summary>
public sealed record LoyaltyTopUpReceiptModel
{
    /// <summary>Fişin başındaki işletme adı.</summary>
    public required string BusinessName { get; init; }

    /// <summary>İşletme adının altındaki ek satırlar.</summary>
    public IReadOnlyList<string> BusinessLines { get; init; } = Array.Empty<string>();

    public required string ReceiptNo { get; init; }
    public required DateTimeOffset PrintedAt { get; init; }
    public required DateTimeOffset OperationAt { get; init; }
    public string? CashierName { get; init; }
    public string? MemberDisplayName { get; init; }
    public required string MethodLabel { get; init; }
    public string? PaymentRef { get; init; }
    public required decimal Amount { get; init; }
    /// <summary>
    /// BonusGranted and PointsEarned fall back to zero when unset, whereas BalanceAfter stays null
    /// rather than zero when no balance is supplied.
    /// </summary>
    public decimal BonusGranted { get; init; }
    public decimal PointsEarned { get; init; }
    public decimal? BalanceAfter { get; init; }
    public string? ApprovedBy { get; init; }
    public bool IsVoid { get; init; }
    public string? VoidReason { get; init; }
    public bool IsCopy { get; init; }
    public IReadOnlyList<string> FooterLines { get; init; } = Array.Empty<string>();
}
