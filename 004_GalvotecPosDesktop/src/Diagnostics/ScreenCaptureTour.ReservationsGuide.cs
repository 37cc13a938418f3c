/*
 * Drives a scripted walkthrough of the desktop app against the demo API, so each screen can be
 * captured with a caption. It logs in as the owner, seeds reservations and a reservation alert,
 * then steps through the floor, the reservation dialogs, the admin sections, inventory, a promoted
 * takeaway order and a split payment. Every stage resolves its services from _services and waits
 * before each ShowCaptionAsync. Most dialogs are started without awaiting and closed with CloseAll
 * afterwards. Stages whose data or page is missing are skipped rather than failing, except the
 * login and floor setup.
 */
using System.Windows;
using System.Windows.Controls;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Services.Demo;
using Galvotec.Pos.Desktop.ViewModels;
using Galvotec.Pos.Desktop.ViewModels.Admin;
using Galvotec.Pos.Desktop.ViewModels.Inventory;
using Microsoft.Extensions.DependencyInjection;

namespace Galvotec.Pos.Desktop.Diagnostics;

/// <summary>
/// Демонстрационна обиколка за екранни записи: вход, маси, резервации,
/// администрация, склад, плащане.
/// </summary>
public sealed partial class ScreenCaptureTour
{
    public async Task RunAsync()
    {
        var nav = _services.GetRequiredService<INavigator>();
        var shell = _services.GetRequiredService<ShellViewModel>();
        var api = _services.GetRequiredService<IPosApi>();
        var demo = _services.GetRequiredService<DemoPosApi>();
        var dialogs = _services.GetRequiredService<IDialogService>();
        var realtime = _services.GetRequiredService<DemoRealtimeService>();
        var device = _services.GetRequiredService<Infrastructure.IDeviceCredentialStore>().Current;

        // Runs before the login and license calls, so those calls already see all demo modules
        // enabled.
        demo.EnableAllModules();

        // ---- Вход (написан като при реално пин-влизане) ----
        await ShowCaptionAsync(GuideText.Boot);
        // The owner lookup below uses First, which throws if no login user has the owner role
        // name.
        var users = await api.GetLoginUsersAsync(device);
        var response = await api.PinLoginAsync(new PinLoginRequest
        {
            DeviceId = device.DeviceId,
            DeviceSecret = device.DeviceSecret,
            Pin = GuideText.DemoPin,
            UserId = users.First(u => u.RoleName == GuideText.RoleOwner).Id,
        });
        // persist: true is passed, so this login goes through the same completion path as a stored
        // real login.
        await _services.GetRequiredService<ISessionFlow>().CompleteLoginAsync(response, persist: true);
        await WaitAsync(900);

        // ---- Лиценз ----
        var license = _services.GetRequiredService<ILicenseState>();
        // The license state is updated from the API before RefreshShell, so the shell is rebuilt
        // with the current license.
        license.Update(await api.GetLicenseStatusAsync());
        RefreshShell(shell);

        // ---- Маси и резервации ----
        var floor = await api.GetFloorAsync();
        var tables = floor.Areas.SelectMany(a => a.Tables).ToList();
        // At least three free, unreserved tables are needed, because free[0], free[1] and free[2]
        // are indexed directly and throw otherwise.
        var free = tables.Where(t => t.Status == TableStatus.Free && t.Reservation == null).ToList();
        var occupied = tables.First(t => t.Status == TableStatus.Occupied);
        var now = DateTimeOffset.Now;

        // The returned reservation is kept so its Id can reopen it in the edit dialog further
        // down. It is 40 minutes out, which is less than its 60-minute LockLeadMinutes.
        var soon = await api.SaveReservationAsync(null, new ReservationRequest
        {
            TableId = free[0].Id,
            CustomerName = GuideText.FirstGuestName,
            Phone = GuideText.FirstGuestPhone,
            PartySize = 4,
            ReservedFor = now.AddMinutes(40),
            LockLeadMinutes = 60,
            Note = GuideText.FirstGuestNote,
        });
        // Same table, guest, party size and 30-minute offset as the alert raised below, so the
        // alert matches a stored reservation.
        await api.SaveReservationAsync(null, new ReservationRequest
        {
            TableId = occupied.Id,
            CustomerName = GuideText.SecondGuestName,
            PartySize = 2,
            ReservedFor = now.AddMinutes(30),
            LockLeadMinutes = 60,
        });
        // Anchored to 21:00 of today's date. For example, started at 18:10 it lands 2h50m ahead.
        await api.SaveReservationAsync(null, new ReservationRequest
        {
            TableId = free[1].Id,
            CustomerName = GuideText.EveningGuestName,
            PartySize = 6,
            ReservedFor = now.Date.AddHours(21),
            LockLeadMinutes = 120,
        });
        // No TableId is set, so this reservation is not tied to a table. It falls on tomorrow at
        // 20:30.
        await api.SaveReservationAsync(null, new ReservationRequest
        {
            CustomerName = GuideText.TomorrowGuestName,
            PartySize = 3,
            ReservedFor = now.Date.AddDays(1).AddHours(20).AddMinutes(30),
            LockLeadMinutes = 30,
        });

        // Raised before navigating to the floor, so the alert is already pending when the floor
        // page appears. The message is the table name, GuideText pieces and the time formatted
        // with AlertTimeFormat.
        realtime.RaiseReservationAlert(new ReservationAlertEvent(
            Guid.NewGuid(),
            occupied.Id,
            occupied.Name,
            GuideText.SecondGuestName,
            2,
            now.AddMinutes(30),
            GuideText.AlertNote,
            true,
            occupied.Name + GuideText.AlertAt + now.AddMinutes(30).ToString(GuideText.AlertTimeFormat) + GuideText.AlertTail,
            now));

        await nav.ToFloorAsync();
        await WaitAsync(900);
        await ShowCaptionAsync(GuideText.FloorAlert);

        // The alert is dismissed first, so it does not stay over the reservation list.
        shell.DismissReservationAlertCommand.Execute(null);
        // The dialog task is discarded, so the tour continues while the dialog is open. CloseAll
        // then ends it.
        _ = dialogs.ShowReservationListAsync();
        await WaitAsync(700);
        await ShowCaptionAsync(GuideText.ReservationList);
        dialogs.CloseAll();
        await WaitAsync(300);

        // Opens the dialog for a third free table with no reservation Id, which shows an empty new
        // reservation.
        _ = dialogs.ShowReservationDialogAsync(free[2].Id, null);
        await WaitAsync(900);
        await ShowCaptionAsync(GuideText.NewReservation);
        dialogs.CloseAll();
        await WaitAsync(300);

        // Reopens the reservation created above on its own table, free[0], to show the edit form.
        _ = dialogs.ShowReservationDialogAsync(free[0].Id, soon.Id);
        await WaitAsync(900);
        await ShowCaptionAsync(GuideText.EditReservation);
        dialogs.CloseAll();
        await WaitAsync(300);

        // ---- Администрация ----
        if (await OpenAdminSectionAsync<ReservationAdminSection>(nav, shell) != null)
            await ShowCaptionAsync(GuideText.ReservationAdmin);

        var menuSection = await OpenAdminSectionAsync<MenuAdminSection>(nav, shell);
        if (menuSection != null)
        {
            var recipes = await api.GetRecipesAsync(null);
            // Picks a recipe with no portion, more than one line and no ScaleOfBase. Products are
            // fetched only when such a recipe exists.
            var recipe = recipes.FirstOrDefault(r => r.PortionId == null && r.Lines.Count > 1 && r.ScaleOfBase == null);
            var product = recipe == null
                ? null
                : (await api.GetProductsAsync()).FirstOrDefault(p => p.Id == recipe.ProductId);
            if (product != null)
            {
                // The category is set and given time before the row is looked up in Products. If
                // no row is found, the edit is skipped but the caption still shows.
                menuSection.SelectedCategory = menuSection.Categories.FirstOrDefault(c => c.Id == product.CategoryId);
                await WaitAsync(400);
                var row = menuSection.Products.FirstOrDefault(p => p.Id == product.Id);
                if (row != null)
                    menuSection.EditProductCommand.Execute(row);
                await WaitAsync(900);

                if (_host.Content is FrameworkElement content)
                {
                    // Width is the explicit WPF Width, which is NaN when unset. So only visible
                    // scrollers sized near 352 pass this test and are scrolled to the end.
                    foreach (var scroller in FindVisualChildren<ScrollViewer>(content)
                                 .Where(s => s.IsVisible && Math.Abs(s.Width - 352) < 1))
                        scroller.ScrollToEnd();
                }
                await WaitAsync(500);
                await ShowCaptionAsync(GuideText.Recipe);
            }
        }

        // ---- Склад ----
        await nav.ToInventoryAsync(StockSectionKind.Items);
        await WaitAsync(1000);
        // If navigation did not land on the inventory page, the whole stock stage is skipped.
        if (shell.CurrentPage is InventoryViewModel inventory)
        {
            shell.Notifications.DismissStockAlert();
            var items = inventory.Section<StockItemsSection>();
            inventory.SelectedSection = items;
            await WaitAsync(700);

            // FirstOrDefault may set Selected to null when no item of that kind exists.
            items.Selected = items.Items.FirstOrDefault(i => i.Kind == StockItemKind.Prepared);
            await WaitAsync(600);
            await ShowCaptionAsync(GuideText.StockPrepared);

            items.Selected = items.Items.FirstOrDefault(i => i.Kind == StockItemKind.Ingredient);
            await WaitAsync(600);
            await ShowCaptionAsync(GuideText.StockIngredient);

            var wizard = inventory.Wizard;
            // The wizard is opened, moved to the Opening step, then closed. This leaves inventory
            // without an open wizard.
            await wizard.OpenCommand.ExecuteAsync(null);
            await WaitAsync(800);
            await ShowCaptionAsync(GuideText.WizardIntro);
            await wizard.GoToAsync(WizardStep.Opening);
            await WaitAsync(800);
            await ShowCaptionAsync(GuideText.WizardOpening);
            wizard.CloseCommand.Execute(null);
            await WaitAsync(300);
        }

        // ---- Зала ----
        demo.QrCardsPrinted = true;
        var floorSection = await OpenAdminSectionAsync<FloorAdminSection>(nav, shell);
        if (floorSection != null)
        {
            // Chooses the first area with at least three free, unreserved tables. Selected can be
            // null if none qualifies.
            floorSection.SelectedArea = floorSection.Areas.FirstOrDefault(a =>
                a.Dto.Tables.Count(t => t.Status == TableStatus.Free && t.Reservation == null) >= 3);
            await WaitAsync(500);

            // Takes the last two idle, free, unreserved tables. Only spare[0] is deactivated, but
            // the stage runs only when two were found.
            var spare = floorSection.Tables
                .Where(t => !t.IsBusy && t.Dto.Status == TableStatus.Free && t.Dto.Reservation == null)
                .TakeLast(2)
                .ToList();
            if (spare.Count == 2)
            {
                await api.DeactivateTableAsync(spare[0].Id);
                // Clearing IsLoaded makes EnsureLoadedAsync fetch again, so the section shows the
                // table just deactivated through the API.
                floorSection.IsLoaded = false;
                await floorSection.EnsureLoadedAsync();
                floorSection.ShowPassive = true;
                await WaitAsync(500);

                // The deactivation already happened through the API above. This choice dialog is
                // only displayed for the caption and closed without a response.
                _ = dialogs.ChooseAsync(
                    GuideText.DeactivateTitle,
                    GuideText.DeactivateMessage,
                    new[] { GuideText.DeactivateKeep, GuideText.DeactivateConfirm },
                    0,
                    1);
                await WaitAsync(600);
                await ShowCaptionAsync(GuideText.DeactivateChoice);
                dialogs.CloseAll();
                await WaitAsync(400);
                await ShowCaptionAsync(GuideText.PassiveTables);
            }
        }

        // ---- Промоции ----
        var menu = _services.GetRequiredService<IMenuService>().Current;
        // menu may be null. In that case promoted is null too, and the promotion stage is skipped.
        var promoted = menu?.Categories
            .SelectMany(c => menu.ProductsIn(c.Id))
            .FirstOrDefault(p => p.Name == GuideText.PromotedProduct);
        if (menu != null && promoted != null)
        {
            await nav.ToOrderAsync(new OrderContext { Type = OrderType.Takeaway });
            await WaitAsync(900);
            if (shell.CurrentPage is OrderViewModel order)
            {
                // Three units are added and PromotionPreviewTask is awaited, so the caption shows
                // the computed preview, not a pending one.
                order.AddPending(new AddLineRequest { ProductId = promoted.Id, Quantity = 3 }, promoted, menu);
                await order.PromotionPreviewTask;
                await WaitAsync(900);
                await ShowCaptionAsync(GuideText.PromotionPreview);
                // After sending, the promotions panel is expanded for its caption, then collapsed
                // again.
                await order.SendToKitchenCommand.ExecuteAsync(null);
                await WaitAsync(900);
                order.PromotionsExpanded = true;
                await WaitAsync(600);
                await ShowCaptionAsync(GuideText.PromotionDetails);
                order.PromotionsExpanded = false;
            }
        }

        // ---- Плащане ----
        var floorNow = await api.GetFloorAsync();
        // Picks the first table with an open order whose CurrentTotal exceeds 100. The payment
        // stage is skipped when none exists.
        var orderId = floorNow.Areas
            .SelectMany(a => a.Tables)
            .FirstOrDefault(t => t.CurrentOrderId.HasValue && t.CurrentTotal > 100)
            ?.CurrentOrderId;
        if (orderId is Guid id)
        {
            await nav.ToPaymentAsync(id, false);
            await WaitAsync(1000);
            if (shell.CurrentPage is PaymentViewModel payment)
            {
                // Switching to an equal split is the only change made on the payment page. The
                // payment itself is not completed.
                payment.Split = SplitKind.Equal;
                await WaitAsync(600);
                await ShowCaptionAsync(GuideText.SplitPayment);
            }
        }

        // The tour ends back on the floor page.
        await nav.ToFloorAsync();
    }
}
