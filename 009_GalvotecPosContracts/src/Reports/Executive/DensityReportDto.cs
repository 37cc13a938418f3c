/*
 * Holds the density report as an immutable record whose constructor copies each of its thirteen
 * arguments into an init-only property without checking them, while Deconstruct hands the same
 * values back in the same order for positional deconstruction.
 */
using System.Collections.Generic;

namespace Galvotec.Pos.Contracts.Reports.Executive;

/// <summary>
/// "Yoğunluk" — hourly occupancy shape, read-only. Totals mirror the
/// CRM <c>/exec/density</c> envelope: actuals only (held/scheduled orders excluded),
/// avg-per-open-day occupancy, rule-driven Busiest/Quietest slot ranks, and
/// understaffing gap slots. Meta (currency / filter / rules) is echoed at the
/// report root, diners-center style.
/// </summary>
public sealed record DensityReportDto
{
    public string Currency { get; init; }
    public ExecReportFilter Filter { get; init; }
    public int TotalTables { get; init; }
    public bool HasKitchenTiming { get; init; }
    public StaffingRulesDto Rules { get; init; }
    /// <summary>
    /// A double because it is an average and can be fractional, unlike the whole-table count held
    /// in PeakOccupiedTables.
    /// </summary>
    public double PeakAvgOccupiedTables { get; init; }
    public int PeakOccupiedTables { get; init; }
    public int TotalTakeAway { get; init; }
    public int TotalDelivery { get; init; }
    /// <summary>
    /// The list references are stored as passed, so a builder that keeps a mutable list and changes
    /// it later also changes what this report exposes.
    /// </summary>
    public IReadOnlyList<DensityCellDto> Cells { get; init; }
    public IReadOnlyList<DensitySlotRankDto> Busiest { get; init; }
    public IReadOnlyList<DensitySlotRankDto> Quietest { get; init; }
    public IReadOnlyList<StaffingGapDto> Gaps { get; init; }

    /// <summary>
    /// Parameters share their property names, so each assignment needs this. to target the
    /// property; null or empty collections are accepted and kept as given.
    /// </summary>
    public DensityReportDto(string Currency, ExecReportFilter Filter, int TotalTables,
        bool HasKitchenTiming, StaffingRulesDto Rules, double PeakAvgOccupiedTables,
        int PeakOccupiedTables, int TotalTakeAway, int TotalDelivery,
        IReadOnlyList<DensityCellDto> Cells, IReadOnlyList<DensitySlotRankDto> Busiest,
        IReadOnlyList<DensitySlotRankDto> Quietest, IReadOnlyList<StaffingGapDto> Gaps)
    {
        this.Currency = Currency;
        this.Filter = Filter;
        this.TotalTables = TotalTables;
        this.HasKitchenTiming = HasKitchenTiming;
        this.Rules = Rules;
        this.PeakAvgOccupiedTables = PeakAvgOccupiedTables;
        this.PeakOccupiedTables = PeakOccupiedTables;
        this.TotalTakeAway = TotalTakeAway;
        this.TotalDelivery = TotalDelivery;
        this.Cells = Cells;
        this.Busiest = Busiest;
        this.Quietest = Quietest;
        this.Gaps = Gaps;
    }

    /// <summary>
    /// Out parameters follow the constructor's order exactly, so reordering either one silently
    /// swaps values for code that deconstructs the report by position.
    /// </summary>
    public void Deconstruct(out string Currency, out ExecReportFilter Filter, out int TotalTables,
        out bool HasKitchenTiming, out StaffingRulesDto Rules, out double PeakAvgOccupiedTables,
        out int PeakOccupiedTables, out int TotalTakeAway, out int TotalDelivery,
        out IReadOnlyList<DensityCellDto> Cells, out IReadOnlyList<DensitySlotRankDto> Busiest,
        out IReadOnlyList<DensitySlotRankDto> Quietest, out IReadOnlyList<StaffingGapDto> Gaps)
    {
        Currency = this.Currency;
        Filter = this.Filter;
        TotalTables = this.TotalTables;
        HasKitchenTiming = this.HasKitchenTiming;
        Rules = this.Rules;
        PeakAvgOccupiedTables = this.PeakAvgOccupiedTables;
        PeakOccupiedTables = this.PeakOccupiedTables;
        TotalTakeAway = this.TotalTakeAway;
        TotalDelivery = this.TotalDelivery;
        Cells = this.Cells;
        Busiest = this.Busiest;
        Quietest = this.Quietest;
        Gaps = this.Gaps;
    }
}
