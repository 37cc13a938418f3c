using Galvotec.Pos.Contracts.Reports.Executive;

namespace Galvotec.Pos.Desktop.Services.Api;

/// <summary>Routes of the executive (pro) reports.</summary>
public static class ExecRoutes
{
    public const string Base = ExecReportRoutes.Base;
    public const string Summary = ExecReportRoutes.Summary;
    public const string Products = ExecReportRoutes.Products;
    public const string Staff = ExecReportRoutes.Staff;
    public const string Tables = Base + "/write-offs";
    public const string Density = Base + "/table-density";
    public const string StockCover = ExecReportRoutes.StockCover;
    public const string Cash = ExecReportRoutes.Cash;
    public const string CashSessionFormat = ExecReportRoutes.CashSessionTemplate;
    public const string CashStatement = ExecReportRoutes.CashStatement;
    public const string CashStatementUserParam = "?userId=";
    public const string CashStatementFromParam = "&from=";
    public const string CashStatementToParam = "&to=";
    public const string FilterOptions = ExecReportRoutes.FilterOptions;
    public const string Settings = ExecReportRoutes.Settings;
    public const string SortParam = "sort";
    public const string PageParam = "page";
    public const string PageSizeParam = "pageSize";
}
