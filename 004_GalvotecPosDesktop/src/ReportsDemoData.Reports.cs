using Galvotec.Pos.Contracts.Reports.Executive;

namespace Galvotec.Pos.Desktop;

/// <summary>The executive reports the demo API asks this history for.</summary>
internal sealed partial class ReportsDemoData
{
    /// <summary>Summary page (KPIs, chart, heat map, shares, forecast, alerts).</summary>
    public ExecSummaryDto Summary(ExecReportFilter filter, bool canViewCost, IReadOnlyList<StockCoverRowDto> stockCoverWindow, decimal cashOverThreshold)
        => new ExecutiveReports.ExecReportService(this).BuildSummary(filter, canViewCost, stockCoverWindow, cashOverThreshold);
}

internal sealed partial class ReportsDemoData
{
    /// <summary>Product performance page (ranked rows, categories, menu engineering).</summary>
    public ProductPerformanceDto Products(ExecReportFilter filter, ProductSort sort, int page, int pageSize, bool costAccess)
        => new ExecutiveReports.PerformanceReportService(this).Products(filter, sort, page, pageSize, costAccess);

    /// <summary>Staff performance page.</summary>
    public StaffReportDto Staff(ExecReportFilter filter) => new ExecutiveReports.PerformanceReportService(this).Staff(filter);
}
