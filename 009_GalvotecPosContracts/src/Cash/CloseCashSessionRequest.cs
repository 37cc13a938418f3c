/*
 * Closing request with optional count lines, a counted total, a note and the amount left in the
 * drawer.
 */
using System.ComponentModel.DataAnnotations;
using Galvotec.Pos.Contracts.Common;

namespace Galvotec.Pos.Contracts.Cash;

public sealed record CloseCashSessionRequest
{
    [CountRange(0, 30)]
    public List<CashCountDto>? Counts { get; init; }

    /// <summary>
    /// Range treats null as valid, so an omitted total passes; only values below 0 or above 100
    /// million fail.
    /// </summary>
    [Range(0, 100_000_000)]
    public decimal? CountedTotal { get; init; }

    [StringLength(500)]
    public string? Note { get; init; }

    [Range(0, 100_000_000)]
    public decimal? LeftInDrawer { get; init; }
}
