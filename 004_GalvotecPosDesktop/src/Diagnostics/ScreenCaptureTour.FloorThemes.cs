/*
 * Signs in automatically with the device credentials and the first user whose role is Admin, then
 * opens the floor screen at two window sizes in light and dark themes and captures each one. Login
 * finishes through the session flow before any navigation happens. The light theme is set again at
 * the end.
 */
using Microsoft.Extensions.DependencyInjection;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.ViewModels;

namespace Galvotec.Pos.Desktop.Diagnostics;

/// <summary>
/// Ekran turu: giriş yapar, ekranları açar, bekler, yakalar.
/// </summary>
public sealed partial class ScreenCaptureTour
{
    public async Task RunAsync()
    {
        var nav = _services.GetRequiredService<INavigator>();
        var shell = _services.GetRequiredService<ShellViewModel>();
        var api = _services.GetRequiredService<IPosApi>();
        var theme = _services.GetRequiredService<IThemeService>();

        // 0. Otomatik giriş.
        var creds = _services.GetRequiredService<IDeviceCredentialStore>().Current;
        PinLoginRequest pinReq = new()
        {
            DeviceId = creds.DeviceId,
            DeviceSecret = creds.DeviceSecret,
            Pin = "7355",
        };
        var users = await api.GetLoginUsersAsync(creds);
        // The record copy adds the user id to the PIN request. First throws if no user has the
        // role name "Admin", which stops the tour.
        pinReq = pinReq with { UserId = users.First(u => u.RoleName == "Admin").Id };
        var login = await api.PinLoginAsync(pinReq);
        await _services.GetRequiredService<ISessionFlow>().CompleteLoginAsync(login);
        await DelayAsync(900);
        PrepareShell(shell);

        // 1. Aynı ekranları iki çözünürlükte ve iki tema ile.
        foreach (var (w, h) in new[] { (1366.0, 768.0), (1920.0, 1080.0) })
        foreach (var dark in new[] { false, true })
        {
            // The theme is applied before resizing and navigating. The loops give four captures:
            // both themes at 1366x768, then both at 1920x1080.
            theme.Apply(dark ? ThemeKind.Dark : ThemeKind.Light);
            await ResizeAsync(w, h);
            await nav.ToFloorAsync();
            await DelayAsync(900);
            PrepareShell(shell);
            // Each name is built from the width and height with no decimals, for example
            // "floor-dark-1366x768".
            await CaptureAsync($"floor-{(dark ? "dark" : "light")}-{w:0}x{h:0}");
        }
        // The last pass leaves the dark theme on, so light is applied again.
        theme.Apply(ThemeKind.Light);
    }
}
