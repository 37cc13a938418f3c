/*
 * Open request with an optional register name of at most 40 characters and opening cash from 0 to
 * 10 million; if OpeningCash is omitted it stays 0, which passes.
 */
using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Cash;

public sealed record OpenCashSessionRequest
{
    [StringLength(40)]
    public string? RegisterName { get; init; }

    [Range(0, 10_000_000)]
    public decimal OpeningCash { get; init; }
}
