/*
 * Carries one cash movement's type, amount and reason, each checked by data-annotation attributes
 * during model validation.
 */
using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Cash;

public sealed record CashMovementRequest
{
    /// <summary>
    /// When Type is omitted it defaults to Out, and EnumDataType rejects numbers that are not
    /// defined members of CashMovementType.
    /// </summary>
    [EnumDataType(typeof(CashMovementType))]
    public CashMovementType Type { get; init; } = CashMovementType.Out;

    /// <summary>
    /// The lower bound of 0.01 rejects zero and negative amounts.
    /// </summary>
    [Range(0.01, 10_000_000)]
    public decimal Amount { get; init; }

    [Required]
    [StringLength(200, MinimumLength = 2)]
    public string Reason { get; init; } = string.Empty;
}
