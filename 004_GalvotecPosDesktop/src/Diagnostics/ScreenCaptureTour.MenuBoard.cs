/*
 * Runs a scripted walk through the menu-board admin screens against the demo API and saves a
 * screenshot at each stage. RunAsync mutes sounds, fixes the demo clock, and logs in by PIN as the
 * demo admin. It then switches theme, window size and portrait layout while it steps through the
 * board's tabs, the device-claim wizard, group assignment, thumbnails, last-seen badges, the
 * devices section and an offline refresh. Most UI changes are followed by a fixed Wait before the
 * Screenshot call. Later steps depend on earlier ones: the group assignment loop uses the group
 * that AddGroupCommand creates just before it, and the final step reuses the board found at the
 * start.
 */
namespace Galvotec.Pos.Desktop.Diagnostics;

using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Services.Demo;
using Galvotec.Pos.Desktop.Services.Sound;
using Galvotec.Pos.Desktop.ViewModels;
using Galvotec.Pos.Desktop.ViewModels.Admin;
using Microsoft.Extensions.DependencyInjection;

public sealed partial class ScreenCaptureTour
{
    public async Task RunAsync()
    {
        // Saves a copy of the current sound settings with only Enabled set to false, so the other
        // sound preferences are kept.
        Services.GetRequiredService<ISoundSettingsStore>().Save(Services.GetRequiredService<ISoundSettingsStore>().Current with { Enabled = false });
        var demo = Services.GetRequiredService<DemoPosApi>();
        var now = DateTimeOffset.Now;
        // Counts the days to the next Friday as (5 - dayOfWeek + 7) % 7. On a Wednesday (3) this
        // is (5 - 3 + 7) % 7 = 2. On a Friday it is 0, so today is used. On a Saturday (6) it is
        // 6.
        var friday = now.Date.AddDays((5 - (int)now.DayOfWeek + 7) % 7);
        // The demo menu-board clock always returns 12:30 on that Friday, so screenshots of
        // time-dependent content do not depend on when the tour runs.
        demo.MenuBoardNow = () => friday.AddHours(12.5);
        var api = Services.GetRequiredService<IPosApi>();
        var credentials = Services.GetRequiredService<IDeviceCredentialStore>().Current;
        var pin = new PinLoginRequest
        {
            DeviceId = credentials.DeviceId,
            DeviceSecret = credentials.DeviceSecret,
            Pin = DemoPosApi.DemoPinValue,
        };
        var users = await api.GetLoginUsersAsync(credentials);
        // First throws if no login user has the demo admin role. The chosen user's Id completes
        // the PIN request that was built above.
        pin.UserId = users.First(u => u.RoleName == DemoPosApi.DemoAdminRole).Id;
        var response = await api.PinLoginAsync(pin);
        await Services.GetRequiredService<ISessionFlow>().CompleteLoginAsync(response, rememberPin: true);
        await Wait(900);

        var shell = Services.GetRequiredService<ShellViewModel>();
        Raise(shell);
        Services.GetRequiredService<IThemeService>().Apply(ThemeKind.Dark);
        await SetWindowSize(1366, 768);
        await Services.GetRequiredService<INavigator>().ToAdminSectionAsync<MenuBoardAdminSection>();
        await Wait(1200);
        // If navigation did not reach the admin page, or that page has no menu-board section, the
        // tour ends here with no screenshots.
        if (shell.CurrentPage is not AdminViewModel admin ||
            admin.Sections.OfType<MenuBoardAdminSection>().FirstOrDefault() is not { } board)
            return;

        admin.SelectedSection = board;
        await board.EnsureLoadedAsync();
        await Wait(900);
        await Screenshot("00-menu-board-dark-normal.png");
        // Each portrait capture is followed by a call that turns portrait off again, so the next
        // steps start in the normal layout.
        await SetPortraitLayout(board, true, 0);
        await Screenshot("00-menu-board-dark-portrait.png");
        await SetPortraitLayout(board, false, 0);

        board.SelectedScreen = board.Screens.First(s => s.IsPortrait);
        await Wait(600);
        await Screenshot("01-portrait-screen.png");
        // Single throws if the named demo screen is missing or appears more than once.
        board.SelectedScreen = board.Screens.Single(s => s.Name == DemoPosApi.DemoTvPortrait);
        await Wait(500);
        await SetPortraitLayout(board, true, 300);
        await Screenshot("01-portrait-screen-preview.png");

        board.SetThemeCommand.Execute("Light");
        await Wait(400);
        await Screenshot("01-menu-board-light-normal.png");
        board.SetThemeCommand.Execute("Dark");
        await Wait(400);
        await Screenshot("09-dark-wizard-proof.png");
        await SetPortraitLayout(board, false, 0);

        board.SelectedScreen = board.Screens.First();
        board.Tab = MenuBoardTab.Playlists;
        board.SelectedPlaylistItem = board.PlaylistItems.First(p => p.Name == DemoPosApi.DemoPlaylistMain);
        await Wait(700);
        await Screenshot("02-playlist-recipe.png");
        board.PlaylistPreviewPortrait = true;
        // Editor may be null, in which case no scene is selected. When it is set, Scenes[0] throws
        // on an empty scene list.
        if (board.Editor is { } defaultRecipe) defaultRecipe.SelectedScene = defaultRecipe.Scenes[0];
        await Wait(600);
        await Screenshot("03-playlist-preview-portrait.png");
        board.SelectedPlaylistItem = board.PlaylistItems.First(p => p.Name == DemoPosApi.DemoPlaylistUnsupported);
        board.PlaylistPreviewPortrait = false;
        if (board.Editor is { } unsupportedRecipe) unsupportedRecipe.SelectedScene = unsupportedRecipe.Scenes[0];
        await Wait(600);
        await Screenshot("11-playlist-unsupported-block.png");

        board.Tab = MenuBoardTab.Schedule;
        await Wait(700);
        await Screenshot("04-schedule.png");
        await SetPortraitLayout(board, true, 0);
        await Screenshot("04-schedule-portrait.png");
        await SetPortraitLayout(board, false, 0);

        board.Tab = MenuBoardTab.Media;
        await Wait(500);
        await Screenshot("05-media.png");

        board.Tab = MenuBoardTab.Screens;
        board.OpenWizardCommand.Execute(null);
        board.Wizard.Code = DemoPosApi.DemoTvCode;
        board.Wizard.Name = "Ekran Tanıtımı 87654321";
        await Wait(500);
        await Screenshot("06-claim-device-form.png");
        // The wizard commands run in order: claim, orientation, rotation try, rotation confirm,
        // finish. Each screenshot captures the step just reached.
        await board.WizardClaimCommand.ExecuteAsync(null);
        await Wait(500);
        await Screenshot("07-orientation-test.png");
        await board.WizardOrientationCommand.ExecuteAsync("portrait");
        await Wait(500);
        await Screenshot("08-portrait-test.png");
        await board.WizardTryRotationCommand.ExecuteAsync("Landscape");
        await Wait(500);
        await Screenshot("10-rotation-confirmation.png");
        board.WizardRotationOkCommand.Execute(null);
        await Wait(400);
        await Screenshot("09-finish.png");
        await board.WizardFinishCommand.ExecuteAsync(null);
        await Wait(600);
        await Screenshot("10-device-wizard-connected-screen.png");
        board.CloseWizardCommand.Execute(null);
        await Wait(500);
        Services.GetRequiredService<IThemeService>().Apply(ThemeKind.Light);
        board.SelectedScreen = board.Screens.First();
        await Wait(700);
        await Screenshot("11-light-screens-list.png");
        Services.GetRequiredService<IThemeService>().Apply(ThemeKind.Dark);
        board.SelectedScreen = board.Screens.Single(s => s.Name == DemoPosApi.DemoTvMain);
        board.NewGroupName = "Mutfak";
        await board.AddGroupCommand.ExecuteAsync(null);
        // Assigns both demo screens to the group added above. GroupOptions.Single throws unless
        // exactly one option has that name.
        foreach (var name in new[] { DemoPosApi.DemoTvMain, DemoPosApi.DemoTvPortrait })
        {
            board.SelectedScreen = board.Screens.Single(s => s.Name == name);
            board.EditGroup = board.GroupOptions.Single(o => o.Name == "Mutfak");
            await board.SaveScreenCommand.ExecuteAsync(null);
        }

        await Wait(600);
        await SetPortraitLayout(board, true, 420);
        await Screenshot("16-device-groups-portrait.png");
        await SetPortraitLayout(board, false, 0);
        board.Tab = MenuBoardTab.Media;
        // Awaiting ThumbnailsTask means the thumbnail screenshot is taken only after that task
        // completes.
        await board.ThumbnailsTask;
        await Wait(600);
        await Screenshot("13-thumbnails.png");
        board.Tab = MenuBoardTab.Screens;
        board.SelectedScreen = board.Screens.Single(s => s.Name == DemoPosApi.DemoTvMain);
        board.EditGroup = board.GroupOptions.First();
        // Two calls advance the preview by two scenes before the capture.
        board.NextPreviewSceneCommand.Execute(null);
        board.NextPreviewSceneCommand.Execute(null);
        await Wait(600);
        await Screenshot("17-preview-scene-focus.png");
        // Marks the lost-status demo screen as last seen seven hours ago. The refresh reloads the
        // board so its badges reflect that time.
        demo.SimulateBoardLastSeen(Guid.Parse(DemoPosApi.DemoStatusLostScreenId), TimeSpan.FromHours(7));
        await board.RefreshCommand.ExecuteAsync(null);
        await Wait(600);
        await Screenshot("18-last-seen-badges.png");

        await Services.GetRequiredService<INavigator>().ToAdminSectionAsync<DevicesAdminSection>();
        await Wait(1200);
        // The devices section is optional. If it is not found, its screenshot is skipped and the
        // tour continues.
        if (shell.CurrentPage is AdminViewModel devicesAdmin &&
            devicesAdmin.Sections.OfType<DevicesAdminSection>().FirstOrDefault() is { } devices)
        {
            devicesAdmin.SelectedSection = devices;
            await devices.EnsureLoadedAsync();
            await devices.LoadMenuScreensAsync(CancellationToken.None);
            await Wait(900);
            await Screenshot("19-devices-paired.png");
        }

        await Services.GetRequiredService<INavigator>().ToAdminSectionAsync<MenuBoardAdminSection>();
        await Wait(800);
        // Reuses the admin page and board found at the start rather than looking them up again
        // after navigating back.
        admin.SelectedSection = board;
        // The demo API is offline for a single refresh and capture, then set back online at the
        // end.
        demo.MenuBoardOffline = true;
        await board.RefreshCommand.ExecuteAsync(null);
        await Wait(700);
        await Screenshot("14-knowledge-hints.png");
        demo.MenuBoardOffline = false;
    }
}
