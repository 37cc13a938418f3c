/*
 * Drives the app through a scripted screenshot sequence. It turns sound off, signs in as the user
 * whose role matches a fixed string, then sets the light theme and a 1366x768 size. It then visits
 * the cash day-close, reports and admin printer screens in turn, saving a screenshot at each stop.
 * The day-close figures are replaced with fixed values so the shots do not depend on the real
 * till. Each shot follows a pause, and sometimes an idle wait, so rendering can settle. The run
 * ends by writing the first printer preview's text into OutputDir.
 */
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Services.Sound;
using Galvotec.Pos.Desktop.ViewModels;
using Galvotec.Pos.Desktop.ViewModels.Admin;
using Galvotec.Pos.Desktop.Views.Shell;
using Microsoft.Extensions.DependencyInjection;

namespace Galvotec.Pos.Desktop.Diagnostics;

/// <summary>
/// Tam ekran nav turü. MainWindow kendi UserControl'üyle değiştirilir (pencere açılmaz) →
/// offscreen renderTargetBitmap temiz. Kısa iki turda Nakit/Raporlar/Admin + Gün Kapanış/Z-Raporu/Yazıcılar
/// + tema/boyut geçişleri gezilir; her adımda PNG, sonda DailyClose önizleme metni.
/// </summary>
public sealed partial class ScreenCaptureTour
{
    private async Task RunAsync()
    {
        // Saves a copy of the current sound settings with only Enabled changed.
        services.GetRequiredService<ISoundSettingsStore>().Save(services.GetRequiredService<ISoundSettingsStore>().Current with { Enabled = false });

        var api = services.GetRequiredService<IPosApi>();
        var creds = services.GetRequiredService<IDeviceCredentialStore>().Current;
        var users = await api.GetLoginUsersAsync(creds);
        // First throws if no login user has this role name, which ends the tour before any
        // screenshot.
        var adminId = users.First(u => u.RoleName == CaptureTourStrings.G1()).Id;
        // Signs in with the device credentials and a PIN for the chosen user, then passes the
        // response to the session flow.
        var loginResponse = await api.PinLoginAsync(new PinLoginRequest { DeviceId = creds.DeviceId, DeviceSecret = creds.DeviceSecret, Pin = CaptureTourStrings.G2(), UserId = adminId });
        await services.GetRequiredService<ISessionFlow>().CompleteLoginAsync(loginResponse, true);

        await PauseAsync(900);

        var shell = services.GetRequiredService<ShellViewModel>();
        var nav = services.GetRequiredService<INavigator>();
        // Kilit/yandan-menü kapalı + kartların animasyonlu sayımı bitene kadar bekle.
        DismissShellOverlays(shell);
        WaitCardAnimations(shell);

        var theme = services.GetRequiredService<IThemeService>();
        theme.Apply(ThemeKind.Light);
        await ResizeAsync(1366, 768);

        await WarmUpAsync(api);
        await nav.ToCashAsync();
        await PauseAsync(900);

        // If navigation did not land on the cash page, the tour stops quietly with no further
        // shots.
        if (shell.CurrentPage is not CashViewModel cash)
            return;

        await cash.StartDayCloseCommand.ExecuteAsync(null);
        await PauseAsync(700);

        if (cash.Session is null)
            return;

        // These figures add up: 500 opening plus 5380 sales minus the single 370 Out movement
        // gives 5510 expected. Counted cash and difference are left null, so the count starts
        // empty.
        var fake = cash.Session with
        {
            OpeningCash = 500m,
            CashSales = 5380,
            ExpectedCash = 5510,
            CountedCash = null,
            Difference = null,
            Movements = new[] { new CashMovementDto(Guid.NewGuid(), CashMovementType.Out, 370m, CaptureTourStrings.G5(), CaptureTourStrings.G1(), DateTimeOffset.Now) },
        };
        cash.Session = fake;
        // Jumps straight to the Count step instead of walking through the earlier ones.
        cash.DayCloseStep = DayCloseStep.Count;

        cash.DcKeypad.Clear();
        // Each digit is sent to the keypad command as a one-character string, like separate key
        // presses.
        foreach (var ch in "19980") cash.DcKeypad.PressCommand.Execute(ch.ToString());
        cash.NotifyDayClose();
        await PauseAsync(600);

        await ShootAsync(CaptureTourStrings.G6());

        // Takes the same screen in the dark theme, then switches back so later shots stay light.
        theme.Apply(ThemeKind.Dark);
        await PauseAsync(500);
        await ShootAsync(CaptureTourStrings.G7());
        theme.Apply(ThemeKind.Light);

        // Removes the sales and expected totals and clears the keypad to show the variant without
        // expected cash.
        cash.Session = fake with { CashSales = null, ExpectedCash = null };
        cash.DcKeypad.Clear();
        cash.NotifyDayClose();
        await PauseAsync(500);
        await ShootAsync(CaptureTourStrings.G8());

        await cash.DcCloseCommand.ExecuteAsync(null);
        await PauseAsync(300);

        await nav.ToReportsAsync();
        await PauseAsync(1200);
        // Overlays are dismissed again because they can reappear after navigation.
        DismissShellOverlays(shell);

        await ShootAsync(CaptureTourStrings.G11());

        await nav.ToAdminAsync();
        await PauseAsync(700);
        if (shell.CurrentPage is not AdminViewModel admin)
            return;

        // First throws if the admin page has no printers section.
        var printers = admin.Sections.OfType<PrintersAdminSection>().First();
        admin.SelectedSection = printers;
        await printers.EnsureLoadedAsync();
        await PauseAsync(600);
        WaitCardAnimations(shell);

        await printers.TurkishTestCommand.ExecuteAsync(printers.SelectedPrinter);
        await PauseAsync(500);
        await WaitForIdleAsync();
        await ShootAsync(CaptureTourStrings.G13());

        // If no Turkish trial exists, the null-conditional call skips this step, but the shot is
        // still taken.
        printers.TurkishTrial?.NoneCommand.Execute(null);
        await PauseAsync(300);
        await WaitForIdleAsync();
        await ShootAsync(CaptureTourStrings.G14());
        if (printers.TurkishTrial is { } trial)
        {
            await trial.ChooseCommand.ExecuteAsync(CaptureTourStrings.G15());
        }
        await PauseAsync(500);
        await WaitForIdleAsync();
        await ShootAsync(CaptureTourStrings.G16());

        // When there are no previews, no text file is written.
        var preview = printers.Previews.FirstOrDefault();
        if (preview is not null)
        {
            File.WriteAllText(Path.Combine(OutputDir, CaptureTourStrings.G17()), preview.Text);
        }
    }
}
