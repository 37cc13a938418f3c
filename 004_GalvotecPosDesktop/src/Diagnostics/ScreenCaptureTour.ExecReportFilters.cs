/*
 * Drives the desktop app through a scripted visit to the reports screen and saves a screen capture
 * of it. It tells the demo backend to return empty executive filter options after a delay, then
 * logs in by PIN and records the license status. Next it opens reports, picks today's preset with
 * the extra filters shown, logs the selected report's state and captures the screen.
 */
using System.Windows.Threading;

using CommunityToolkit.Mvvm.Input;

using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Contracts.Catalog;
using Galvotec.Pos.Contracts.Common;
using Galvotec.Pos.Contracts.Connections;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Services.Demo;
using Galvotec.Pos.Desktop.ViewModels;
using Galvotec.Pos.Desktop.ViewModels.Reports;
using Galvotec.Pos.Desktop.Views;
using Galvotec.Pos.Desktop.Views.Dialogs;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Desktop.Diagnostics;

public sealed partial class ScreenCaptureTour
{
    public async Task RunAsync()
    {
        var api = services.GetRequiredService<IPosApi>();

        var demo = services.GetRequiredService<DemoPosApi>();
        // The 600 ms option delay is shorter than the 2000 ms wait after navigation, so the empty
        // options should have arrived before the filters are changed.
        demo.EmptyExecFilterOptions = true;
        demo.ExecFilterOptionsDelay = TimeSpan.FromMilliseconds(600);

        var creds = services.GetRequiredService<IDeviceCredentialStore>().Current;
        var users = await api.GetLoginUsersAsync(creds);
        // First throws if no login user has this role name.
        var barisG = users.First(u => u.RoleName == PosRoleNames.Baris);
        var pinG = Text.PinBaris;

        var login = await api.PinLoginAsync(new PinLoginRequest
        {
            DeviceId = creds.DeviceId,
            DeviceSecret = creds.DeviceSecret,
            Pin = pinG,
            UserId = barisG.Id
        });
        await services.GetRequiredService<ISessionFlow>().CompleteLoginAsync(login, rememberDevice: true);

        services.GetRequiredService<ILicenseState>().Update(await api.GetLicenseStatusAsync());

        await DelayAsync(800);

        await services.GetRequiredService<INavigator>().ToReportsAsync();
        await DelayAsync(2000);

        // Nothing is captured when the current page is not reports or it has no exec report.
        if (services.GetRequiredService<ShellViewModel>().CurrentPage is ReportsViewModel r
            && r.Exec is { } exec)
        {
            exec.Filter.SelectPresetCommand.Execute(ReportPreset.Today);
            exec.Filter.ShowMore = true;
            await DelayAsync(1500);
            // Records the selection key, its data flag and the notice so the log can be checked
            // against the image.
            logger.LogInformation("ExecReportTourCheckin: сэçим={sel}; нетаҗ={hd}; билдириш={n}",
                exec.Selected?.Key, exec.Selected?.HasData, exec.Notice);
            await CaptureAsync("reports");
        }
    }
}
