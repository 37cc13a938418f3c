namespace Galvotec.Pos.Desktop.Services.Api;

/// <summary>Routes of the executive (pro) reports.</summary>
public static class ExecRoutes
{
    public const string Base = "/api/v1/reports/pro";
    public const string Summary = Base + "/summary";
    public const string Products = Base + "/products";
    public const string Staff = Base + "/staff";
    public const string Tables = Base + "/table-density";
    public const string Density = Base + "/table-density";
    public const string StockCover = Base + "/stock-cover";
    public const string Cash = Base + "/cash";
    public const string CashSessionFormat = Base + "/cash/sessions/{0}";
    public const string CashStatement = Base + "/cash/statement";
    public const string CashStatementUserParam = "?userId=";
    public const string CashStatementFromParam = "&from=";
    public const string CashStatementToParam = "&to=";
    public const string FilterOptions = Base + "/filter-options";
    public const string Settings = Base + "/settings";
    public const string SortParam = "sort";
    public const string PageParam = "page";
    public const string PageSizeParam = "pageSize";
}
