/*
 * Walks the app through the manager screens in a fixed order and captures each one. The navigator,
 * the shell and the demo API all come from the service provider. Navigation goes through the
 * navigator, and the resulting page is read back from the shell's CurrentPage, so each
 * page-specific block runs only if the preceding navigation landed on the expected view model.
 * Demo simulation calls set up the states the screens need, such as a locked user, a pending menu
 * package, a rejected certificate and a fresh server, before those screens open. Each pause gives
 * the UI time to render before a capture.
 */
using System.Linq;
using System.Threading.Tasks;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Services.Demo;
using Galvotec.Pos.Desktop.ViewModels;
using Galvotec.Pos.Desktop.ViewModels.Admin;
using Microsoft.Extensions.DependencyInjection;

namespace Galvotec.Pos.Desktop.Diagnostics;

public sealed partial class ScreenCaptureTour
{
    private async Task RunManagerCaptureAsync()
    {
        var nav = _services.GetRequiredService<INavigator>();
        var shell = _services.GetRequiredService<ShellViewModel>();
        var demo = _services.GetRequiredService<DemoPosApi>();

        await nav.ToHelpAsync();
        await Pause(900);
        await CaptureAsync("Help");

        await nav.ToAdminAsync();
        await Pause(800);
        if (shell.CurrentPage is AdminViewModel admin0)
        {
            // First() throws if no menu section exists. The loop selects each category in turn and
            // stops at the first one whose products include a multi-portion product.
            var menu = admin0.Sections.OfType<MenuAdminSection>().First();
            foreach (var cat in menu.Categories.ToList())
            {
                menu.SelectedCategory = cat;
                await Pause(200);
                if (menu.Products.Any(p => p.Portions.Count > 1)) break;
            }
            // If no product has more than one portion, this falls back to the first product of the
            // last selected category. If that category is empty, editing is skipped, but the
            // cancel below still runs.
            var target = menu.Products.FirstOrDefault(p => p.Portions.Count > 1)
                         ?? menu.Products.FirstOrDefault();
            if (target is not null)
            {
                menu.EditProductCommand.Execute(target);
                var edit = menu.Editing;
                if (edit is not null) edit.ShowAdvanced = true;
                await Pause(700);
                Capture(Strings.Mgr_Portions);
                await Pause(400);
                await CaptureAsync("52");
            }
            menu.CancelEditCommand.Execute(null);
        }

        // Leaves admin and re-enters it, then reads the page again as a new variable instead of
        // reusing the earlier one.
        await nav.ToFloorAsync();
        await Pause(400);
        await nav.ToAdminAsync();
        await Pause(800);

        if (shell.CurrentPage is AdminViewModel admin1)
        {
            var modifiers = admin1.Sections.OfType<ModifierGroupsAdminSection>().First();
            admin1.SelectedSection = modifiers;
            await Pause(800);
            await CaptureAsync("Mgr-modifier-groups");

            // The lock is set before the users section is selected, so the lookup below can find a
            // locked user. If none is found, the selection is set to null.
            demo.SimulateLockedUser("demo-kasjer");
            var users = admin1.Sections.OfType<UsersAdminSection>().First();
            admin1.SelectedSection = users;
            await Pause(800);
            users.SelectedUser = users.Users.FirstOrDefault(u => u.IsLocked);
            await Pause(500);
            await CaptureAsync("Mgr-users");

            admin1.SelectedSection = admin1.Sections.OfType<DevicesAdminSection>().First();
            await Pause(800);
            await CaptureAsync("Mgr-devices");

            var customers = admin1.Sections.OfType<CustomerAccountsAdminSection>().First();
            admin1.SelectedSection = customers;
            await Pause(800);
            customers.Selected = customers.Customers.FirstOrDefault();
            await Pause(700);
            // The amount is typed as text with a comma as the decimal separator.
            customers.Amount = "123,45";
            await CaptureAsync("Mgr-customer-accounts");

            var backup = admin1.Sections.OfType<BackupAdminSection>().First();
            admin1.SelectedSection = backup;
            await Pause(800);
            backup.Selected = backup.Backups.FirstOrDefault();
            await Pause(400);
            await CaptureAsync("Mgr-backup");
        }

        await nav.ToFloorAsync();
        await Pause(500);

        var pending = await _services.GetRequiredService<IPosApi>().GetBranchProfileAsync();
        // The package version is one past the branch's last menu version, so a last version of 7
        // gives 8.
        demo.SimulatePendingMenuPackage(pending.LastMenuVersion + 1, 4);
        demo.SimulateCloudCertificateRejected("81a64cb44bd34b62ab2abe2fd276d7ca", "c7b2f9a1");
        await Pause(700);
        await CaptureAsync("Mgr-cloud-cert");
        // Dismisses the certificate notification before opening the menu package.
        shell.Notifications.DismissCloudCert();
        await shell.OpenMenuPackageCommand.ExecuteAsync(null);
        await Pause(1000);
        await CaptureAsync("Mgr-device-pairing");

        // This capture happens only if opening the package left the shell on an admin page with
        // the branch section selected.
        if (shell.CurrentPage is AdminViewModel admin2
            && admin2.SelectedSection is BranchAdminSection branchRep)
        {
            branchRep.ShowReportTab = true;
            await Pause(600);
            await CaptureAsync("Mgr-branch-report");
        }

        demo.SimulateFreshServer();
        await nav.ToFirstSetupAsync();
        await Pause(800);
        if (shell.CurrentPage is FirstSetupViewModel fs)
        {
            fs.RestaurantName = "LIPA";
            fs.AdminName = "Anna";
            // Each digit goes to both the PIN and the repeated PIN, so the two entries match.
            foreach (var ch in "3579")
            {
                fs.Pin.PressCommand.Execute(ch.ToString());
                fs.PinRepeat.PressCommand.Execute(ch.ToString());
            }
            await Pause(400);
            await CaptureAsync("First-setup");
            fs.ShowAdvanced = true;
            await Pause(500);
            await CaptureAsync("First-setup-advanced");
        }

        // Ends the tour back on the floor view.
        await nav.ToFloorAsync();
        await Pause(500);
    }
}
