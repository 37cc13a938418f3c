using Galvotec.Pos.Contracts.Inventory;

namespace Galvotec.Pos.Contracts.Insights;

// Read-only models behind the admin "Today" operations dashboard.
// Counts, totals and health flags only — no payment credentials, card
// details or fiscal proof-file contents.

/// <summary>
/// An ingredient that is at or below its minimum stock level. Status is the
/// already-computed outcome of the same classification the inventory UI
/// uses, so this endpoint never reimplements stock thresholds.
/// </summary>
public sealed record InsightsCriticalItem
{
    /// <summary>
    /// Defaults to empty rather than null so the dashboard can render it without a null check.
    /// </summary>
    public string Name { get; init; } = string.Empty;
    public decimal Quantity { get; init; }
    /// <summary>
    /// Nullable, so readers must handle an item that carries no minimum value here.
    /// </summary>
    public decimal? MinQuantity { get; init; }
    public StockUnit Unit { get; init; }

    /// <summary><see cref="StockLevelStatus.Critical"/> or <see cref="StockLevelStatus.Low"/>.</summary>
    public StockLevelStatus Status { get; init; }
}

/// <summary>
/// Inventory summary for the Today dashboard. When the inventory module is
/// disabled the endpoint returns the "not enabled" summary with zero values
/// and an empty list, so the dashboard degrades without a separate flag.
/// </summary>
public sealed record InsightsStockState
{
    public bool InventoryEnabled { get; init; }
    public decimal StockValue { get; init; }
    public int CriticalItemCount { get; init; }
    /// <summary>
    /// Defaults to an empty list, so a summary built without items serialises as [] rather than
    /// null.
    /// </summary>
    public List<InsightsCriticalItem> CriticalItems { get; init; } = new();
}

/// <summary>
/// One row of the "who is serving today" breakdown. Figures are idempotent
/// aggregates from <c>InsightsService.GetStaffActivity</c>: open orders
/// contribute to <see cref="OrderCount"/> and <see cref="GuestCount"/> but
/// never to <see cref="NetSales"/>, which counts paid orders net of refunds.
/// </summary>
public sealed record InsightsStaffLine
{
    /// <summary>Roster key (future user id / license slot); empty when not supplied.</summary>
    public string StaffKey { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string RoleName { get; init; } = string.Empty;

    /// <summary>True when this person still has at least one open shift today.</summary>
    public bool OnShift { get; init; }

    /// <summary>
    /// OrderCount includes open orders but NetSales does not, so NetSales / OrderCount is not an
    /// average paid ticket.
    /// </summary>
    public int OrderCount { get; init; }
    public decimal NetSales { get; init; }
    public int GuestCount { get; init; }
}

/// <summary>One physical cash register's burden, for the Today dashboard.</summary>
public sealed record InsightsCashRegister
{
    public string Name { get; init; } = string.Empty;

    /// <summary>The register's own status — never read from the sibling backend field.</summary>
    public CashSessionStatus Status { get; init; }

    /// <summary>
    /// Set for open and closed registers alike. Closed example: opening 100 + net cash sales 250 +
    /// cash in 20 - cash out 50 gives expected 320; counted 315 gives a difference of -5.
    /// </summary>
    public decimal OpeningCash { get; init; }

    /// <summary>Cash sales attributed to this register, net of refunded cash.</summary>
    public decimal CashSales { get; init; }

    /// <summary>
    /// Strict expected-cash formula (<c>OpeningBalance + NetCashSales + CashIn
    /// - CashOut</c>) for a closed register; <c>null</c> while it is still open.
    /// </summary>
    public decimal? ExpectedCash { get; init; }

    /// <summary>Counted cash on a closed register; <c>null</c> while still open.</summary>
    public decimal? CountedCash { get; init; }

    /// <summary>Counted minus expected on a closed register; <c>null</c> while still open.</summary>
    public decimal? Difference { get; init; }
}

/// <summary>
/// Cash-register summary for the Today dashboard. When no register file
/// exists there are no lines at all and <see cref="AnyOpen"/> is false.
/// </summary>
public sealed record InsightsCashState
{
    /// <summary>
    /// Stored rather than derived from Registers, so whoever builds this must keep it consistent
    /// with the register statuses.
    /// </summary>
    public bool AnyOpen { get; init; }
    /// <summary>
    /// Empty, not null, when there are no registers.
    /// </summary>
    public List<InsightsCashRegister> Registers { get; init; } = new();
}

/// <summary>Fiscal-device health for the Today dashboard.</summary>
public sealed record InsightsFiscalHealth
{
    /// <summary>
    /// Explicit default so a record built without setting Status reports NotConfigured instead of
    /// the enum's zero value.
    /// </summary>
    public InsightsHealthStatus Status { get; init; } = InsightsHealthStatus.NotConfigured;

    /// <summary>
    /// A message drawn from <see cref="FiscalNarration"/> so the vocabulary
    /// stays shared with the cashier-facing status text. Never proof-file
    /// contents or payment credentials.
    /// </summary>
    public string? Description { get; init; }

    /// <summary>True only for the deterministic-shape simulator backend.</summary>
    public bool IsSimulator { get; init; }
}

/// <summary>Printer-queue health for the Today dashboard.</summary>
public sealed record InsightsPrinterHealth
{
    /// <summary>
    /// Same explicit NotConfigured default as the fiscal health record, so an unset printer status
    /// never reads as healthy by accident.
    /// </summary>
    public InsightsHealthStatus Status { get; init; } = InsightsHealthStatus.NotConfigured;

    /// <summary>Jobs still queued or printing.</summary>
    public int PendingJobs { get; init; }

    /// <summary>Jobs that have exhausted their retries. Counts only, never contents.</summary>
    public int FailedJobs { get; init; }
}
