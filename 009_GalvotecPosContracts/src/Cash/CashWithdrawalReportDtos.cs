/*
 * Defines data shapes for a cash withdrawal report, with a summary record holding the currency,
 * date range, open count and totals beside its per-withdrawal rows, plus a validated owner draw
 * request.
 */
using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Cash;

public sealed record CashWithdrawalReportRowDto(
    Guid Id,
    DateOnly BusinessDate,
    DateTimeOffset CreatedAt,
    string RegisterName,
    string EnteredByName,
    string ReceivedByName,
    string Category,
    decimal Withdrawn,
    decimal? Spent,
    decimal Returned,
    decimal Extra,
    CashWithdrawalState State,
    string ApprovedByName,
    string ReceiptFile,
    DateTimeOffset? ClosedAt,
    string ClosedByName,
    string Note);

public sealed record CashWithdrawalReportDto(
    string Currency,
    DateOnly From,
    DateOnly To,
    int OpenCount,
    decimal TotalWithdrawn,
    decimal TotalSpent,
    decimal TotalReturned,
    IReadOnlyList<CashWithdrawalReportRowDto> Rows);

public sealed record OwnerDrawRequest
{
    /// <summary>
    /// Validation rejects zero, negative and above-ten-million amounts; both bounds are inclusive.
    /// </summary>
    [Range(0.01, 10_000_000)]
    public decimal Amount { get; init; }

    public Guid OwnerAccountId { get; init; }

    /// <summary>
    /// Caps the note at 300 characters; a null note passes this check.
    /// </summary>
    [StringLength(300)]
    public string Note { get; init; }
}
