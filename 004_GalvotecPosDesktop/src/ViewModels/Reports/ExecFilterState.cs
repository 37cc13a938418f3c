/*
 * Immutable record bundling one executive report filter selection: preset, date range, comparison
 * settings, chart granularity, optional area, category, user, payment, hour-range filters and tab.
 */
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Reports.Executive;

namespace Galvotec.Pos.Desktop.ViewModels.Reports;

public sealed record ExecFilterState(
    ReportPreset Preset,
    DateOnly From,
    DateOnly To,
    bool CompareEnabled,
    ComparisonMode CompareMode,
    ChartGranularity Granularity,
    Guid? AreaId,
    Guid? CategoryId,
    Guid? UserId,
    PaymentType? Payment,
    int? FromHour,
    int? ToHour,
    ExecReportTab? Tab);
