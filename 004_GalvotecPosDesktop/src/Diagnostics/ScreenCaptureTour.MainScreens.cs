/*
 * Drives the desktop app through a fixed route of screens and takes a screenshot at each stop. It
 * resolves the navigation, shell, API, dialog and theme services from the container, sets the
 * light theme and a 1366x768 window, and then logs in as the first admin user listed for the
 * stored device credentials. From there it visits the floor, an occupied table's order screen
 * (more menu, move, merge, void, equal split payment), cash, delivery, each admin section, and
 * table menus for each status. It then repeats the main pages at 1920x1080 and ends on the lock
 * screen. Each step pauses before its shot so the UI can settle, and shell.CurrentPage is read
 * after every navigation to reach the active view model.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.ViewModels;
using Galvotec.Pos.Desktop.ViewModels.Admin;
using Galvotec.Pos.Contracts;
using Microsoft.Extensions.DependencyInjection;

namespace Galvotec.Pos.Desktop.Diagnostics;

/// <summary>
/// Masaüstünde kod-sürüşlü bir ekran turu yürütür ve adımların ekran görüntülerini alır.
/// </summary>
public sealed partial class ScreenCaptureTour
{
    public async Task RunAsync()
    {
        var navigator = _services.GetRequiredService<INavigator>();
        var shell = _services.GetRequiredService<ShellViewModel>();
        var api = _services.GetRequiredService<IPosApi>();
        var dialogs = _services.GetRequiredService<IDialogService>();
        var theme = _services.GetRequiredService<IThemeService>();
        // The device credentials must already be stored, because Current is dereferenced for the
        // login request.
        var device = _services.GetRequiredService<IDeviceCredentialStore>().Current;
        // Setting the theme and window size first gives every capture the same look and
        // dimensions.
        theme.Apply(ThemeKind.Light);

        await ResizeWindowAsync(1366, 768);
        await PauseAsync(600);
        await ShootAsync("01-login");

        // The user list is fetched with the same device credentials, and the first entry whose
        // role name matches the admin constant supplies UserId. First throws if no user has that
        // role.
        var loginResponse = await api.PinLoginAsync(new PinLoginRequest
        {
            DeviceId = device.DeviceId,
            DeviceSecret = device.DeviceSecret,
            Pin = Galvotec.Pos.Desktop.Constants.PosStringConstants.PinValueIs1991,
            UserId = (await api.GetLoginUsersAsync(device)).First(u => u.RoleName == Galvotec.Pos.Desktop.Constants.PosStringConstants.RoleAdmin).Id
        });
        // The null-forgiving operator means a null login response is not checked here. persist:
        // true hands the result to the session flow as a saved login.
        await _services.GetRequiredService<ISessionFlow>().CompleteLoginAsync(loginResponse!, persist: true);

        await PauseAsync(900);
        CheckPage(shell);
        // This first pass over the main pages uses an empty prefix and true. The same helper runs
        // again near the end at 1920x1080 with a prefix and false.
        await ShootMainPagesAsync(navigator, shell, api, dialogs, string.Empty, true);

        await navigator.ToFloorAsync();
        await PauseAsync(700);
        CheckPage(shell);

        // The cast assumes ToFloorAsync left a FloorViewModel as the current page. The first
        // occupied table across all areas, in area order, is chosen, and First throws if no table
        // is occupied.
        var occupied = ((FloorViewModel)shell.CurrentPage).Areas
            .SelectMany(a => a.Tables)
            .First(t => t.Status == TableStatus.Occupied);

        // The order screen opens on that table's existing order as a dine-in order.
        await navigator.ToOrderAsync(new OrderContext
        {
            OrderId = occupied.OrderId,
            TableId = occupied.Id,
            TableName = occupied.Name,
            Type = OrderType.Dine
        });

        await PauseAsync(900);

        // All order-screen steps are skipped if navigation landed on some other page.
        if (shell.CurrentPage is OrderViewModel order)
        {

            order.IsMoreOpen = true;
            await PauseAsync(500);
            await ShootWithPopupAsync(Galvotec.Pos.Desktop.Constants.PosStringConstants.ScreenshotPrefix04);
            order.IsMoreOpen = false;
            await PauseAsync(300);

            // The command task is not awaited, so the tour carries on while its dialog is open.
            // CloseAll after the shot dismisses that dialog.
            order.MoveTableCommand.ExecuteAsync(null);

            await PauseAsync(900);
            await ShootAsync(Galvotec.Pos.Desktop.Constants.PosStringConstants.ScreenshotPrefix05);
            dialogs.CloseAll();

            await PauseAsync(500);

            order.MergeTableCommand.ExecuteAsync(null);

            await PauseAsync(900);
            await ShootAsync(Galvotec.Pos.Desktop.Constants.PosStringConstants.ScreenshotPrefix07);

            dialogs.CloseAll();
            await PauseAsync(500);

            // Only a line already marked as sent is selected for the void shot. If no sent line
            // exists, the void capture is skipped.
            var sentLine = order.Lines.FirstOrDefault(l => l.IsSent);
            if (sentLine is not null)
            {
                order.SelectLineCommand.Execute(sentLine);
                await PauseAsync(300);

                order.VoidCommand.ExecuteAsync(null);
                await PauseAsync(700);
                await ShootAsync(Galvotec.Pos.Desktop.Constants.PosStringConstants.ScreenshotPrefix10);
                dialogs.CloseAll();
                await PauseAsync(300);
            }

            // Payment is opened with the loaded order's id. The equal split is shot and then reset
            // to None, so the split choice is not left applied.
            if (order.Order is { } orderDto)
            {
                await navigator.ToPaymentAsync(orderDto.Id);
                await PauseAsync(800);

                if (shell.CurrentPage is PaymentViewModel payment)
                {
                    await payment.SetSplitCommand.ExecuteAsync(SplitKind.Equal);
                    await PauseAsync(400);
                    await ShootAsync(Galvotec.Pos.Desktop.Constants.PosStringConstants.ScreenshotPrefix13);
                    await payment.SetSplitCommand.ExecuteAsync(SplitKind.None);
                    await PauseAsync(200);
                }
            }
        }

        await navigator.ToCashAsync();
        await PauseAsync(800);
        CheckPage(shell);
        await ShootAsync(Galvotec.Pos.Desktop.Constants.PosStringConstants.ScreenshotPrefix15);

        // The count screen is shot only when a cash session is open. Cancelling the count
        // afterwards returns the page to its normal state.
        if (shell.CurrentPage is CashViewModel cash && cash.HasOpenSession)
        {
            cash.StartCountCommand.Execute(null);
            await PauseAsync(400);
            await ShootAsync(Galvotec.Pos.Desktop.Constants.PosStringConstants.ScreenshotPrefix16);
            cash.CancelCountCommand.Execute(null);
            await PauseAsync(300);
        }

        await navigator.ToDeliveryAsync();
        await PauseAsync(1200);
        CheckPage(shell);
        await ShootAsync(Galvotec.Pos.Desktop.Constants.PosStringConstants.ScreenshotPrefix17);

        await navigator.ToAdminAsync();
        await PauseAsync(800);
        CheckPage(shell);
        await ShootAsync(Galvotec.Pos.Desktop.Constants.PosStringConstants.ScreenshotPrefix18);

        if (shell.CurrentPage is AdminViewModel admin)
        {

            // Each named admin section is selected and shot only if it is present. Menu and floor
            // sections are loaded explicitly before the pause, while settings and update are only
            // selected.
            var menu = admin.Sections.OfType<MenuAdminSection>().FirstOrDefault();
            if (menu is not null)
            {
                admin.SelectedSection = menu;
                await menu.EnsureLoadedAsync();
                await PauseAsync(700);
                await ShootAsync(Galvotec.Pos.Desktop.Constants.PosStringConstants.ScreenshotPrefix19);
            }

            var floorSection = admin.Sections.OfType<FloorAdminSection>().FirstOrDefault();
            if (floorSection is not null)
            {
                admin.SelectedSection = floorSection;
                await floorSection.EnsureLoadedAsync();
                await PauseAsync(700);
                await ShootAsync(Galvotec.Pos.Desktop.Constants.PosStringConstants.ScreenshotPrefix20);
            }

            var settingsSection = admin.Sections.OfType<SettingsAdminSection>().FirstOrDefault();
            if (settingsSection is not null)
            {
                admin.SelectedSection = settingsSection;
                await PauseAsync(700);
                await ShootAsync(Galvotec.Pos.Desktop.Constants.PosStringConstants.ScreenshotPrefix21);
            }

            var updateSection = admin.Sections.OfType<UpdateAdminSection>().FirstOrDefault();
            if (updateSection is not null)
            {
                admin.SelectedSection = updateSection;
                await PauseAsync(900);
                await ShootAsync(Galvotec.Pos.Desktop.Constants.PosStringConstants.ScreenshotPrefix22);
            }

            // n counts every section, skipped ones included, so a file number reflects the
            // section's position in the list. For example, the fourth section gets 04 even if
            // earlier sections were skipped.
            var n = 0;
            // ToList iterates a copy, so changes to Sections while a section is selected do not
            // disturb the loop.
            foreach (var section in admin.Sections.ToList())
            {
                n++;
                // Sections already shot above are skipped, as are sections with MenuLocked set.
                if (section is MenuAdminSection or FloorAdminSection or SettingsAdminSection or UpdateAdminSection
                    || section.MenuLocked) continue;
                admin.SelectedSection = section;
                await PauseAsync(900);
                // The :00 format pads the counter to two digits, so 4 becomes 04 and 12 stays 12.
                // It is placed between two prefix constants and followed by a slug of the section
                // name.
                await ShootAsync($"{Galvotec.Pos.Desktop.Constants.PosStringConstants.ScreenshotPrefix23}{n:00}{Galvotec.Pos.Desktop.Constants.PosStringConstants.ScreenshotPrefix24}{Slug(section.Name)}");
            }
        }

        await navigator.ToFloorAsync();
        await PauseAsync(700);
        CheckPage(shell);
        if (shell.CurrentPage is FloorViewModel floor2)
        {

            // Each case pairs a table status with a file tag. The first table with that status is
            // used, and a status with no matching table produces no shot.
            for (var i = 0; i < Galvotec.Pos.Desktop.Constants.PosStringConstants.FloorScreenshotCases.Length; i++)
            {
                var (status, tag) = Galvotec.Pos.Desktop.Constants.PosStringConstants.FloorScreenshotCases[i];
                var table = floor2.Areas.SelectMany(a => a.Tables).FirstOrDefault(t => t.Status == status);
                if (table is null) continue;
                floor2.OpenTableMenuCommand.ExecuteAsync(table);
                await PauseAsync(600);
                await ShootAsync(tag);
                dialogs.CloseAll();
                await PauseAsync(400);
            }
        }

        // The main pages are shot again at 1920x1080 with a prefix. The window is then set back to
        // 1366x768 for the lock-screen shot.
        await ResizeWindowAsync(1920, 1080);
        await ShootMainPagesAsync(navigator, shell, api, dialogs, Galvotec.Pos.Desktop.Constants.PosStringConstants.ScreenshotPrefix29, false);
        await ResizeWindowAsync(1366, 768);

        // Unlock is called right after the lock-screen shot, so Finish runs with the app unlocked.
        await navigator.LockAsync();
        await PauseAsync(500);
        await ShootAsync(Galvotec.Pos.Desktop.Constants.PosStringConstants.ScreenshotPrefix31);
        navigator.Unlock();

        Finish();
    }
}
