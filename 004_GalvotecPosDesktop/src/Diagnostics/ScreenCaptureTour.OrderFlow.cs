/*
 * Drives the running app through a scripted order flow and takes a screenshot at each stage: PIN
 * login, floor plan, order screen, Find Order dialog, payment and discount dialog, then the floor
 * plan again in the dark theme. Services are resolved from the shared service provider. Each step
 * waits a fixed delay so the UI can settle before its shot. Every file name starts with a prefix
 * chosen by the current look. Later steps depend on earlier ones: the order page needs a table
 * from the floor page, and payment needs the saved order's id.
 */
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace Galvotec.Pos.Desktop.Diagnostics;

public sealed partial class ScreenCaptureTour
{
    private async Task RunOrderFlowTourAsync()
    {
        // 1) login
        var nav = _services.GetRequiredService<INavigator>();
        var shell = _services.GetRequiredService<ShellViewModel>();
        var api = _services.GetRequiredService<IPosApi>();
        var theme = _services.GetRequiredService<IThemeService>();
        var prefix = LookChoice.Current switch
        {
            AppLook.Klasik => Galvotec.Pos.Desktop.TestResources.TestResourceManager.GetString(Galvotec.Pos.Desktop.TestResources.TestStrings.TC),
            AppLook.Sade => Galvotec.Pos.Desktop.TestResources.TestResourceManager.GetString(Galvotec.Pos.Desktop.TestResources.TestStrings.TD),
            _ => Galvotec.Pos.Desktop.TestResources.TestResourceManager.GetString(Galvotec.Pos.Desktop.TestResources.TestStrings.TE)
        };
        theme.Apply(ThemeKind.Light);
        // With no CaptureSize set, the size falls back to 1280 by 800, and its width and height go
        // to the two-argument Wait overload.
        var size = CaptureSize ?? (1280, 800);
        await Wait(size.Item1, size.Item2);
        await Wait(600);

        await Shot(prefix + Galvotec.Pos.Desktop.TestResources.TestResourceManager.GetString(Galvotec.Pos.Desktop.TestResources.TestStrings.TF));


        var credsPin = _services.GetRequiredService<IDeviceCredentialStore>().Current;
        var usersPin = await api.GetLoginUsersAsync(credsPin);
        // First throws if no login user has the role name read from resources, which ends the tour
        // with an exception.
        var garsonPin = usersPin.First(u => u.RoleName == Galvotec.Pos.Desktop.TestResources.TestResourceManager.GetString(Galvotec.Pos.Desktop.TestResources.TestStrings.AD));
        var lr = await api.PinLoginAsync(new PinLoginRequest
        {
            DeviceId = credsPin.DeviceId,
            DeviceSecret = credsPin.DeviceSecret,
            Pin = Galvotec.Pos.Desktop.TestResources.TestResourceManager.GetString(Galvotec.Pos.Desktop.TestResources.TestStrings.AE),
            UserId = garsonPin.Id
        });
        // Finishing the login through the session flow lets the shell update as it does for a real
        // login, so the next navigation starts from a logged-in state.
        await _services.GetRequiredService<ISessionFlow>().CompleteLoginAsync(lr, true);
        await Wait(900);
        DumpTree(shell);


        // 2) kat planı → ilk boş masa
        await nav.ToFloorAsync();
        await Wait(900);
        DumpTree(shell);
        await Shot(prefix + Galvotec.Pos.Desktop.TestResources.TestResourceManager.GetString(Galvotec.Pos.Desktop.TestResources.TestStrings.TN));


        var menu = _services.GetRequiredService<IMenuService>().Current;
        // The tour stops quietly if no menu is loaded or navigation did not land on the floor
        // page.
        if (menu is null || shell.CurrentPage is not FloorViewModel floor) return;
        // Takes the first table marked Empty across all areas, in area order; First throws if none
        // is empty.
        var masa = floor.Areas.SelectMany(a => a.Tables).First(t => t.Status == Contracts.TableStatus.Empty);
        await nav.ToOrderAsync(new OrderContext { OrderId = masa.OrderId, TableId = masa.Id, TableName = masa.Name, Type = OrderType.DineIn });
        await Wait(900);


        // 3) adisyon ekranı — ürünler, tartılı satır, adet paneli
        var oc = (OrderViewModel)shell.CurrentPage!;
        // Uses the last category whose Kind byte is 1.
        var drinks = menu.Categories.Last(c => c.Kind == (byte)1);
        oc.SelectCategoryCommand.Execute(oc.Categories.First(c => c.Id == drinks.Id));
        // Both indexes below need at least two matching products; with fewer, indexing throws.
        var twoProducts = menu.ProductsOf(drinks.Id).Where(p => p.KlasikLook).Take(2).ToList();
        oc.AddPending(new AddLineRequest { ProductId = twoProducts[0].Id, Quantity = 2m }, twoProducts[0], menu);
        oc.AddPending(new AddLineRequest { ProductId = twoProducts[1].Id, Quantity = 1m }, twoProducts[1], menu);
        // A weighed product is any product whose PriceUnit is not 1; if none exists, the tour
        // simply skips the weighed line.
        var weighed = menu.Categories.SelectMany(c => menu.ProductsOf(c.Id)).FirstOrDefault(p => p.PriceUnit != 1);
        if (weighed is not null) oc.AddWeighedLine(weighed, 0.750m);
        oc.PressQuantityKeyCommand.Execute(Galvotec.Pos.Desktop.TestResources.TestResourceManager.GetString(Galvotec.Pos.Desktop.TestResources.TestStrings.OL));
        await Wait(600);
        await Shot(prefix + Galvotec.Pos.Desktop.TestResources.TestResourceManager.GetString(Galvotec.Pos.Desktop.TestResources.TestStrings.TG));


        // The More panel opens in a popup, so this shot uses ShotWithPopup instead of Shot.
        oc.IsMoreOpen = true;
        await Wait(500);
        await ShotWithPopup(prefix + Galvotec.Pos.Desktop.TestResources.TestResourceManager.GetString(Galvotec.Pos.Desktop.TestResources.TestStrings.TH));
        oc.IsMoreOpen = false;
        oc.ClearQuantityCommand.Execute(null);
        await Wait(300);


        // 4) sipariş bul
        var dialogs = _services.GetRequiredService<IDialogService>();
        // The discarded task keeps the Find Order dialog open while the shot is taken; CloseAll
        // then dismisses it.
        _ = oc.FindOrderCommand.ExecuteAsync(null);
        await Wait(900);
        await Shot(prefix + Galvotec.Pos.Desktop.TestResources.TestResourceManager.GetString(Galvotec.Pos.Desktop.TestResources.TestStrings.TI));
        dialogs.CloseAll();
        await Wait(400);


        // 5) ödeme → indirim diyaloğu
        await oc.SaveAsync(true);
        var order = oc.Order;
        if (order is null) return;
        await nav.ToPaymentAsync(order.Id, false);
        await Wait(900);
        await Shot(prefix + Galvotec.Pos.Desktop.TestResources.TestResourceManager.GetString(Galvotec.Pos.Desktop.TestResources.TestStrings.TJ));
        if (shell.CurrentPage is PaymentViewModel pay)
        {
            // A tender of 1000 is entered only for the shot and cleared before the discount dialog
            // opens.
            pay.Keypad.SetValue(1000m);
            await Wait(500);
            await Shot(prefix + Galvotec.Pos.Desktop.TestResources.TestResourceManager.GetString(Galvotec.Pos.Desktop.TestResources.TestStrings.TK));
            pay.Keypad.Clear();
            _ = pay.DiscountOrderCommand.ExecuteAsync(null);
            await Wait(700);
            await Shot(prefix + Galvotec.Pos.Desktop.TestResources.TestResourceManager.GetString(Galvotec.Pos.Desktop.TestResources.TestStrings.TL));
            dialogs.CloseAll();
            await Wait(400);
        }


        theme.Apply(ThemeKind.Dark);
        await nav.ToFloorAsync();
        await Wait(900);
        DumpTree(shell);
        await Shot(prefix + Galvotec.Pos.Desktop.TestResources.TestResourceManager.GetString(Galvotec.Pos.Desktop.TestResources.TestStrings.TM));
        theme.Apply(ThemeKind.Light);
    }
}
