/*
 * Drives a scripted screenshot pass over the cup-label feature by signing in as the first user
 * with the waiter role and turning on the demo backend's cup labels with the name prompt set to
 * always. It captures the admin cup-label section twice, before and after switching to the large
 * template and another size key. It then opens a take-out order and captures the name dialog while
 * it is open. Fixed delays between steps let the UI settle before each capture.
 */
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Services.Demo;
using Galvotec.Pos.Desktop.ViewModels;
using Galvotec.Pos.Desktop.ViewModels.Admin;
using Microsoft.Extensions.DependencyInjection;

namespace Galvotec.Pos.Desktop.Diagnostics;

public sealed partial class ScreenCaptureTour
{

    private async Task CaptureCupLabelTourAsync()
    {
        // login — demo waiter
        var navigator = _provider.GetRequiredService<INavigator>();
        var shell = _provider.GetRequiredService<ShellViewModel>();
        var api = _provider.GetRequiredService<IPosApi>();
        var demo = _provider.GetRequiredService<DemoPosApi>();
        var creds = _provider.GetRequiredService<IDeviceCredentialStore>().Current;
        var users = await api.GetLoginUsersAsync(creds);
        // First throws when no login user has the waiter role, which ends the tour before anything
        // is captured.
        var login = await api.PinLoginAsync(new PinLoginRequest
        {
            DeviceId = creds.DeviceId,
            DeviceSecret = creds.DeviceSecret,
            Pin = "1111",
            UserId = users.First(u => u.RoleName == "waiter").Id
        });
        await _provider.GetRequiredService<ISessionFlow>().CompleteLoginAsync(login, true);
        await Delay(900);

        // cup-label feature on, prompt always, demo data
        demo.EnableCupLabels(CustomerNamePrompt.Always);

        // admin section: cup labels
        var cupLabelAdmin = await SelectAdminSection<CupLabelAdminSection>(navigator, shell);
        // When no section is returned, both admin captures are skipped and the tour goes on to
        // order entry.
        if (cupLabelAdmin != null)
        {
            // Prefers the first enabled category and falls back to the first listed one, so an
            // empty list leaves the selection null.
            cupLabelAdmin.SelectedCategory = cupLabelAdmin.Categories.FirstOrDefault(c => c.IsOn)
                ?? cupLabelAdmin.Categories.FirstOrDefault();
            await Delay(700);
            await CaptureAsync(shell, "UNREADABLE_CAPTURE_NAME_1");

            cupLabelAdmin.Template = CupLabelTemplate.Large;
            cupLabelAdmin.SizeKey = "UNREADABLE_SIZE_KEY";
            await Delay(600);
            await CaptureAsync(shell, "UNREADABLE_CAPTURE_NAME_2");
        }

        // order entry
        await navigator.ToOrderAsync(new OrderContext { Type = OrderType.TakeOut });
        await Delay(900);

        // name dialog
        _provider.GetRequiredService<IDialogService>().AskCupLabelNameAsync("Yayla Çorbası");
        // The dialog call above is not awaited, so this capture runs while the dialog is still
        // open, and CloseAll below dismisses it.
        await Delay(600);
        await CaptureAsync(shell, "cup-name-dialog");

        _provider.GetRequiredService<IDialogService>().CloseAll();
        await Delay(300);
        // Runs after the dialog closes, reverting the cup-label settings before the tour goes back
        // to the floor view.
        RestoreDemoSettings();
        await navigator.ToFloorAsync();
    }
}
