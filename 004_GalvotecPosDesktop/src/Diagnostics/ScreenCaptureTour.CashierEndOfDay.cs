/*
 * Drives the desktop app through a scripted cashier session so its screens can be captured.
 * RunAsync mutes sound, signs in the cashier with the demo PIN, and starts a shift. It then
 * applies the dark theme and captures the window before running one of two capture sequences,
 * chosen by IsEndOfDayAfter. HandleApprovalDialogIfPresentAsync answers a PIN approval prompt, and
 * FindVisualChildren walks the WPF visual tree.
 */
using System.Text.Json;
using System.Net.Http;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Services.Demo;
using Galvotec.Pos.Desktop.ViewModels;
using Galvotec.Pos.Desktop.ViewModels.Admin;
using Galvotec.Pos.Desktop.ViewModels.Dialogs;
using Microsoft.Extensions.DependencyInjection;

namespace Galvotec.Pos.Desktop.Diagnostics;

public sealed partial class ScreenCaptureTour
{
    public async Task RunAsync()
    {
        Services.Sound.ISoundSettingsStore soundSettings = _services.GetRequiredService<Services.Sound.ISoundSettingsStore>();
        // The saved copy disables sound while keeping every other setting, so the tour plays no
        // audio.
        soundSettings.Save(soundSettings.Current with { Enabled = false });

        IPosApi api = _services.GetRequiredService<IPosApi>();
        Infrastructure.DeviceCredentials credentials = _services.GetRequiredService<Infrastructure.IDeviceCredentialStore>().Current;
        PinLoginRequest request = new()
        {
            DeviceId = credentials.DeviceId,
            DeviceSecret = credentials.DeviceSecret,
            Pin = DemoPosApi.CashierPin
        };
        IReadOnlyList<LoginUserDto> users = await api.GetLoginUsersAsync(credentials);
        // First throws if no user has the cashier role name, stopping the tour before any login.
        request.UserId = users.First(u => u.RoleName == DemoPosApi.CashierRoleName).Id;
        LoginResponse result = await api.PinLoginAsync(request);
        // autoStartShift opens a shift as part of login.
        await _services.GetRequiredService<ISessionFlow>().CompleteLoginAsync(result, autoStartShift: true);

        await WaitAsync(900);

        ShellViewModel shell = _services.GetRequiredService<ShellViewModel>();
        PrepareShell(shell);

        _services.GetRequiredService<Infrastructure.IThemeService>().Apply(Infrastructure.ThemeKind.Dark);

        await CaptureWindowAsync(1366, 768);

        if (IsEndOfDayAfter)
        {
            await CaptureEndOfDayScreensAsync(api, shell);
        }
        else
        {
            await CaptureAdishionScreensAsync(api, shell);
        }
    }

    private async Task HandleApprovalDialogIfPresentAsync()
    {
        Services.IDialogHost dialogHost = _services.GetRequiredService<Services.IDialogHost>();
        // Checks up to 20 times, waiting 100 between checks, and stops as soon as an approval
        // dialog exists.
        for (int i = 0; i < 20 && !dialogHost.Dialogs.OfType<ApprovalDialogViewModel>().Any(); i++)
            await WaitAsync(100);

        // When no dialog appeared, approval is null and the method returns without pressing keys
        // or waiting.
        ApprovalDialogViewModel? approval = dialogHost.Dialogs.OfType<ApprovalDialogViewModel>().LastOrDefault();
        if (approval is not null)
        {
            string digits = DemoPosApi.CashierPin;
            // Sends the PIN one character at a time through the keypad command.
            for (int i = 0; i < digits.Length; i++)
                approval.Pin.PressCommand.Execute(digits[i].ToString());
            approval.Accept();
            await WaitAsync(400);
        }
    }

    private static IEnumerable<T> FindVisualChildren<T>(DependencyObject parent) where T : DependencyObject
    {
        int count = VisualTreeHelper.GetChildrenCount(parent);
        // Depth-first and pre-order: each child is yielded before its own descendants, lazily as
        // the caller enumerates.
        for (int i = 0; i < count; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(parent, i);
            if (child is T match)
                yield return match;

            foreach (T descendant in FindVisualChildren<T>(child))
                yield return descendant;
        }
    }
}
