/*
 * Runs a scripted screenshot tour of the inventory screens against the demo API, capturing the
 * shell after each prepared step. It first enables all demo modules, logs in with the demo PIN as
 * the first user holding the manager role, and copies the license status into the shared license
 * state. The first pass shows the recipes, stock items and a draft purchase document. The demo
 * data is then reset for a second pass through the stock setup wizard on the levels section and a
 * quick-product addition in menu admin. Fixed delays between steps let each screen load and render
 * before it is captured, and EndTour runs before both exits.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Services.Demo;
using Galvotec.Pos.Desktop.Theming;
using Galvotec.Pos.Desktop.ViewModels;
using Galvotec.Pos.Desktop.ViewModels.Admin;
using Galvotec.Pos.Desktop.ViewModels.Inventory;
using Microsoft.Extensions.DependencyInjection;

namespace Galvotec.Pos.Desktop.Diagnostics;

/// <summary>
///     Demo veritabanı üzerinde ekran görüntüsü turu.
/// </summary>
public sealed partial class ScreenCaptureTour
{
    private async Task CaptureInventoryTourAsync()
    {
        var navigator = _services.GetRequiredService<INavigator>();
        var shell = _services.GetRequiredService<ShellViewModel>();
        var api = _services.GetRequiredService<IPosApi>();
        var demo = _services.GetRequiredService<DemoPosApi>();
        var deviceCredentials = _services.GetRequiredService<IDeviceCredentialStore>().Current;
        demo.EnableAllModules();

        var request = new PinLoginRequest
        {
            DeviceId = deviceCredentials.DeviceId,
            DeviceSecret = deviceCredentials.DeviceSecret,
            Pin = TourSamples.DemoPin()
        };
        var users = await api.GetLoginUsersAsync(deviceCredentials);
        // First throws if no login user has the manager role name, so the tour stops before any
        // capture.
        request.UserId = users.First(u => u.RoleName == TourSamples.ManagerRoleName()).Id;
        LoginResponse response = await api.PinLoginAsync(request);
        await _services.GetRequiredService<ISessionFlow>().CompleteLoginAsync(response, true);
        await DelayAsync(900);

        var licenseState = _services.GetRequiredService<ILicenseState>();
        LicenseStatusDto licenseStatus = await api.GetLicenseStatusAsync();
        licenseState.Update(licenseStatus);

        PrepareShellForCapture(shell);
        await navigator.ToInventoryAsync(StockSectionKind.Recipes);
        await DelayAsync(1000);

        // If navigation did not land on the inventory page, this first pass is skipped but the
        // levels pass below still runs.
        if (shell.CurrentPage is InventoryViewModel inventory)
        {
            var recipes = inventory.Section<RecipesSection>();
            await recipes.EnsureLoadedAsync();
            // A recipe product whose name contains the hint is preferred, then any product with a
            // recipe; if neither exists, SelectedProduct is set to null.
            recipes.SelectedProduct =
                recipes.Products.FirstOrDefault(p => p.HasRecipe && p.Name.Contains(TourSamples.RecipeProductHint()))
                ?? recipes.Products.FirstOrDefault(p => p.HasRecipe);
            await DelayAsync(700);
            await CaptureAsync(shell, TourSamples.RecipeShot());

            var stockItems = inventory.Section<StockItemsSection>();
            inventory.SelectedSection = stockItems;
            await DelayAsync(700);
            stockItems.Selected = stockItems.Items.FirstOrDefault(i => i.Kind == StockItemKind.SemiFinished);
            await DelayAsync(600);
            await CaptureAsync(shell, TourSamples.StockItemsShot());

            var documents = inventory.Section<StockDocumentsSection>();
            inventory.SelectedSection = documents;
            await DelayAsync(700);
            // Single throws unless exactly one new-document type has the Purchase value.
            documents.NewCommand.Execute(documents.NewTypes.Single(t => t.Value == StockDocumentType.Purchase));
            await DelayAsync(400);
            // Only the first line is filled, and only when the new document has a line and the
            // catalog has an item with at least one unit conversion.
            if (documents.Lines.Count > 0)
            {
                var item = documents.Catalog.Items.FirstOrDefault(i => i.Conversions.Count > 0);
                if (item != null)
                {
                    documents.Lines[0].Item = item;
                    documents.Lines[0].Quantity = TourSamples.SampleQuantity();
                    documents.Lines[0].UnitPrice = TourSamples.SampleUnitPrice();
                    documents.Lines[0].Vat = TourSamples.SampleVat();
                }
            }
            await DelayAsync(600);
            await CaptureAsync(shell, TourSamples.PurchaseDocumentShot());
            // The draft purchase document is cancelled after its capture.
            documents.CancelNewCommand.Execute(null);
        }

        // After the reset, going to the floor and back reopens inventory on the Levels section.
        demo.Reset();
        await navigator.ToFloorAsync();
        await DelayAsync(400);
        await navigator.ToInventoryAsync(StockSectionKind.Levels);
        await DelayAsync(1000);

        // Without an inventory page there is nothing to capture, so the tour ends here.
        if (shell.CurrentPage is not InventoryViewModel levels)
        {
            EndTour();
            return;
        }

        await CaptureAsync(shell, TourSamples.LevelsShot());
        var wizard = levels.Wizard;
        await wizard.OpenCommand.ExecuteAsync(null);
        await DelayAsync(900);
        await CaptureAsync(shell, TourSamples.WizardShot());

        wizard.Search = TourSamples.ResaleSearch();
        await DelayAsync(400);
        // Each search narrows wizard.Rows; OfType skips rows that are not SetupProductRow, and the
        // first product row left after the filter is edited.
        var resaleRow = wizard.Rows.OfType<SetupProductRow>().FirstOrDefault();
        if (resaleRow != null)
        {
            resaleRow.IsResale = true;
            resaleRow.PackSize = TourSamples.SamplePackSize();
            resaleRow.PurchasePrice = TourSamples.SamplePurchasePrice();
        }
        await DelayAsync(500);
        await CaptureAsync(shell, TourSamples.ResaleShot());

        wizard.Search = TourSamples.ExpandSearch();
        await DelayAsync(300);
        var expandedRow = wizard.Rows.OfType<SetupProductRow>().FirstOrDefault();
        if (expandedRow != null)
        {
            expandedRow.IsExpanded = true;
        }
        await DelayAsync(500);
        await CaptureAsync(shell, TourSamples.ExpandedShot());

        wizard.Search = TourSamples.RecipeSearch();
        await DelayAsync(400);
        var recipeRow = wizard.Rows.OfType<SetupProductRow>().FirstOrDefault();
        if (recipeRow != null)
        {
            recipeRow.IsRecipe = true;
            recipeRow.AddLineCommand.Execute(null);
            // Lines[0] and then Lines[1] are valid only if each AddLineCommand run appends one
            // line; otherwise the indexing throws.
            recipeRow.Lines[0].Name = TourSamples.FirstIngredientName();
            recipeRow.Lines[0].Quantity = TourSamples.FirstIngredientQuantity();
            recipeRow.AddLineCommand.Execute(null);
            recipeRow.Lines[1].Name = TourSamples.SecondIngredientName();
            recipeRow.Lines[1].Quantity = TourSamples.SecondIngredientQuantity();
            // The second ingredient switches to milliliters when that choice is offered; otherwise
            // its current unit is kept.
            recipeRow.Lines[1].Unit =
                recipeRow.Lines[1].UnitChoices.FirstOrDefault(u => u.Value == StockUnit.Milliliter)
                ?? recipeRow.Lines[1].Unit;
        }
        await DelayAsync(500);
        await CaptureAsync(shell, TourSamples.RecipeRowShot());

        // Clearing the search lifts the filter, so every row is shown again before saving.
        wizard.Search = string.Empty;
        await DelayAsync(400);
        await wizard.SaveCommand.ExecuteAsync(null);
        await DelayAsync(900);
        await CaptureAsync(shell, TourSamples.SavedShot());

        // After saving, the wizard lists opening-stock rows in OpeningRows, which the next steps
        // fill.
        await wizard.SaveAndContinueCommand.ExecuteAsync(null);
        await DelayAsync(900);
        // One row with a pack gets a pack count and a quantity; one loose kilogram row gets a
        // quantity and a unit cost; either step is skipped if no such row exists.
        var packedRow = wizard.OpeningRows.FirstOrDefault(r => r.HasPack);
        if (packedRow != null)
        {
            packedRow.PackQuantity = TourSamples.SampleQuantity();
            packedRow.Quantity = TourSamples.OpeningQuantity();
        }
        var looseRow = wizard.OpeningRows.FirstOrDefault(r => !r.HasPack && r.Item.Unit == StockUnit.Kilogram);
        if (looseRow != null)
        {
            looseRow.Quantity = TourSamples.OpeningLooseQuantity();
            looseRow.UnitCost = TourSamples.OpeningUnitCost();
        }
        await DelayAsync(500);
        await CaptureAsync(shell, TourSamples.OpeningShot());

        await wizard.ApplyOpeningCommand.ExecuteAsync(null);
        await DelayAsync(700);
        await CaptureAsync(shell, TourSamples.OpeningAppliedShot());

        wizard.CloseCommand.Execute(null);
        await DelayAsync(700);
        await CaptureAsync(shell, TourSamples.LevelsAfterSetupShot());

        // A null result means the menu admin section could not be opened, and the quick-product
        // step is skipped.
        var menu = await OpenAdminSectionAsync<MenuAdminSection>(navigator, shell);
        if (menu != null)
        {
            // The category hint is matched case-insensitively under the current culture, with the
            // first category as the fallback.
            menu.SelectedCategory =
                menu.Categories.FirstOrDefault(c => c.Name.Contains(TourSamples.MenuCategoryHint(), StringComparison.CurrentCultureIgnoreCase))
                ?? menu.Categories.FirstOrDefault();
            await DelayAsync(400);
            menu.NewName = TourSamples.QuickProductName();
            menu.NewPrice = TourSamples.QuickProductPrice();
            await menu.AddQuickProductCommand.ExecuteAsync(null);
            await DelayAsync(700);
            await CaptureAsync(shell, TourSamples.QuickProductShot());
        }

        // The tour is ended before the final navigation back to the floor.
        EndTour();
        await navigator.ToFloorAsync();
    }
}
