/*
 * Scripts a screenshot tour of the menu-board admin flow by driving the app's own view-models and
 * services from the DI container. It mutes sound, resets the demo API's menu board, logs in
 * through the device credentials and session flow, then shows the shell in dark theme at 1366x768.
 * Each wizard and grouping step is followed by a delay so bindings and layout settle before
 * CaptureAsync records the window. Later steps depend on earlier ones, and the tour ends with one
 * capture of the devices section.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Services.Demo;
using Galvotec.Pos.Desktop.Services.Sound;
using Galvotec.Pos.Desktop.ViewModels;
using Galvotec.Pos.Desktop.ViewModels.Admin;
using Microsoft.Extensions.DependencyInjection;

namespace Galvotec.Pos.Desktop.Diagnostics;

/// <summary>
/// Dev-time screenshot helper. Drives the same view-models + demo API the app
/// uses, so captures mirror real flows. Sound is muted first.
/// </summary>
public sealed partial class ScreenCaptureTour
{
    private async Task CaptureMenuBoardAsync()
    {
        var soundStore = _services.GetRequiredService<ISoundSettingsStore>();
        // The record `with` copy changes only Enabled, and the settings are saved before any step
        // that could play a sound.
        soundStore.Save(soundStore.Current with { Enabled = false });
        _services.GetRequiredService<DemoPosApi>().MenuBoardStartEmpty();

        var api = _services.GetRequiredService<IPosApi>();
        DeviceCredentials credentials = _services.GetRequiredService<IDeviceCredentialStore>().Current;
        // First throws if no login user matches the role filter, which aborts the whole tour.
        LoginResponse login = await api.PinLoginAsync(new PinLoginRequest
        {
            DeviceId = credentials.DeviceId,
            DeviceSecret = credentials.DeviceSecret,
            Pin = "",
            UserId = (await api.GetLoginUsersAsync(credentials)).First(u => u.RoleName == "").Id,
        });
        await _services.GetRequiredService<ISessionFlow>().CompleteLoginAsync(login, true);
        await DelayAsync(900);

        var shell = _services.GetRequiredService<ShellViewModel>();
        ShowShell(shell);
        _services.GetRequiredService<IThemeService>().Apply(ThemeKind.Dark);
        await ResizeAsync(1366d, 768d);

        await _services.GetRequiredService<INavigator>().ToAdminSectionAsync<MenuBoardAdminSection>();
        await DelayAsync(1200);
        // If navigation did not land on the admin page or the section is absent, the tour stops
        // without further captures.
        if (shell.CurrentPage is not AdminViewModel admin
            || admin.Sections.OfType<MenuBoardAdminSection>().FirstOrDefault() is not { } board)
        {
            return;
        }

        admin.SelectedSection = board;
        await board.EnsureLoadedAsync();
        await DelayAsync(700);

        ((ICommand)board.OpenWizardCommand).Execute(null);
        // First wizard pass: claim, pick an orientation, then capture the wizard, the finished
        // state and the board after closing.
        board.Wizard.Code = "";
        board.Wizard.Name = "";
        await board.WizardClaimCommand.ExecuteAsync(null);
        await board.WizardOrientationCommand.ExecuteAsync("");
        await DelayAsync(600);
        await CaptureAsync("");
        await board.WizardFinishCommand.ExecuteAsync(null);
        await DelayAsync(500);
        await CaptureAsync("");
        await board.CloseWizardCommand.ExecuteAsync(null);
        await DelayAsync(600);
        await CaptureAsync("");

        ((ICommand)board.OpenWizardCommand).Execute(null);
        board.Wizard.Code = "";
        board.Wizard.Name = "";
        await board.WizardClaimCommand.ExecuteAsync(null);
        await board.WizardOrientationCommand.ExecuteAsync("");
        // Last throws if there are no neighbor options; choosing one sends this pass through the
        // group step instead of finish.
        board.Wizard.Neighbor = board.Wizard.NeighborOptions.Last();
        await DelayAsync(600);
        await CaptureAsync("");
        await board.WizardGroupNextCommand.ExecuteAsync(null);
        await board.CloseWizardCommand.ExecuteAsync(null);
        await DelayAsync(800);
        // Scrolls the board to the top so each capture starts from the same position.
        await ScrollBoardAsync(board, true, 0d);
        await DelayAsync(400);
        await CaptureAsync("");

        // Single throws unless the wizard passes produced exactly one group row.
        BoardGroupRow group = board.GroupRows.Single();
        // Take(2) also works when the group has fewer than two assignments.
        foreach (BoardAssignmentRow row in group.Assignments.Take(2))
        {
            row.Screen = row.Screens.Last();
        }
        RefreshLayout();
        await DelayAsync(600);
        await ScrollBoardAsync(board, true, 0d);
        await CaptureAsync("");

        ((ICommand)group.SetStaggerCommand).Execute(null);
        await DelayAsync(500);
        await CaptureAsync("");

        await _services.GetRequiredService<INavigator>().ToAdminSectionAsync<DevicesAdminSection>();
        await DelayAsync(1200);
        // Unlike the menu board check, a missing devices section just skips the final capture.
        if (shell.CurrentPage is AdminViewModel devicesAdmin
            && devicesAdmin.Sections.OfType<DevicesAdminSection>().FirstOrDefault() is { } devices)
        {
            devicesAdmin.SelectedSection = devices;
            await devices.EnsureLoadedAsync();
            // CancellationToken.None means the screen load cannot be cancelled.
            await devices.LoadMenuScreensAsync(CancellationToken.None);
            await DelayAsync(900);
            await CaptureAsync("");
        }
    }
}
