/*
 * Signs in by PIN as the first login user whose role matches the capture role, finishes the
 * session flow, then snaps the opening screen with the notification bell closed and open. It then
 * runs the capture pass once per theme at 1366x768, and twice more in light theme at 1280x800 and
 * 1920x1080. Helpers here wait on the UI dispatcher between steps, and all of them work on the
 * shared window and service provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Services.Licensing;
using Galvotec.Pos.Desktop.ViewModels;
using Galvotec.Pos.Desktop.ViewModels.Admin;
using Galvotec.Pos.Desktop.ViewModels.Licensing;
using Microsoft.Extensions.DependencyInjection;

namespace Galvotec.Pos.Desktop.Diagnostics;

/// <summary>
/// Dev-only tour that captures screenshots of key screens in light and dark themes
/// at several window sizes.
/// </summary>
public sealed partial class ScreenCaptureTour
{
    /// <summary>
    /// Yielding at ApplicationIdle both before and after the delay lets queued layout and render
    /// work drain first, and lets anything started during the delay drain too.
    /// </summary>
    private static async Task WaitFrameAsync(int ms)
    {
        await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
        await Task.Delay(ms);
        await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
    }

    /// <summary>Resets every visible ScrollViewer bound to the given admin section that lies
    /// left of x = 900: to its top, or to fromEnd above its bottom when toEnd is set.</summary>
    private async Task EnsureAdminTabAsync(MenuBoardAdminSection mb, bool toEnd = false, double fromEnd = 0)
    {
        if (!(_window.Content is FrameworkElement content)) return;
        // The walk starts from the content's logical children and then descends through visual
        // children. Without the early return above, a window whose content is not a
        // FrameworkElement would have no root to walk from.
        var stack = new Stack<DependencyObject>(new LogicalTreeEnumerable<DependencyObject>(content));
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            if (node is ScrollViewer sv && sv.IsVisible
                && (sv.DataContext == mb)
                && sv.ScrollableHeight > 0)
            {
                // only scroll viewers left of the editor column are reset
                var chainXs = sv.TransformToAncestor(content).Transform(new Point(0, 0));
                // chainXs is the viewer's top-left corner in content coordinates.
                if (chainXs.X < 900)
                {
                    if (toEnd)
                    {
                        // Example: ScrollableHeight 1200 and fromEnd 300 give offset 900. A
                        // fromEnd larger than the height clamps to 0, the top.
                        sv.ScrollToVerticalOffset(Math.Max(0, sv.ScrollableHeight - fromEnd));
                    }
                    else
                    {
                        sv.ScrollToHome();
                    }
                }
            }
            // Children are pushed last to first, so they pop first to last, giving a depth-first
            // walk in visual order.
            for (var i = VisualTreeHelper.GetChildrenCount(node) - 1; i >= 0; i--)
            {
                stack.Push(VisualTreeHelper.GetChild(node, i));
            }
        }
        await WaitFrameAsync(500);
    }

    public async Task ExecuteAsync()
    {
        var navigator = _services.GetRequiredService<INavigator>();
        var shell = _services.GetRequiredService<ShellViewModel>();
        var api = _services.GetRequiredService<IPosApi>();
        var dialogs = _services.GetRequiredService<IDialogService>();
        var theme = _services.GetRequiredService<IThemeService>();

        var creds = _services.GetRequiredService<IDeviceCredentialStore>().Current;

        var pin0 = new PinLoginRequest
        {
            DeviceId = creds.DeviceId,
            DeviceSecret = creds.DeviceSecret,
            Pin = CaptureStrings.Pin(),
        };
        var loginUsers = await api.GetLoginUsersAsync(creds);
        // First throws InvalidOperationException when no user has the capture role, which ends the
        // tour before any shot is taken.
        pin0.UserId = loginUsers.First(u => u.RoleName == CaptureStrings.LoginRole()).Id;
        LoginResponse pinResult = await api.PinLoginAsync(pin0);
        await _services.GetRequiredService<ISessionFlow>().CompleteLoginAsync(pinResult, true);
        await WaitFrameAsync(900);

        await Window(1366, 768);
        await Snap(CaptureStrings.FirstShotName());
        shell.Bell.IsOpen = true;
        await WaitFrameAsync(500);
        await Snap(CaptureStrings.BellShotName());
        shell.Bell.IsOpen = false;
        await WaitFrameAsync(300);
        ClickXHubUpsell(shell);

        // The light pass uses an empty label. The last argument passed to CaptureScreensAsync is
        // true only for light.
        var themeScenarios = new[] { (false, string.Empty), (true, CaptureStrings.DarkLabel()) };
        foreach (var (dark, label) in themeScenarios)
        {
            theme.Apply(dark ? ThemeKind.Dark : ThemeKind.Light);
            await Window(1366, 768);
            await CaptureScreensAsync(navigator, shell, api, dialogs, label, !dark);
        }
        // Light is restored here because the theme loop leaves dark applied.
        theme.Apply(ThemeKind.Light);
        await Window(1280, 800);
        await CaptureScreensAsync(navigator, shell, api, dialogs, CaptureStrings.MediumSizeLabel(), false);
        await Window(1920, 1080);
        await CaptureScreensAsync(navigator, shell, api, dialogs, CaptureStrings.LargeSizeLabel(), false);
    }
}
