/*
 * Optional inputs for closing all days; every member may be null, and null values pass the Range
 * and StringLength checks.
 */
using System.ComponentModel.DataAnnotations;
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Contracts.Common;

namespace Galvotec.Pos.Contracts.Reports;

public sealed record CloseAllDaysRequest
{
    public Guid? SessionId { get; init; }
    [CountRange(0, 30)] public List<CashCountDto>? Counts { get; init; }
    /// <summary>
    /// Inclusive bounds: 0 and 100,000,000 both validate.
    /// </summary>
    [Range(0, 100_000_000)] public decimal? CountedTotal { get; init; }
    [StringLength(500)] public string? Note { get; init; }
    [Range(0, 100_000_000)] public decimal? LeftInDrawer { get; init; }
}
