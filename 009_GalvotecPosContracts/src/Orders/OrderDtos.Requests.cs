using System.ComponentModel.DataAnnotations;
using Galvotec.Pos.Contracts.Common;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Menu;

namespace Galvotec.Pos.Contracts.Orders;

/// <summary>
/// Preview a bill split WITHOUT persisting anything. Four modes:
/// - Equal: split evenly across <c>Parts</c> checks.
/// - Item: group order lines into checks via <c>ItemGroups</c>.
/// - Percent: one check per entry in <c>Amounts</c>, interpreted as percentages.
/// - Amount: one check per entry in <c>Amounts</c>, interpreted as fixed debts.
/// </summary>
public sealed record SplitPreviewRequest
{
    /// <summary>
    /// Bound check only: a value outside the enum fails validation here, and Equal applies when the
    /// field is omitted.
    /// </summary>
    [EnumDataType(typeof(SplitMode))]
    public SplitMode Mode { get; init; } = SplitMode.Equal;

    /// <summary>
    /// Nullable, so Range only checks a value that is present; fewer than two parts would not split
    /// anything.
    /// </summary>
    [Range(2, 50)]
    public int? Parts { get; init; }

    /// <summary>
    /// Each entry is one check; the count limit covers the outer list only, not the lines inside
    /// each group.
    /// </summary>
    [CountRange(1, 50)]
    public List<List<LineSelectionDto>>? ItemGroups { get; init; }

    /// <summary>
    /// Read as percentages or as fixed debts depending on Mode; the count bounds the number of
    /// checks, not the values.
    /// </summary>
    [CountRange(1, 50)]
    public List<decimal>? Amounts { get; init; }        // percent or amount mode
}

/// <summary>
/// Settle an order. Card-type payments may carry a <see cref="Fiscal.FiscalDocumentRequest"/>.
///
/// Partial per-item payments: set <c>PartReceipt = true</c> and <c>Lines</c> to the
/// subset being paid.
/// </summary>
public sealed record AddPaymentRequest
{
    [EnumDataType(typeof(PaymentType))]
    public PaymentType Type { get; init; }

    /// <summary>
    /// One cent is the smallest payment accepted; zero and negative amounts fail validation.
    /// </summary>
    [Range(0.01, 10000000.0)]
    public decimal Amount { get; init; }

    [EnumDataType(typeof(MealCardType))]
    public MealCardType? MealCardType { get; init; }

    /// <summary>
    /// Absent is allowed, but a present empty Guid is rejected.
    /// </summary>
    [NotEmptyGuid]
    public Guid? CustomerId { get; init; }

    [StringLength(100)]
    public string? Reference { get; init; }

    /// <summary>
    /// Up to 100 selected lines; only meaningful together with PartReceipt.
    /// </summary>
    [CountRange(1, 100)]
    public List<LineSelectionDto>? Lines { get; init; }

    /// <summary>
    /// Close the order when this payment fully covers the balance. Default true; set false
    /// to collect the bill in instalments.
    /// </summary>
    public bool CloseWhenPaid { get; init; } = true;

    /// <summary>Optional bank card receipt document.</summary>
    public FiscalDocumentRequest? Document { get; init; }

    /// <summary>Stable operation key for safe retries.</summary>
    [StringLength(100)]
    public string? IdempotencyKey { get; init; }

    /// <summary>
    /// True when this payment pays one check of a split bill, or a per-item portion.
    /// </summary>
    public bool PartReceipt { get; init; }

    /// <summary>Total of the bill part being paid.</summary>
    [Range(0.01, 10000000.0)]
    public decimal? PartAmount { get; init; }
}

public sealed record VoidPaymentRequest
{
    /// <summary>
    /// Required together with MinimumLength rejects null, empty and one-character reasons, so every
    /// void carries some explanation.
    /// </summary>
    [Required, StringLength(200, MinimumLength = 2)]
    public string Reason { get; init; } = string.Empty;
}

public sealed record CancelOrderRequest
{
    /// <summary>
    /// Same two-to-200 character rule as a payment void, so both leave a comparable audit reason.
    /// </summary>
    [Required, StringLength(200, MinimumLength = 2)]
    public string Reason { get; init; } = string.Empty;

    /// <summary>
    /// When true, cancel proceeds even if native (non-fiscal) payments are on the order and
    /// auto-voids them inside the transaction (audited). When false (default), cancellation is
    /// refused if any unfiscalized payment exists — the cashier must void each payment first.
    /// Fiscal payments are never auto-voided; voiding those requires a manager override.
    /// </summary>
    public bool RefundUnfiscalizedPayments { get; init; }
}

public sealed record OrderQuery
{
    /// <summary>
    /// Every null filter is not applied, so an empty query matches without these constraints.
    /// </summary>
    public OrderStatus? Status { get; init; }
    public OrderType? Type { get; init; }
    /// <summary>Business-day filter (NOT creation day): an order created in the morning but still open in
    /// the evening belongs to the evening's day — matches the daily cut.</summary>
    public DateOnly? BusinessDate { get; init; }
    public Guid? TableId { get; init; }
    public bool? OpenOnly { get; init; }

    /// <summary>
    /// Operational recovery filter, independent of payment state: surfaces orders parked
    /// after a persistent fiscal failure.
    /// </summary>
    public bool? FiscalRecoveryRequired { get; init; }

    /// <summary>Only orders closed strictly after this instant.</summary>
    public DateTimeOffset? ClosedAfter { get; init; }

    /// <summary>
    /// Nullable paging values; the defaults and upper limits are decided by whoever handles the
    /// query.
    /// </summary>
    public int? Page { get; init; }
    public int? PageSize { get; init; }

    /// <summary>Lower business-date cutoff applied when no <see cref="BusinessDate"/> is given.</summary>
    public DateOnly? MinBusinessDate { get; init; }
}

/// <summary>Single source of truth for the Orders-screen "awaiting receipt" marker.
/// A persistently failed sale parks the order in a pre-terminal status
/// (<see cref="OrderDto.FiscalRecoveryRequired"/>); if parking was interrupted after
/// the settling payment was already committed, the order is still pre-terminal but
/// already settled — surface the same "fiscal receipt pending" signal.</summary>
public static class OrderFiscalState
{
    /// <summary>Pre-terminal order that needs fiscal recovery or whose money is
    /// already covered. Overpayment counts as settled.</summary>
    public static bool AwaitingReceipt(
        OrderStatus status, decimal total, decimal paid, bool fiscalRecoveryRequired) =>
        status is OrderStatus.Open or OrderStatus.PartiallyPaid
        && (fiscalRecoveryRequired || (total > 0m && paid >= total));

    /// <summary>Per-row overload: uses the server recovery flag when set; otherwise
    /// falls back to <see cref="AwaitingReceipt(OrderStatus,decimal,decimal,bool)"/>.
    /// Deposit-only settlement pays are excluded.</summary>
    public static bool AwaitingReceipt(OrderDto order) =>
        (order.FiscalRecoveryRequired
            && AwaitingReceipt(order.Status, order.TotalAmount, order.PaidAmount, true))
        || (AwaitingReceipt(order.Status, order.TotalAmount, order.PaidAmount, false)
            && order.Payments.Any(p => !p.IsVoided && !p.IsDeposit));
}
