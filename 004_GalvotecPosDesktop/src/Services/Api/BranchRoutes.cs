namespace Galvotec.Pos.Desktop.Services.Api;

/// <summary>Routes of the branch (multi-location) features.</summary>
public static class BranchRoutes
{
    public const string Profile = "/api/v1/branch/profile";
    public const string MenuPackageImports = "/api/v1/branch/menu-packages";
    public const string MenuPackageImport = "/api/v1/branch/menu-packages/import";
    public const string ReportExport = "/api/v1/branch/report-package";
}
