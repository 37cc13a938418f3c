/*
 * Immutable rules for cancelling fiscal receipts; with nothing set, cancellation is same-day only,
 * needs receipt proof, needs owner approval above 2,000 and allows three cash cancellations per
 * user per day.
 */
using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Fiscal;

/// <summary>
/// Pravila za storno/poništenje fiskalnih računa:
/// SameDayOnly / RequireReceiptProof / OwnerApprovalAbove / DailyCashCancelLimitPerUser.
/// </summary>
public sealed record FiscalCancelPolicyDto
{
    public bool SameDayOnly { get; init; } = true;

    public bool RequireReceiptProof { get; init; } = true;

    [Range(0, 1_000_000)]
    public decimal OwnerApprovalAbove { get; init; } = 2_000m;

    [Range(0, 100)]
    public int DailyCashCancelLimitPerUser { get; init; } = 3;

    /// <summary>
    /// One shared instance built from the property defaults; use a with-expression to derive
    /// variants.
    /// </summary>
    public static FiscalCancelPolicyDto Default { get; } = new();
}
