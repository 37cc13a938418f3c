/*
 * Holds per-tenant Purchase Assistant tuning. Data-annotation ranges bound each setting, and
 * property initializers supply the defaults when a field is left unset.
 */
using System.ComponentModel.DataAnnotations;
using Galvotec.Pos.Contracts.Common;

namespace Galvotec.Pos.Contracts.Purchasing;

// ─── Purchase Assistant ─────────────────────────────────────────────────────

/// <summary>
/// Per-tenant tuning for the Purchase Assistant.
/// </summary>
public sealed record PurchaseAssistantSettingsRequest
{
    /// <summary>
    /// The lower bound of 0 permits a zero-day lead time.
    /// </summary>
    [Range(0, 60)] public int DefaultLeadTimeDays { get; init; } = 1;
    [Range(1, 90)] public int DefaultCoverageDays { get; init; } = 7;
    /// <summary>
    /// The upper bound is 99.5, so a value of 100 fails validation.
    /// </summary>
    [Range(80, 99.5)] public decimal ServiceLevelPercent { get; init; } = 95;
    public bool IncludeWasteInDemand { get; init; } = true;
    [CountRange(0, 500)]
    public List<SupplierLeadTimeRequest> SupplierLeadTimes { get; init; } = new();
}
