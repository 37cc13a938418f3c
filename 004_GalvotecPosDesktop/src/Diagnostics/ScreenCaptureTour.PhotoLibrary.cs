/*
 * Drives a scripted screenshot tour through the manager's settings and the help page. It first
 * logs in by PIN as the first user with the manager role. It then opens the menu admin section,
 * edits a sample product, and walks the photo library through a search, a category filter and a
 * photo pick. Next it clears the demo menu, applies the first template and attaches library
 * images. Each capture is preceded by a fixed delay so the UI can settle.
 */
using Microsoft.Extensions.DependencyInjection;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Services.Demo;
using Galvotec.Pos.Desktop.ViewModels;
using Galvotec.Pos.Desktop.ViewModels.Admin;

namespace Galvotec.Pos.Desktop.Diagnostics;

/// <summary>
/// Ekran görüntüsü turunda yönetimin her sekmesini sırayla gösterir.
/// </summary>
public sealed partial class ScreenCaptureTour
{
    public async Task RunAsync()
    {
        var navigator = _services.GetRequiredService<INavigator>();
        var shell = _services.GetRequiredService<ShellViewModel>();
        var demo = _services.GetRequiredService<DemoPosApi>();
        var api = _services.GetRequiredService<IPosApi>();
        var cred = _services.GetRequiredService<IDeviceCredentialStore>().Current;

        IPosApi posApi = api;
        // First throws if no login user has the manager role, so the tour cannot proceed without
        // one.
        var first = (await posApi.GetLoginUsersAsync(cred)).First(u => u.RoleName == CaptureDemo.ManagerRole);
        LoginResponse login = await posApi.PinLoginAsync(new PinLoginRequest
        {
            DeviceId = cred.DeviceId,
            DeviceSecret = cred.DeviceSecret,
            UserId = first.Id,
            Pin = CaptureDemo.ManagerPin
        });

        // The session is completed with the login result before any navigation, so the settings
        // screens open as the logged-in manager.
        await _services.GetRequiredService<ISessionFlow>()
            .CompleteLoginAsync(login, showBootSplash: true);
        await DelayAsync(900);

        ShowSettings(shell);
        var menu = await OpenSettingsSectionAsync<MenuAdminSection>(navigator, shell);
        // A null section skips the whole menu part, and the tour goes straight to help.
        if (menu is not null)
        {
            var latte = menu.AllProducts.FirstOrDefault(p =>
                p.IsActive
                && p.Name.Contains(CaptureDemo.SampleProductName, StringComparison.OrdinalIgnoreCase));
            var cat = latte is not null
                ? menu.Categories.FirstOrDefault(c => c.Id == latte.CategoryId)
                : null;
            // Category choice falls back in order: the sample product's own category, then a name
            // match, then the first category; it stays null only when there are no categories.
            menu.SelectedCategory = cat
                ?? menu.Categories.FirstOrDefault(c =>
                    c.Name.Contains(CaptureDemo.SampleCategoryName, StringComparison.OrdinalIgnoreCase))
                ?? menu.Categories.FirstOrDefault();
            await DelayAsync(300);

            var prod = menu.Products.FirstOrDefault(p =>
                           p.Name.Contains(CaptureDemo.SampleProductName, StringComparison.OrdinalIgnoreCase))
                       ?? menu.Products.FirstOrDefault();
            if (prod is not null)
            {
                menu.EditProductCommand.Execute(prod);
                await DelayAsync(400);

                // Advanced options are shown only if the edit command actually produced an editing
                // model.
                if (menu.Editing is not null)
                    menu.Editing.ShowAdvanced = true;

                menu.Photo.ShowLibraryCommand.Execute(null);
                await DelayAsync(1500);
                Report(CaptureDemo.ProductDetailStep);
                await CaptureAsync(shell, CaptureDemo.ProductDetailShot);
                menu.Photo.Library.SearchText = CaptureDemo.LibraryKahveSearch;
                await DelayAsync(900);
                await CaptureAsync(shell, CaptureDemo.LibrarySearchShot);
                menu.Photo.Library.SearchText = string.Empty;
                // With the search cleared, the category filter alone drives this capture, falling
                // back to the first library category.
                menu.Photo.Library.SelectedCategory = menu.Photo.Library.Categories
                    .FirstOrDefault(c =>
                        c.Contains(CaptureDemo.LibraryCategoryNameHint, StringComparison.OrdinalIgnoreCase))
                    ?? menu.Photo.Library.Categories[0];
                await DelayAsync(1200);
                await CaptureAsync(shell, CaptureDemo.LibraryCategoryShot);
                // The filter returns to the first category before picking, so the pick comes from
                // that category's items.
                menu.Photo.Library.SelectedCategory = menu.Photo.Library.Categories[0];
                await DelayAsync(600);

                // A suggested item is preferred; otherwise the first item is used, and an empty
                // list skips the choose step.
                var pick = menu.Photo.Library.Items.FirstOrDefault(i => i.IsSuggested)
                           ?? menu.Photo.Library.Items.FirstOrDefault();
                if (pick is not null)
                {
                    await menu.Photo.Library.ChooseCommand.ExecuteAsync(pick);
                    await DelayAsync(900);
                    Report(CaptureDemo.ProductPhotoStep);
                    await CaptureAsync(shell, CaptureDemo.ProductPhotoShot);
                }

                // The editor is closed before the demo data is cleared below.
                menu.CancelEditCommand.Execute(null);
            }

            // The menu and floor are emptied and reloaded so the template is applied to a blank
            // menu.
            demo.ClearMenuAndFloorForCapture();
            await menu.ReloadAsync();

            menu.ShowTemplatesCommand.Execute(null);
            // First throws if the template list is empty.
            menu.Templates.SelectCommand.Execute(menu.Templates.Choices.First());
            // A null request skips the apply step and the template screenshot.
            var req = menu.Templates.BuildRequest(out _);
            if (req is not null)
            {
                await api.ApplyMenuBulkAsync(req);
                await menu.ReloadAsync();
                menu.Mode = MenuMode.Editor;

                // Product names from the applied template are matched against the photo library,
                // and those images are attached before the capture.
                var matches = menu.FindLibraryMatches(
                    req.Categories.SelectMany(c => c.Products).Select(p => p.Name));
                await menu.ApplyLibraryImagesAsync(matches);
                menu.SelectedCategory = menu.Categories.FirstOrDefault();
                await DelayAsync(700);
                await CaptureAsync(shell, CaptureDemo.MenuTemplateShot);
            }
        }

        // Help is shown whether or not the menu section could be opened.
        await navigator.ToHelpAsync();
        await DelayAsync(900);
        Report(CaptureDemo.HelpStep);
        await CaptureAsync(shell, CaptureDemo.HelpShot);
    }
}
