using Galvotec.Pos.Desktop.ViewModels.Reports;
using Galvotec.Pos.Desktop.ViewModels.Reports.Ops;
using Microsoft.Extensions.DependencyInjection;

namespace Galvotec.Pos.Desktop.Services;

/// <summary>
/// DI registration for the operational exec tabs. Its own class
/// because the analytics tabs and these were built in parallel and both put registrations
/// in <c>App</c> – a second method keeps that collision trivial to resolve.
/// Combine with <c>AddExecReports</c> before the reports host resolves
/// its tab set:
/// <code>
/// services.AddExecReports();   // owns the host, the 5 analytics tabs, the file service
/// services.AddExecOps();       // owns the 3 operational tabs
/// </code>
/// </summary>
public static class ExecOpsSetup
{
    /// <summary>
    /// Adds the three operational tabs as additional IExecReportTab registrations; the host sees
    /// them only if it resolves the whole enumerable after this runs.
    /// </summary>
    public static IServiceCollection AddExecOps(this IServiceCollection services)
    {
        services.AddTransient<IExecReportTab, ExecTablesTabViewModel>();
        services.AddTransient<IExecReportTab, ExecDensityTabViewModel>();
        services.AddTransient<IExecReportTab, ExecCashTabViewModel>();
        return services;
    }
}
