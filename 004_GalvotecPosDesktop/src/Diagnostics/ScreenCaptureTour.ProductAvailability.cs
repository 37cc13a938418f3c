/*
 * Drives the running app through a scripted product-availability session and saves a snapshot at
 * each step. RunAsync resolves its services from _sp and logs in with the first user whose
 * RoleName matches LoginUserCount.AdminRoleName. Then, once per theme, it marks two menu products
 * available, opens a dine-in order on the first empty table and snaps the category view, an added
 * product and two availability toggles. After that it switches those products off again and
 * returns to the floor. SettleAsync pauses between steps so the UI can update before SnapAsync
 * captures it.
 */
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.ViewModels;
using Galvotec.Pos.Localization.Messages;
using Microsoft.Extensions.DependencyInjection;

namespace Galvotec.Pos.Desktop.Diagnostics;

/// <summary>
/// Runs a scripted walkthrough of the main screens in both themes and writes rendered snapshots,
/// so the app can be reviewed without manual screenshots.
/// </summary>
public sealed partial class ScreenCaptureTour
{
    /// <summary>
    /// Logs in through login-users and pin-login, then walks the product availability screens
    /// in the light and the dark theme, and restores the light theme afterwards.
    /// </summary>
    private async Task RunAsync()
    {
        var nav = _sp.GetRequiredService<INavigator>();
        var shell = _sp.GetRequiredService<ShellViewModel>();
        var api = _sp.GetRequiredService<IPosApi>();
        var dialogs = _sp.GetRequiredService<IDialogService>();
        var theme = _sp.GetRequiredService<IThemeService>();
        // The same credentials feed both the login-users query and the device fields of the
        // pin-login request.
        var creds = _sp.GetRequiredService<IDeviceCredentialStore>().Current;

        // --- login: login-users -> pin-login -> CompleteLoginAsync ---
        var users = await api.GetLoginUsersAsync(creds);
        var login = await api.PinLoginAsync(new PinLoginRequest
        {
            DeviceId = creds.DeviceId,
            DeviceSecret = creds.DeviceSecret,
            Pin = LoginUserCount.TestKasaPassword,
            UserId = users.First(u => u.RoleName == LoginUserCount.AdminRoleName).Id
        });
        await _sp.GetRequiredService<ISessionFlow>().CompleteLoginAsync(login, true);
        await SettleAsync(900);

        PrepareShell(shell);

        var menu = _sp.GetRequiredService<IMenuService>().Current;
        // With no current menu, everything after login is skipped and the theme is left as it was.
        if (menu != null)
        {
            var category = menu.Categories.First(c => c.ShowInPos);
            // products holds at most three POS-visible products of the first POS category, and
            // only the first two are switched on and off.
            var products = menu.ProductsOf(category.Id).Where(p => p.ShowInPos).Take(3).ToList();

            (bool Dark, string Suffix)[] themes = [(false, string.Empty), (true, "_dark")];
            for (var i = 0; i < themes.Length; i++)
            {
                var (dark, suffix) = themes[i];
                theme.Apply(dark ? ThemeKind.Dark : ThemeKind.Light);
                await ResizeAsync(1366, 768);

                // Availability is forced on at the start of each pass and off at its end, so both
                // passes start from the same product state.
                await api.SetProductAvailabilityAsync(products[0].Id, true);
                await api.SetProductAvailabilityAsync(products[1].Id, true);

                var floor = await api.GetFloorAsync();
                var table = floor.Areas.SelectMany(a => a.Tables)
                    .First(t => t.Status == Galvotec.Pos.Contracts.TableStatus.Empty);
                await nav.ToOrderAsync(new OrderContext
                {
                    OrderId = table.CurrentOrderId,
                    TableId = table.Id,
                    TableName = table.Name,
                    Type = Galvotec.Pos.Contracts.OrderType.DineIn
                });
                await SettleAsync(900);

                // If navigation did not land on an order page, the method returns at once, which
                // also skips restoring the light theme.
                if (shell.CurrentPage is not OrderViewModel order)
                    return;

                order.SelectCategoryCommand.Execute(
                    order.Categories.First(c => c.ShowInPos));
                await SettleAsync(500);
                await SnapAsync("123_004" + suffix);

                var tile = order.Products.First(p => p.ShowInPos);
                await order.AddProductCommand.ExecuteAsync(tile);
                await SettleAsync(300);
                await SnapAsync("123_006" + suffix);

                // Picks a product that is not orderable, so this toggle works on a tile in the
                // opposite state to the one added above.
                var nonOrderable = order.Products.First(p => !p.IsOrderable);
                order.ToggleAvailabilityCommand.ExecuteAsync(nonOrderable);
                await SettleAsync(600);
                await SnapAsync("123_009" + suffix);

                // Closing open dialogs first stops the next snapshot from showing the previous
                // toggle's dialog.
                dialogs.CloseAll();
                await SettleAsync(400);
                order.ToggleAvailabilityCommand.ExecuteAsync(tile);
                await SettleAsync(600);
                await SnapAsync("123_016" + suffix);

                dialogs.CloseAll();
                await SettleAsync(400);
                await api.SetProductAvailabilityAsync(products[0].Id, false);
                await api.SetProductAvailabilityAsync(products[1].Id, false);
                await nav.ToFloorAsync();
                await SettleAsync(500);
            }

            // Both passes are done, so the light theme is applied again.
            theme.Apply(ThemeKind.Light);
        }
    }
}
