/*
 * Request body holding one deposit amount, range-checked through data annotations.
 */
using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Floor;

public sealed record DepositRequest
{
    [Range(0.01, 1_000_000)]
    public decimal Amount
    {
        get;
        init;
    }
}
