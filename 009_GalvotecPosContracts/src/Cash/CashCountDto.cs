/*
 * One counted line of cash: a denomination and its quantity, each with range validation.
 */
using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Cash;

public sealed record CashCountDto
{
    [Range(0.01, 100000)]
    public decimal Denomination { get; init; }

    [Range(0, 100000)]
    public int Count { get; init; }
}
