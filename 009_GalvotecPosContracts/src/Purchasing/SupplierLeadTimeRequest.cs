/*
 * Validated input that sets one supplier's lead time, which Range limits to 0–60 days inclusive.
 */
using Galvotec.Pos.Contracts.Common;
using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Purchasing;

public sealed record SupplierLeadTimeRequest
{
    [NotEmptyGuid]
    public required Guid SupplierId { get; init; }

    [Range(0, 60)]
    public required int LeadTimeDays { get; init; }
}
