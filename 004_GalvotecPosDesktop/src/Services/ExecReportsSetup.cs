using Galvotec.Pos.Desktop.ViewModels.Reports;
using Galvotec.Pos.Desktop.ViewModels.Reports.Ops;
using Microsoft.Extensions.DependencyInjection;

namespace Galvotec.Pos.Desktop.Services;

/// <summary>
/// DI registration call for <c>Galvotec.Pos.Desktop.ViewModels.Reports</c>. Lives
/// in Desktop (not in the ViewModels project) for the same reason the themes
/// live in Desktop's <c>Themes/</c> while the pages live elsewhere: the host
/// project wires everything up, the library project only declares it. The
/// three operational tabs (the <c>Reports.Ops</c> folder) are appended here as a
/// parallel call – one line, nothing else touched.
/// </summary>
public static class ExecReportsSetup
{
    public static IServiceCollection AddExecReports(this IServiceCollection services)
    {
        // Singleton, not transient: the store holds ONLY the date/period (the
        // filter-bar Bellek), so the tabs observe one shared window – which is the
        // upstream-iPOS behaviour the cashier built – without tying that window to a
        // cashier or drawer: the drawer letter joins a request per call, so Bellek
        // never asked the server the wrong drawer's question, it moved the window the
        // wrong till went to collect a fiscal report over.
        services.AddSingleton<IExecFilterStore, ExecFilterStore>();

        // Singleton with no state: one export per press, the result rides in the
        // ViewModel, not here. Registered by the same +1 setup line as the host,
        // so the file write and the toast live in one place instead of
        // five tabs' views reaching for App.FileSaving/ToastService.
        services.AddSingleton<IReportFileService, ReportFileService>();

        // Transient: it is built fresh on every navigation Act (BeforeAsync) because it
        // hosts state-bearing tabs (pickers with items, search text); a singleton host would
        // leak the last visit's filter state and items.
        services.AddTransient<ExecReportsHostViewModel>();
        // Four analytics tabs are listed here; with the three from AddExecOps the host sees seven
        // tabs, in registration order.
        services.AddTransient<IExecReportTab, ExecSummaryTabViewModel>();
        services.AddTransient<IExecReportTab, ExecProductsTabViewModel>();
        services.AddTransient<IExecReportTab, ExecStaffTabViewModel>();
        services.AddTransient<IExecReportTab, ExecStockCoverTabViewModel>();
        // Called from here, so callers of AddExecReports must not also call AddExecOps or the
        // three operational tabs would be registered twice.
        ExecOpsSetup.AddExecOps(services);
        return services;
    }
}
