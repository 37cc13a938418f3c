/*
 * Runs a scripted manager session on the demo build and saves a screenshot at each step: menu
 * admin, bulk price and station changes, category and product editing, the recipe tab, the
 * print-station printer removal dialog, and the cash withdrawal report. It takes the navigator,
 * shell, demo API and API from the service provider, logs in with the manager PIN, and then drives
 * view models and their commands directly. Each Pause between steps gives the UI time to render
 * before Shot captures it. Later steps rely on earlier ones: the station saved through the API
 * shows up only after the reload, and the bulk changes are applied and then undone.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Services.Demo;
using Galvotec.Pos.Desktop.ViewModels;
using Galvotec.Pos.Desktop.ViewModels.Admin;
using Microsoft.Extensions.DependencyInjection;

namespace Galvotec.Pos.Desktop.Diagnostics;

// Скриншоты реализованных фич на демо-сборке.
public sealed partial class ScreenCaptureTour
{
    // Тур: вход менеджером → админка (меню, массовые операции, рецепт, станции печати)
    // → касса → отчёт о снятии.
    private async Task RunToured()
    {
        var nav = _services.GetRequiredService<INavigator>();
        var shell = _services.GetRequiredService<ShellViewModel>();
        var demo = _services.GetRequiredService<DemoPosApi>();
        var api = _services.GetRequiredService<IPosApi>();
        var creds = _services.GetRequiredService<IDeviceCredentialStore>().Current;
        demo.EnableAllModules();

        // Вход менеджером.
        {
            // The user is the first login user whose role name matches the manager role; First
            // throws if there is none.
            var mgr = await api.PinLoginAsync(new Contracts.Auth.PinLoginRequest
            {
                DeviceId = creds.DeviceId, DeviceSecret = creds.DeviceSecret,
                Pin = DemoData.MgrPin, UserId = (await api.GetLoginUsersAsync(creds)).First(u => u.RoleName == DemoData.ManagerRole).Id,
            });
            await _services.GetRequiredService<ISessionFlow>().CompleteLoginAsync(mgr, manager: true);
        }
        await Pause(900);
        await nav.ToAdminAsync();
        await Pause(700);

        // If navigation does not land on AdminViewModel, every step after login is skipped without
        // an error.
        if (shell.CurrentPage is AdminViewModel adm)
        {
            // 1) Меню
            var menu = adm.Sections.OfType<MenuAdminSection>().First();
            adm.SelectedSection = menu;
            await menu.EnsureLoadedAsync();
            await Pause(600);
            Materialize(shell);
            // This is null when there are no categories, which is why the reload below uses
            // SelectedCategory?.Id.
            menu.SelectedCategory = menu.Categories.FirstOrDefault();
            await Pause(400);

            // 2) Печать по станциям для блюда без порций.
            var plain = menu.Products.First(p => !p.HasPortions);
            // The `with` expression replaces only the station fields on the request built from the
            // product's DTO. The reload that follows refreshes the product list so it shows the
            // saved stations.
            await api.SaveProductAsync(plain.Id,
                MenuAdminSection.RequestOf(plain.Dto) with { KitchenStation = DemoData.StationKitchen, Stations = [DemoData.StationKitchen] }, CancellationToken.None);
            await menu.ReloadAsync(menu.SelectedCategory?.Id);
            await Pause(400);
            await Shot(DemoData.FeatureMenuDetail); // деталь блюда со станциями печати

            // 3) Массовые операции: выбор → цена → станция → применить/отмена.
            foreach (var p in menu.Products.Take(4)) p.IsSelected = true;
            await Pause(300);
            await Shot(DemoData.FeatureMenuBulk);
            menu.Bulk.OpenPriceCommand.Execute(null);
            await menu.Bulk.PreviewChangesCommand.ExecuteAsync(null);
            await Pause(300);
            await Shot(DemoData.FeatureMenuBulkPrint); // превью изменения цены
            menu.Bulk.OpenStationsCommand.Execute(null);
            menu.Bulk.Station = menu.Bulk.StationChoices.FirstOrDefault();
            await menu.Bulk.PreviewChangesCommand.ExecuteAsync(null);
            await Pause(300);
            await Shot(DemoData.FeatureMenuBulkBar); // превью смены станции
            // The shot before UndoCommand captures the applied state. Undo then runs before
            // category editing starts.
            await menu.Bulk.ApplyCommand.ExecuteAsync(null);
            await Pause(400);

            // 4) Результат применения, затем отмена.
            await Shot(DemoData.FeatureMenuDelegation);
            await menu.Bulk.UndoCommand.ExecuteAsync(null);
            await Pause(300);

            // 5) Правка категории.
            menu.EditCategoryCommand.Execute(null);
            await Pause(300);
            await Shot(DemoData.FeatureMenuCategotyEdit);
            menu.CancelCategoryCommand.Execute(null);

            // 6) Правка блюда, затем вкладка «Рецепт».
            menu.EditProductCommand.Execute(menu.Products.First(p => !p.HasPortions));
            await Pause(400);
            await Shot(DemoData.FeatureMenuProductEdit);
            menu.Editing.IsRecipeTab = true;
            // Setting IsRecipeTab comes first; awaiting RecipeOpenTask afterwards waits for the
            // recipe opened by that tab switch before the shot.
            await menu.RecipeOpenTask;
            await Pause(500);
            await Shot(DemoData.FeatureMenuRecipe);
            menu.CancelEditCommand.Execute(null);
            await Pause(200);

            // 7) Станция печати: выбор принтера кухни и его удаление.
            var prn = adm.Sections.OfType<PrintersAdminSection>().First();
            adm.SelectedSection = prn;
            await prn.EnsureLoadedAsync();
            await Pause(500);
            var kitchen = prn.Stations.First(s => s.Key == DemoData.StationKitchen);
            // The kitchen station's To is used as the predicate that picks its printer.
            prn.SelectedPrinter = prn.Printers.First(kitchen.To);
            // Удаление открывает диалог подтверждения: ждём его появления,
            // снимаем кадр и закрываем диалог отменой.
            _ = prn.RemovePrinterCommand.ExecuteAsync(prn.SelectedPrinter);
            var dlg = _services.GetRequiredService<IDialogHost>();
            // This polls at most 30 times at 100 ms, about 3 seconds, and carries on even if no
            // dialog has appeared.
            for (var i = 0; i < 30 && dlg.Dialogs.Count == 0; i++) await Pause(100);
            await Pause(300);
            await Shot(DemoData.FeatureStationPrinterEdit);
            // The null-conditional covers the case where polling timed out and no dialog is open.
            dlg.Dialogs.LastOrDefault()?.Cancel();
            await Pause(200);

            // 8) Касса: отчёт о снятии.
            await nav.ToCashAsync();
            await Pause(800);
            // The withdrawal report shot is taken only when the cash page is current.
            if (shell.CurrentPage is CashViewModel cash)
            {
                Materialize(shell);
                await cash.OpenWithdrawalReportCommand.ExecuteAsync(null);
                await Pause(400);
                await Shot(DemoData.FeatureCashWithdrawal);
                cash.CloseCashOpsReportCommand.Execute(null);
            }
        }
    }
}
