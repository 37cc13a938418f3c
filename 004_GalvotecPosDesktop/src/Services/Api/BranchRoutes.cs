using Galvotec.Pos.Contracts;

namespace Galvotec.Pos.Desktop.Services.Api;

/// <summary>Routes of the branch (multi-location) features.</summary>
public static class BranchRoutes
{
    public const string Profile = PosApi.Routes.BranchProfile;
    public const string MenuPackageImports = PosApi.Routes.BranchMenuPackages;
    public const string MenuPackageImport = PosApi.Routes.BranchMenuPackageImport;
    public const string ReportExport = PosApi.Routes.BranchReportPackage;
}
