/*
 * Drives the app through a scripted tour for screen captures. It resizes the content host, logs in
 * through the PIN flow with the stored device credentials, and opens the admin update section. It
 * then captures that section under several hand-built update statuses, shows the update progress
 * overlay for one more capture and ends the tour. All services come from the shared _services
 * container. The steps run strictly in order, and the fixed delays and Settle calls between them
 * let navigation and layout finish before the next step reads page state or captures.
 */
using System.Windows;
using System.Windows.Controls;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Sales;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Services.Demo;
using Galvotec.Pos.Desktop.Services.Update;
using Galvotec.Pos.Desktop.ViewModels;
using Galvotec.Pos.Desktop.ViewModels.Activity;
using Galvotec.Pos.Desktop.ViewModels.Admin;
using Galvotec.Pos.Desktop.ViewModels.Hub;
using Galvotec.Pos.Desktop.ViewModels.Inventory;
using Galvotec.Pos.Desktop.ViewModels.Reports;
using Galvotec.Pos.Desktop.ViewModels.Sales;
using Galvotec.Pos.Desktop.ViewModels.Staff;
using Galvotec.Pos.Desktop.ViewModels.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace Galvotec.Pos.Desktop.Diagnostics;

public sealed partial class ScreenCaptureTour
{
    private async Task RunTourAsync()
    {
        var navigator = _services.GetRequiredService<INavigator>();
        var shell = _services.GetRequiredService<ShellViewModel>();
        var api = _services.GetRequiredService<IPosApi>();
        var demo = _services.GetRequiredService<DemoPosApi>();
        var cred = _services.GetRequiredService<IDeviceCredentialStore>().Current;
        // The light theme is applied before login and navigation, so every capture below renders
        // with the same theme.
        _services.GetRequiredService<IThemeService>().Apply(ThemeKind.Light);

        // Sizing happens first, so the login and every later screen are laid out at 1366 by 768.
        await ResizeAsync(1366, 768);
        // The login user is the first one whose RoleName equals AYa.aPq(). If no user matches,
        // First throws and the tour stops before any capture.
        var loginUsers = await api.GetLoginUsersAsync(cred);
        var loginRequest = new PinLoginRequest
        {
            DeviceId = cred.DeviceId,
            DeviceSecret = cred.DeviceSecret,
            Pin = AYa.aVz(),
            UserId = loginUsers.First(u => u.RoleName == AYa.aPq()).Id
        };
        var login = await api.PinLoginAsync(loginRequest);
        await _services.GetRequiredService<ISessionFlow>().CompleteLoginAsync(login, true);
        await DelayAsync(900);
        Settle(shell);

        var version = HelpViewModel.AppVersionShort;
        // A version string that does not parse falls back to 1.0.0.
        var v = UpdateReminderPolicy.TryParseVersion(version) ?? new Version(1, 0, 0);
        // The next version keeps major and minor and adds 2 to the build, joined by the AYa.QF()
        // separator. For example, the 1.0.0 fallback gives the parts 1, 0 and 2.
        var nextVersion = $"{v.Major}{AYa.QF()}{v.Minor}{AYa.QF()}{v.Build + 2}";
        // The clock is read once, so every synthetic timestamp below is offset from the same
        // instant.
        var now = DateTimeOffset.Now;
        await navigator.ToAdminAsync();
        await DelayAsync(800);
        Settle(shell);
        // The captures and FinishTour only run when the admin page is current and has an update
        // section. Otherwise the method returns without finishing the tour.
        if (shell.CurrentPage is AdminViewModel admin &&
            admin.Sections.OfType<UpdateAdminSection>().FirstOrDefault() is { } update)
        {
            admin.SelectedSection = update;
            await DelayAsync(600);
            // This status is up to date, with a pending entry for the next version and a last
            // result moving from the current version to the next one 13 minutes ago.
            var updateCurrent = new global::Galvotec.Pos.Contracts.Update.UpdateStatusDto(
                global::Galvotec.Pos.Contracts.Update.UpdateState.UpToDate,
                nextVersion,
                version,
                AYa.BCv(),
                new global::Galvotec.Pos.Contracts.Update.UpdatePendingDto(
                    AYa.Rq(),
                    nextVersion,
                    nextVersion,
                    false,
                    null,
                    true,
                    false),
                Array.Empty<string>(),
                null,
                now.AddMinutes(-4),
                null,
                new global::Galvotec.Pos.Contracts.Update.UpdateResultDto(
                    AYa.RU(),
                    version,
                    nextVersion,
                    AYa.BHt(),
                    AYa.BHU(),
                    now.AddMinutes(-13)),
                AYa.BHu(),
                false,
                Array.Empty<string>(),
                null,
                null,
                nextVersion);
            await CaptureObservationAsync(AYa.BHV(), updateCurrent);
            // This status has no pending entry and reports the current version in each version
            // slot.
            var candidates = new global::Galvotec.Pos.Contracts.Update.UpdateStatusDto(
                global::Galvotec.Pos.Contracts.Update.UpdateState.UpToDate,
                version,
                version,
                AYa.BCv(),
                null,
                Array.Empty<string>(),
                null,
                now.AddMinutes(-4),
                null,
                new global::Galvotec.Pos.Contracts.Update.UpdateResultDto(
                    AYa.Rq(),
                    AYa.BHv(),
                    version,
                    AYa.BHt(),
                    AYa.BHU(),
                    now.AddMinutes(-7)),
                AYa.BHu(),
                false,
                Array.Empty<string>(),
                null,
                null,
                version);
            await CaptureObservationAsync(AYa.BHW(), candidates);
            // The same two-item array fills both the Blockers and WorkBlockers positions of the
            // ready-to-install status.
            var blockers = new[] { AYa.BHw(), AYa.BHX() };
            var updateReady = new global::Galvotec.Pos.Contracts.Update.UpdateStatusDto(
                global::Galvotec.Pos.Contracts.Update.UpdateState.ReadyToInstall,
                version,
                version,
                AYa.BCv(),
                new global::Galvotec.Pos.Contracts.Update.UpdatePendingDto(
                    AYa.RU(),
                    nextVersion,
                    nextVersion,
                    false,
                    AYa.BHx(),
                    true,
                    true),
                blockers,
                null,
                now.AddMinutes(-4),
                null,
                new global::Galvotec.Pos.Contracts.Update.UpdateResultDto(
                    AYa.RU(),
                    AYa.BHv(),
                    version,
                    AYa.BHt(),
                    AYa.BHU(),
                    now.AddDays(-1)),
                AYa.BHu(),
                RequiresPilotSignoff: false,
                blockers,
                null,
                null,
                CurrentVersion: version);
            await CaptureObservationAsync(AYa.BHY(), updateReady);
            // The with expression copies the ready status, switches it to Downloading and empties
            // both blocker lists, leaving every other field unchanged.
            await CaptureObservationAsync(AYa.BHy(), updateReady with
            {
                State = global::Galvotec.Pos.Contracts.Update.UpdateState.Downloading,
                Blockers = Array.Empty<string>(),
                WorkBlockers = Array.Empty<string>()
            });
            // The demo API is handed the up-to-date status before the section's OnSelectedAsync
            // runs again.
            demo.SetUpdateStatus(updateCurrent);
            await update.OnSelectedAsync();
            // The overlay capture only happens when the shell exposes an update progress object.
            // If it does not, the tour goes straight to FinishTour.
            if (shell.UpdateProgress is { } progress)
            {
                // Automatic polling is switched off before Show, so the overlay shows the status
                // passed to Apply below.
                progress.AutoPoll = false;
                progress.Show(nextVersion, AYa.BHZ());
                progress.Apply(global::Galvotec.Pos.Desktop.Services.Update.UpdateObservation.Status, updateCurrent);
                progress.Apply(global::Galvotec.Pos.Desktop.Services.Update.UpdateObservation.Status, updateCurrent);
                await DelayAsync(600);
                await CaptureAsync(AYa.BHz());
                // Continue runs only after the overlay has been captured, followed by a short
                // pause before the tour finishes.
                progress.ContinueCommand.Execute(null);
                await DelayAsync(300);
            }

            FinishTour();
        }
    }

    /// <summary>
    /// Records the target size, then resizes the host so its inner content ends up at that size.
    /// The host gets the target plus the gap between its own actual size and the content's. For
    /// example, a host 1400 wide around content 1380 wide gives a 20 gap, so a target width of 1366
    /// sets the host to 1386.
    /// </summary>
    private async Task ResizeAsync(double width, double height)
    {
        _size = new Size(width, height);
        // Content that has not been laid out yet reports an ActualWidth of 0. In that case only
        // _size changes and the host is left alone.
        if (_contentControl!.Content is FrameworkElement element && element.ActualWidth > 0)
        {
            _contentControl.Width = width + (_contentControl.ActualWidth - element.ActualWidth);
            _contentControl.Height = height + (_contentControl.ActualHeight - element.ActualHeight);
        }

        await DelayAsync(600);
    }
}
