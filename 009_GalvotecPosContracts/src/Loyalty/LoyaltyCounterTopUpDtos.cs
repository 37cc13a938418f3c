using System;
using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Loyalty;

/// <summary>Request contracts for the cashier counter top-up flow.</summary>
public sealed record LoyaltyCounterTopUpRequest
{
    /// <summary>Member's QR token.</summary>
    [Required]
    [StringLength(512, MinimumLength = 8)]
    public required string QrToken { get; init; }

    /// <summary>
    /// Range with double bounds is checked against the decimal by DataAnnotations conversion, so 0
    /// and negatives fail while one cent (0.01) passes; the upper bound 1,000,000 is inclusive.
    /// </summary>
    [Range(0.01, 1_000_000)]
    public decimal Amount { get; init; }

    /// <summary>
    /// Omitting Method from the request yields Cash, not the enum's zero value.
    /// </summary>
    public CounterTopUpMethod Method { get; init; } = CounterTopUpMethod.Cash;

    /// <summary>External payment reference (bank transfer / card slip).</summary>
    [StringLength(64)]
    public string? PaymentRef { get; init; }

    /// <summary>Idempotency key — client generates UUID per attempt for retry safety.</summary>
    public Guid? AttemptId { get; init; }

    /// <summary>Manager PIN.</summary>
    [StringLength(12, MinimumLength = 4)]
    public string? ManagerPin { get; init; }
}

/// <summary>
/// Both fields are required here, unlike the top-up request where the manager PIN is optional.
/// </summary>
public sealed record LoyaltyCounterTopUpVoidRequest
{
    [Required]
    [StringLength(300, MinimumLength = 5)]
    public required string Reason { get; init; }

    /// <summary>
    /// Same 4 to 12 character length rule as the top-up request's PIN, so one PIN format serves
    /// both.
    /// </summary>
    [Required]
    [StringLength(12, MinimumLength = 4)]
    public required string ManagerPin { get; init; }
}

/// <summary>
/// Carries only a reason of 5 to 300 characters; no manager PIN is asked for.
/// </summary>
public sealed record AbandonCounterTopUpRequest
{
    [Required]
    [StringLength(300, MinimumLength = 5)]
    public required string Reason { get; init; }
}

/// <summary>Top-up row surfaced to Backoffice and Mobile POS counter UI.</summary>
/// <param name="Id">Row id.</param>
/// <param name="ReceiptNo">Human-readable receipt reference.</param>
/// <param name="PaymentRef">Bank transfer / card slip reference.</param>
/// <param name="CashRecorded">True when the cash entry was recorded.</param>
public sealed record LoyaltyCounterTopUpDto(
    Guid Id,
    string ReceiptNo,
    DateOnly BusinessDate,
    decimal Amount,
    CounterTopUpMethod Method,
    string? PaymentRef,
    CounterTopUpStatus Status,
    string? ErrorCode,
    string? MemberDisplayName,
    decimal BonusGranted,
    decimal PointsEarned,
    decimal? BalanceAfter,
    string? CashierName,
    string? ApprovedByName,
    DateTimeOffset CreatedAt,
    DateTimeOffset? VoidedAt,
    string? VoidReason,
    string? VoidedByName,
    string? VoidApprovedByName,
    int PrintCount,
    bool CashRecorded
);
