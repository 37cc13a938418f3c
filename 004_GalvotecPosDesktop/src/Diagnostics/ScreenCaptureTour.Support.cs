/*
 * Logs the app in, opens the admin support section and saves cropped screenshots of it for a dark
 * and a light theme. Services come from _services; login uses the stored device credentials, the
 * first login user with the matching role name and a fixed PIN, and finishes through the session
 * flow before navigating to admin. For each theme it captures the idle section, then the section
 * with two chosen known-issue expanders open, and then the plain section again. If the remote
 * launcher is installed, it also captures an active remote session and then the remote help
 * panels. Keyboard and mouse input to the window is swallowed for the whole run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Sound;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Desktop.ViewModels;
using Galvotec.Pos.Desktop.ViewModels.Admin;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Domain;

namespace Galvotec.Pos.Desktop.Diagnostics;

public sealed partial class ScreenCaptureTour
{
    private async Task CaptureSupportScreensAsync()
    {
        var navigator = _services.GetRequiredService<INavigator>();
        var shell = _services.GetRequiredService<ShellViewModel>();
        var api = _services.GetRequiredService<IPosApi>();
        var themeService = _services.GetRequiredService<IThemeService>();
        // GetService returns null when no order sound service is registered, and the
        // null-conditional call then skips muting.
        _services.GetService<IOrderSoundService>()?.MuteFor(TimeSpan.FromHours(1));

        // Çekim sırasında klavye ve fare girdisini engelle.
        _window.PreviewKeyDown += (_, e) => e.Handled = true;
        // Preview events tunnel from the window down, so marking them handled here keeps every
        // child control from receiving key or mouse presses.
        _window.PreviewMouseDown += (_, e) => e.Handled = true;

        var credentials = _services.GetRequiredService<IDeviceCredentialStore>().Current;

        var pinRequest = new PinLoginRequest
        {
            DeviceId = credentials.DeviceId,
            DeviceSecret = credentials.DeviceSecret,
            Pin = "133337"
        };
        var users = await api.GetLoginUsersAsync(credentials);
        // First throws if no user has this role name, which stops the tour before any login.
        pinRequest.UserId = users.First(u => u.RoleName == "Yönetici").Id;
        var response = await api.PinLoginAsync(pinRequest);
        await _services.GetRequiredService<ISessionFlow>().CompleteLoginAsync(response, true);

        await Pause(900);

        // Admin ekranı: Destek bölümüne geç.
        await navigator.ToAdminAsync();
        await Pause(700);
        // If the current page is not admin or has no support section, no screenshots are taken.
        if (shell.CurrentPage is AdminViewModel admin
            && admin.Sections.OfType<SupportAdminSection>().FirstOrDefault() is { } support)
        {
            admin.SelectedSection = support;
            await support.EnsureLoadedAsync();
            await Pause(800);
            CollapseExpandedOverlay(shell);

            // Her tema varyantı için çekimleri al.
            foreach ((ThemeKind theme, string filePrefix) in LookChoice.Current == AppLook.Klasik
                ? new[] { (ThemeKind.Dark, "admin"),
                          (ThemeKind.Light, "admin-light") }
                : new[] { (ThemeKind.Dark, "admin-dark-gallery"),
                          (ThemeKind.Light, "admin-light-gallery") })
            {
                // LookChoice.Current picks the prefix pair once, before the loop: the Klasik look
                // writes files such as admin-destek.png, and other looks write files such as
                // admin-dark-gallery-destek.png.
                themeService.Apply(theme);
                await SetViewport(1366, 768);

                // Both the flag and the session list are checked so that any leftover session is
                // ended before the idle captures.
                if (support.HasActiveRemote || support.RemoteSessions.Any(s => s.IsActive))
                {
                    await support.EndRemoteCommand.ExecuteAsync(null);
                }
                await Pause(500);
                PrepareCapture(true);
                await Pause(400);
                await SaveCropped(filePrefix + "-canli-alanlar.png");

                var root = _window.Content as DependencyObject;
                var expanders = root != null
                    ? FindVisualChildren<Expander>(root).ToList()
                    : new List<Expander>();
                // Collapsing every expander first means that only the two matched issue codes are
                // open in the next capture.
                foreach (var expander in expanders)
                {
                    expander.IsExpanded = false;
                }
                foreach (var expander in expanders.Where(e =>
                    e.DataContext is KnownIssue issue
                    && (issue.Code == "known-issue-a" || issue.Code == "known-issue-b")))
                {
                    expander.IsExpanded = true;
                }
                await Pause(500);
                // If no issue code matched, FirstOrDefault returns null and nothing is scrolled.
                expanders.FirstOrDefault(e => e.IsExpanded)?.BringIntoView();
                await Pause(400);
                await SaveCropped(filePrefix + "-bilinen-sorunlar.png");

                foreach (var expander in expanders)
                {
                    expander.IsExpanded = false;
                }
                PrepareCapture(true);
                await Pause(500);
                await SaveCropped(filePrefix + "-destek.png");

                // Without the launcher, only this theme's remote captures are skipped, and the
                // loop goes on to the next theme.
                if (!support.Remote.Launcher.IsInstalled)
                {
                    continue;
                }

                // CancellationToken.None means this start cannot be cancelled from the tour.
                await support.Remote.StartAsync(
                    api,
                    request => api.StartRemoteSupportAsync(request),
                    60,
                    "screen-capture-tour",
                    CancellationToken.None);
                // Reloading makes the section show the session that was just started before it is
                // captured.
                await support.ReloadCommand.ExecuteAsync(null);
                await Pause(800);
                CollapseExpandedOverlay(shell);
                await SaveCropped(filePrefix + ".png");

                await support.EndRemoteCommand.ExecuteAsync(null);
                support.ShowRemoteHow = true;
                support.ShowRemoteDetails = true;
                await Pause(600);
                PrepareCapture(false);
                await Pause(400);
                CollapseExpandedOverlay(shell);
                await SaveCropped(filePrefix + "-uzak-destek.png");

                // Resetting these flags means the next theme's first capture starts with the
                // panels hidden.
                support.ShowRemoteHow = false;
                support.ShowRemoteDetails = false;
            }
        }
    }
}
