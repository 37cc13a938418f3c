/*
 * Walks the reports module through a fixed screenshot sequence on demo data. RunAsync resolves its
 * services from the shared provider into the class fields, opens reports, then visits the
 * executive tabs in a set order and pauses before each snap. Tab-specific steps cast
 * _host.Selected, so each one depends on the SnapTabAsync call just before it. RunDemoRootAsync
 * only prepares demo state and takes no captures.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using Galvotec.Pos.Contracts.Bridge;
using Galvotec.Pos.Contracts.DbExport;
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Contracts.Slots;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Services.Demo;
using Galvotec.Pos.Desktop.ViewModels;
using Galvotec.Pos.Desktop.ViewModels.Reports;
using Galvotec.Pos.Desktop.ViewModels.Reports.Ops;
using Galvotec.Pos.Desktop.Infrastructure;

namespace Galvotec.Pos.Desktop.Diagnostics;

/// <summary>
/// Taur po izvještajnom modulu: prolazi kroz stranice izvještaja na demo podacima
/// i snima screenshot svake.
/// </summary>
public sealed partial class ScreenCaptureTour
{
    public async Task RunAsync()
    {
        _api = _svc.GetRequiredService<IPosApi>();
        _svc.GetRequiredService<DemoPosApi>().EnableAllModules();

        _device = _svc.GetRequiredService<IDeviceCredentialStore>().Current;
        await SnapPageAsync("tour-00-a", "tour-00-b");

        var nav = _svc.GetRequiredService<INavigator>();
        var shell = _svc.GetRequiredService<ShellViewModel>();
        await nav.ToReportsAsync();
        await Pause(1500);
        // Ends the tour without an error if navigation did not reach the reports page or the page
        // has no executive host. Every later step reads _host.
        if (shell.CurrentPage is not ReportsViewModel r) return;
        _host = r.Exec;
        if (_host is null) return;
        await SnapTabAsync(ExecReportTab.Excel, "tour-01", 1800);

        // Period pill: otvoren picker
        _host.Filter.IsExpanded = true;
        await Pause(500);
        await Snap("tour-02");
        _host.Filter.IsExpanded = false;
        await Pause(300);

        // Takes the last viewer in the window tree that can scroll. If none overflows, tour-03 is
        // skipped. Scrolling back home means later captures start at the top.
        var sv = Descendants<ScrollViewer>(_window).LastOrDefault(s => s.ScrollableHeight > 0);
        if (sv is not null)
        {
            sv.ScrollToEnd();
            await Pause(500);
            await Snap("tour-03");
            sv.ScrollToHome();
            await Pause(300);
        }

        await SnapTabAsync(ExecReportTab.Tekuci, "tour-04", 1500);
        await SnapTabAsync(ExecReportTab.Trendovi, "tour-05", 1500);
        await SnapTabAsync(ExecReportTab.Lokacije, "tour-06", 1500);
        await SnapTabAsync(ExecReportTab.Stolovi, "tour-07", 1500);

        // The drill-in runs only when the Stolovi tab is selected and has tiles. Otherwise the
        // tour goes on to Artikli without it.
        if (_host.Selected is ExecTablesTabViewModel t && t.Tiles.Count > 0)
        {
            t.SelectTileCommand.Execute(t.Tiles[0]);
            await Pause(500); // drill-in ide u pozadini; čekaj da se učita
        }
        await SnapTabAsync(ExecReportTab.Artikli, "tour-08", 1500);
        await SnapTabAsync(ExecReportTab.Blagajna, "tour-09", 1500);

        if (_host.Selected is ExecCashTabViewModel cash)
        {
            // Prefers a session whose Closed is null and otherwise falls back to the first
            // session. With no sessions, tour-10 is skipped.
            var open = cash.Sessions.FirstOrDefault(s => s.Closed is null) ?? cash.Sessions.FirstOrDefault();
            if (open is not null)
            {
                cash.SelectedSession = open; // timeline
                await Pause(1000);
                await Snap("tour-10");
                // Cleared so that the timeline selection does not carry into tour-11 and tour-12.
                cash.SelectedSession = null;
            }
            // First throws if no chip matches the view, and that ends the tour here.
            cash.SelectViewCommand.Execute(cash.ViewChips.First(c => c.View == ExecCashView.ZbirBloga));
            await Pause(800); // zbir bloga
            await Snap("tour-11");
            cash.SelectViewCommand.Execute(cash.ViewChips.First(c => c.View == ExecCashView.AutoIzdaniRaw));
            await Pause(1500); // raw agregacije
            await Snap("tour-12");
        }

        await SnapPageAsync("tour-13-a", "tour-13-b");

        // Ponovni ulazak u izvještaje s unaprijed odabranim tabom.
        _svc.GetRequiredService<IExecFilterStore>().PendingTab = ExecReportTab.Blagajna;
        await nav.ToReportsAsync();
        await Pause(1500);
        await Snap("tour-14");
    }

    /// <summary>Priprema demo okruženja: licenca, svi moduli, zatvoreni dijalozi.</summary>
    public async Task RunDemoRootAsync(DemoPosApi demo, IDialogService dialogs)
    {
        // Puts the demo license into the trial state before modules are enabled and dialogs are
        // closed.
        demo.SetLicense(Galvotec.Pos.Contracts.Licensing.LicenseStateCode.Trial, false, true);
        demo.EnableAllModules();
        await Pause(1000);
        dialogs.CloseAll();
        await Pause(300);
    }
}
