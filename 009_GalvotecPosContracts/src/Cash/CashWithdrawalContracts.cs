/*
 * Defines the data shapes for taking cash out of a register session, settling it with the amount
 * spent, and setting an approval limit, plus read models for open withdrawals and session-close
 * totals; DataAnnotations attributes hold the input bounds.
 */
using System.ComponentModel.DataAnnotations;
using Galvotec.Pos.Contracts.Cash;

namespace Galvotec.Pos.Contracts.Cash;

public sealed record CashCloseSummaryDto(
    decimal Withdrawn,
    decimal WithdrawalReturned,
    decimal OwnerDrawn,
    decimal OwnerDrawReversed,
    int OpenWithdrawalCount);

public sealed record CashWithdrawalRequest
{
    /// <summary>
    /// The 0.01 minimum rejects zero and negative withdrawals.
    /// </summary>
    [Range(0.01, 10000000)]
    public decimal Amount { get; init; }

    /// <summary>
    /// Required rejects empty strings, so the string.Empty default fails validation.
    /// </summary>
    [Required]
    [StringLength(80, MinimumLength = 2)]
    public string Category { get; init; } = string.Empty;

    public Guid? ReceivedByUserId { get; init; }

    [Required]
    [StringLength(60, MinimumLength = 2)]
    public string ReceivedByName { get; init; } = string.Empty;

    [StringLength(300)]
    public string? Note { get; init; }
}

public sealed record CashWithdrawalSettleRequest
{
    /// <summary>
    /// Zero passes here, allowing settlement when nothing was spent.
    /// </summary>
    [Range(0, 10000000)]
    public decimal SpentAmount { get; init; }

    [StringLength(300)]
    public string? Note { get; init; }
}

public sealed record OpenCashWithdrawalDto(
    Guid Id,
    Guid SessionId,
    string RegisterName,
    DateTimeOffset CreatedAt,
    string EnteredByName,
    string ReceivedByName,
    string Category,
    decimal Amount);

public sealed record CashWithdrawalSettingsDto(
    decimal? ApprovalLimit);

public sealed record CashWithdrawalSettingsRequest
{
    /// <summary>
    /// Range accepts null, so an absent limit validates.
    /// </summary>
    [Range(0, 10000000)]
    public decimal? ApprovalLimit { get; init; }
}
