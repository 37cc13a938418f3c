/*
 * Drives the running desktop app through a fixed script of inventory, admin, floor and licensing
 * scenes, calling Capture with a numbered label after each change. RunAsync resolves its
 * collaborators from `_services`, moves the shell with the navigator, then sets section view model
 * properties and runs their commands directly. Pause calls separate each change from the next
 * capture. Order matters because later steps use state built by earlier ones, such as the new
 * invoice, the started count and the licence state. When every step runs, the tour ends on the
 * floor page with an expired licence in place.
 */
using Galvotec.Pos.Contracts.Delivery;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services.Demo;
using Galvotec.Pos.Desktop.ViewModels.Inventory;
using Galvotec.Pos.Desktop.ViewModels.Admin;
using Galvotec.Pos.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;
namespace Galvotec.Pos.Desktop.Diagnostics;

public sealed partial class ScreenCaptureTour
{
    /// <summary>
    /// Returns early if the page reached by the first inventory navigation is not an
    /// InventoryViewModel. The `First` lookups and `GetRequiredService` throw if nothing matches.
    /// </summary>
    public async Task RunAsync()
    {
        var navigator = _services.GetRequiredService<INavigator>();
        var shell = _services.GetRequiredService<ShellViewModel>();
        var posApi = _services.GetRequiredService<IPosApi>();
        // The concrete DemoPosApi is resolved next to IPosApi because simulation and
        // licence-switching calls are made on that type, while reads go through IPosApi.
        var demoPosApi = _services.GetRequiredService<DemoPosApi>();
        var dialogs = _services.GetRequiredService<IDialogService>();
        var license = _services.GetRequiredService<ILicenseState>();
        // Seeds the licence state from the API before any navigation; the same Update call follows
        // each later licence change.
        license.Update(await posApi.GetLicenseStatusAsync());

        await navigator.ToInventoryAsync(StockSectionKind.Levels);
        await Pause(1200);
        await Capture("10-inventory-items");

        // If this is not an InventoryViewModel, every later scene is skipped, including the admin,
        // floor and licence steps.
        var inventory = shell.CurrentPage as InventoryViewModel;
        if (inventory is null)
        {
            return;
        }
        shell.Notifications.DismissStockAlert();
        inventory.SelectedSection = inventory.Section<StockItemsSection>();
        await Pause(900);
        // FirstOrDefault leaves the selection null when no item name starts with the prefix; the
        // match is ordinal, so it is case-sensitive.
        inventory.Section<StockItemsSection>().Selected = inventory.Section<StockItemsSection>().Items
            .FirstOrDefault(i => i.Name.StartsWith(D.ProdSalt, StringComparison.Ordinal));
        await Pause(500);
        await Capture("11-inventory-levels");

        inventory.SelectedSection = inventory.Section<WarehousesSection>();
        await Pause(700);
        // Selects the first warehouse of kind Main, or null if there is none.
        inventory.Section<WarehousesSection>().Selected = inventory.Section<WarehousesSection>().Warehouses
            .FirstOrDefault(w => w.Kind == Galvotec.Pos.Contracts.Inventory.WarehouseKind.Main);
        await Pause(400);
        await Capture("13-inventory-warehouses");

        inventory.SelectedSection = inventory.Section<RecipesSection>();
        await Pause(900);
        inventory.Section<RecipesSection>().SelectedProduct = inventory.Section<RecipesSection>().Products
            .FirstOrDefault(p => p.Name == D.Cola500);
        await Pause(600);
        await Capture("20-inventory-recipes");
        // EffectsTab is on for one capture only and is reset before the last portion is picked;
        // LastOrDefault gives null for an empty Portions list.
        inventory.Section<RecipesSection>().EffectsTab = true;
        await Pause(500);
        await Capture("21-inventory-recipe-effects");
        inventory.Section<RecipesSection>().EffectsTab = false;
        inventory.Section<RecipesSection>().SelectedPortion = inventory.Section<RecipesSection>().Portions.LastOrDefault();
        await Pause(500);
        await Capture("22-inventory-recipe-portions");

        inventory.SelectedSection = inventory.Section<StockDocumentsSection>();
        await Pause(900);
        // Starts a purchase invoice from the NewTypes entry with that value. The same
        // StockDocumentsSection instance is then edited as `invoice`.
        inventory.Section<StockDocumentsSection>().NewCommand.Execute(
            inventory.Section<StockDocumentsSection>().NewTypes.First(t => t.Value == StockDocumentType.PurchaseInvoice));
        await Pause(300);
        var invoice = inventory.Section<StockDocumentsSection>();
        invoice.Supplier = invoice.Catalog.Suppliers.FirstOrDefault(s => s.Name.StartsWith(D.SupColaIstanbul, StringComparison.Ordinal));
        invoice.InvoiceNo = D.InvoiceNos.First();
        var cola = invoice.Catalog.Items.First(i => i.Name.StartsWith(D.ItemCola, StringComparison.Ordinal));
        // Fills the first line of the new document; `Lines[1]` is only read after AddLineCommand
        // has run.
        invoice.Lines[0].Item = cola;
        // Takes the last entry of Units; Last throws if the list is empty.
        invoice.Lines[0].Unit = invoice.Lines[0].Units.Last();
        invoice.Lines[0].Quantity = D.InvoiceQuantitys[0];
        invoice.Lines[0].UnitPrice = D.InvoiceUnitPrices[0];
        invoice.Lines[0].Vat = D.InvoiceVat;
        invoice.AddLineCommand.Execute(null);
        var second = invoice.Lines[1];
        second.Item = invoice.Catalog.Items.First(i => i.Name.StartsWith(D.Fanta330, StringComparison.Ordinal));
        second.Unit = second.Units.Last();
        second.Quantity = D.InvoiceQuantitys[1];
        second.UnitPrice = D.InvoiceUnitPrices[1];
        second.Vat = D.InvoiceVat;
        // Only the second line gets an expiry, 12 days after today, and a lot value.
        second.Expiry = DateTime.Today.AddDays(12);
        second.Lot = D.InvoiceLots[0];
        await Pause(500);
        await Capture("30-inventory-invoice");
        // Posting is awaited so the posted capture follows the command's completion.
        await invoice.PostCommand.ExecuteAsync(null);
        await Pause(700);
        await Capture("31-inventory-invoice-posted");
        invoice.ReverseCommand.ExecuteAsync(null);
        await Pause(500);
        await Capture("32-inventory-invoice-reversed");
        // Closes any dialogs left open by posting or reversing before the count section is opened.
        dialogs.CloseAll();
        await Pause(300);

        inventory.SelectedSection = inventory.Section<StockCountSection>();
        await Pause(900);
        inventory.Section<StockCountSection>().StartWarehouse = inventory.Section<StockCountSection>().Catalog.Warehouses
            .FirstOrDefault(w => w.Kind == Galvotec.Pos.Contracts.Inventory.WarehouseKind.Main);
        // The count is started for the Main warehouse picked above, which is null if the catalog
        // has no such warehouse.
        await inventory.Section<StockCountSection>().StartCommand.ExecuteAsync(null);
        await Pause(500);
        // Five searches and picks run one after another, each awaited, with the third argument
        // varying per call.
        await inventory.Section<StockCountSection>().SearchAndPick(D.Salt, D.CountPickDetail1, false);
        await inventory.Section<StockCountSection>().SearchAndPick(D.ProdSalt, D.CountPickDetail2, true);
        await inventory.Section<StockCountSection>().SearchAndPick(D.ProdColaOnly, D.CountPickDetail3, false);
        await inventory.Section<StockCountSection>().SearchAndPick(D.CountPick4, D.CountPickDetail4, false);
        await inventory.Section<StockCountSection>().SearchAndPick(D.CountPick5, D.CountPickDetail5, true);
        inventory.Section<StockCountSection>().SelectedRow = inventory.Section<StockCountSection>().Rows
            .FirstOrDefault(r => r.Name.StartsWith(D.CountRowName, StringComparison.Ordinal));
        // Each character of the string is sent to the keypad as its own one-character key press.
        foreach (var digit in D.CountEnterCola)
        {
            inventory.Section<StockCountSection>().Keypad.PressCommand.Execute(digit.ToString());
        }
        await Pause(500);
        await Capture("41-inventory-count-entering");
        inventory.Section<StockCountSection>().ApproveCommand.ExecuteAsync(null);
        await Pause(500);
        await Capture("42-inventory-count-posted");
        dialogs.CloseAll();
        await Pause(300);
        // Opens the approval dialog for the CountPost permission. The title is formatted with the
        // count's code, and string.Format renders a null code as empty text. The dialog stays open
        // for the next capture and is then closed.
        dialogs.RequestApprovalAsync(Galvotec.Pos.Contracts.Permission.CountPost,
            string.Format(Strings.Cnt_ApproveTitle, inventory.Section<StockCountSection>().Count?.Code));
        await Pause(500);
        await Capture("46-inventory-count-supervisor");
        dialogs.CloseAll();
        await Pause(300);
        var count = inventory.Section<StockCountSection>().Count;
        // Approval is then done directly through the API, and only when a count exists.
        if (count is not null)
            await posApi.ApproveCountAsync(count.Id, D.Supervisor);

        inventory.SelectedSection = inventory.Section<StockReportsSection>();
        await Pause(900);
        // The chain check is awaited before the first report capture; the other reports are
        // reached by setting Tab.
        await inventory.Section<StockReportsSection>().VerifyChainCommand.ExecuteAsync(null);
        await Pause(500);
        await Capture("50-report-chain");
        inventory.Section<StockReportsSection>().Tab = Galvotec.Pos.Desktop.ViewModels.Inventory.StockReportTab.RecipeCosts;
        await Pause(800);
        await Capture("51-report-recipe-costs");
        inventory.Section<StockReportsSection>().Tab = Galvotec.Pos.Desktop.ViewModels.Inventory.StockReportTab.Profitability;
        await Pause(800);
        await Capture("52-report-profitability");
        inventory.Section<StockReportsSection>().Tab = Galvotec.Pos.Desktop.ViewModels.Inventory.StockReportTab.Variance;
        await Pause(800);
        await Capture("53-report-variance");

        await navigator.ToAdminAsync();
        await Pause(700);
        // The admin scenes are skipped without error if the page is not an AdminViewModel or has
        // no BranchAdminSection.
        if (shell.CurrentPage is AdminViewModel admin)
        {
            var branch = admin.Sections.OfType<BranchAdminSection>().FirstOrDefault();
            if (branch is not null)
            {
                admin.SelectedSection = branch;
                await Pause(900);
                // The package path and the demo package JSON are set first; the dry run and then
                // the report are awaited in that order.
                branch.PackageFile = D.PkgUri;
                branch.LoadPackage(DemoPosApi.CreateDemoMenuPackageJson(4, null, null, false, 4, null));
                await branch.DryRunCommand.ExecuteAsync(null);
                await branch.CreateReportCommand.ExecuteAsync(null);
                await Pause(700);
                await Capture("60-admin-pull-report");
                branch.ShowReportTab = true;
                await Pause(500);
                await Capture("61-admin-pull-report-diff");
            }
        }

        await navigator.ToFloorAsync();
        await Pause(600);
        var firstItem = (await posApi.GetStockItemsAsync(D.Salt, null, false, 1, 200)).Items.FirstOrDefault();
        if (firstItem is not null)
        {
            // The waste quantity is OnHand minus 0.4, with a floor of 0.5. For example, OnHand 3
            // gives 2.6, and OnHand 0.7 gives 0.3, raised to 0.5. `DefaultWarehouseId!.Value`
            // throws if the item has no default warehouse.
            await posApi.CreateWasteAsync(new WasteRequest
            {
                WarehouseId = firstItem.DefaultWarehouseId!.Value,
                Reason = Galvotec.Pos.Contracts.Inventory.WasteReason.Spoiled,
                Note = D.WasteNote,
                Lines = [new StockDocumentLineRequest { StockItemId = firstItem.Id, Quantity = Math.Max(0.5m, firstItem.OnHand - 0.4m) }]
            });
        }
        // Picks the first active delivery whose status is not Pending; nothing is simulated when
        // there is none.
        var kitchen = (await posApi.GetDeliveryOrdersAsync(activeOnly: true)).FirstOrDefault(d => d.Status != DeliveryStatus.Pending);
        if (kitchen is not null)
        {
            demoPosApi.SimulateDeliveryStatusRejected(kitchen.Id, D.KitchenReason);
        }
        demoPosApi.SimulateRelayStuck(open: false, orderNumber: 3, minutes: 35);
        await Pause(800);
        await Capture("70-floor-alerts");

        // Clears all three alerts raised above before the licence scenes.
        shell.Notifications.DismissStockAlert();
        shell.Notifications.DismissDeliveryReject();
        shell.Notifications.DismissRelayStuck();
        // Licenses every LicensedModule value except Supply and Campaigns.
        demoPosApi.SetLicensedModules(
            Enum.GetValues<Galvotec.Pos.Contracts.Licensing.LicensedModule>()
                .Where(m => m is not (Galvotec.Pos.Contracts.Licensing.LicensedModule.Supply or Galvotec.Pos.Contracts.Licensing.LicensedModule.Campaigns))
                .ToArray());
        // The licence state is refreshed before navigating, so the inventory page is opened after
        // the reduced module set has been applied.
        license.Update(await posApi.GetLicenseStatusAsync());
        await navigator.ToInventoryAsync();
        await Pause(800);
        await Capture("80-inventory-no-supply");

        demoPosApi.EnableAllModules();
        demoPosApi.SetLicense(Galvotec.Pos.Contracts.Licensing.LicenseStateCode.Active,
            put: true, demo: true);
        license.Update(await posApi.GetLicenseStatusAsync());
        // Goes to the floor first, so the following inventory navigation starts from another page.
        await navigator.ToFloorAsync();
        await navigator.ToInventoryAsync(StockSectionKind.Reports);
        await Pause(900);
        await Capture("90-inventory-reports-licensed");

        // Leaves the demo licence Expired with `put` off, and returns to the floor page.
        demoPosApi.SetLicense(Galvotec.Pos.Contracts.Licensing.LicenseStateCode.Expired, put: false, demo: true);
        license.Update(await posApi.GetLicenseStatusAsync());
        await navigator.ToFloorAsync();
        await Pause(400);
    }
}
