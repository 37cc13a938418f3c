/*
 * Drives a scripted admin walkthrough of menu, floor and modifier-group screens for screenshots.
 * Dependencies come from the `_services` container. Login goes through `IPosApi`, and
 * `ISessionFlow` then completes the session. Each admin section is opened through
 * `OpenAdminSectionAsync`, and its block is skipped when that returns null. All populated captures
 * run first, then `demoApi` clears the menu and floor data, so every later capture shows empty
 * screens.
 */
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Menu;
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
    /// <summary>
    /// Cihaz kimliği ve PIN ile yönetici olarak oturum açar; menü, salon ve seçenek grubu
    /// yönetim ekranlarını örnek girdilerle doldurup her birinin görüntüsünü alır. Sonunda
    /// demo menü/salon verisini temizleyip boş ekranların görüntülerini de çeker.
    /// </summary>
    private async Task RunAdminScreensAsync()
    {
        var navigator = _services.GetRequiredService<INavigator>();
        var shell = _services.GetRequiredService<ShellViewModel>();
        var demoApi = _services.GetRequiredService<DemoPosApi>();
        var api = _services.GetRequiredService<IPosApi>();
        var credentials = _services.GetRequiredService<IDeviceCredentialStore>().Current;

        var request = new PinLoginRequest
        {
            DeviceId = credentials.DeviceId,
            DeviceSecret = credentials.DeviceSecret,
            Pin = ScreenshotAdminPin,
        };
        // The request is built first and its `UserId` is filled in afterwards from this user list.
        // `First` throws if no user has the admin role name, which stops the whole tour before any
        // capture.
        var users = await api.GetLoginUsersAsync(credentials, default);
        request.UserId = users.First(u => u.RoleName == ScreenshotAdminRoleName).Id;
        var login = await api.PinLoginAsync(request, default);
        // Login must finish here, before any admin section is opened.
        await _services.GetRequiredService<ISessionFlow>().CompleteLoginAsync(login, true);
        await PauseAsync(900);
        PrepareShellForCapture(shell);

        var menuAdmin = await OpenAdminSectionAsync<MenuAdminSection>(navigator, shell);
        if (menuAdmin != null)
        {
            // Falls back to the first category when the named one is absent, and becomes null when
            // there are no categories at all.
            menuAdmin.SelectedCategory = menuAdmin.Categories.FirstOrDefault(c => c.Name == ScreenshotMarkaListesiBelgesi)
                ?? menuAdmin.Categories.FirstOrDefault();
            await CaptureAsync(shell, ScreenshotMenuListShot);
            // Unlike the line above, the fallback here keeps the current selection instead of
            // jumping to the first category.
            menuAdmin.SelectedCategory = menuAdmin.Categories.FirstOrDefault(c => c.Name == ScreenshotIceceklerVitrinKalemi)
                ?? menuAdmin.SelectedCategory;
            await PauseAsync(300);
            // Prefers a product with at least one modifier group id so the edit shot shows
            // options. It is null when the list is empty, and then the edit shot is skipped.
            var showcaseProduct = menuAdmin.Products.FirstOrDefault(p => p.Dto.ModifierGroupIds.Count > 0) ?? menuAdmin.Products.FirstOrDefault();
            if (showcaseProduct != null)
            {
                menuAdmin.EditProductCommand.Execute(showcaseProduct);
                // `ShowOptionTemplates` is only set when the edit command actually produced an
                // `Editing` object.
                if (menuAdmin.Editing is { } showcaseEdit)
                    showcaseEdit.ShowOptionTemplates = true;
                await CaptureAsync(shell, ScreenshotProductEditShot);
                // The editor is cancelled so the paste view opens from a closed editor.
                menuAdmin.CancelEditCommand.Execute(null);
            }
            menuAdmin.ShowPasteCommand.Execute(null);
            menuAdmin.Paste.Text = ScreenshotMetinOnizlemesiAnahtari;
            // The preview is awaited so its result is on screen before the capture.
            await menuAdmin.Paste.PreviewCommand.ExecuteAsync(null);
            await CaptureAsync(shell, ScreenshotPastePreviewShot);
            menuAdmin.SelectedCategory = menuAdmin.Categories.FirstOrDefault(c => c.Name == ScreenshotMarkaListesiBelgesi)
                ?? menuAdmin.SelectedCategory;
            menuAdmin.ShowPriceChangeCommand.Execute(null);
            menuAdmin.Prices.PercentText = ScreenshotFiyatYuzdesiText;
            // Picks the rounding option whose `Value` is 5m. It stays null if no such option
            // exists.
            menuAdmin.Prices.Rounding = menuAdmin.Prices.Roundings.FirstOrDefault(r => r.Value == 5m);
            menuAdmin.Prices.AllMenu = true;
            await CaptureAsync(shell, ScreenshotPriceChangeShot);
            // Returns to the editor view so the section is not left in price-change mode.
            menuAdmin.BackToEditorCommand.Execute(null);
        }

        var floorAdmin = await OpenAdminSectionAsync<FloorAdminSection>(navigator, shell);
        if (floorAdmin != null)
        {
            floorAdmin.SelectedArea = floorAdmin.Areas.FirstOrDefault();
            await CaptureAsync(shell, ScreenshotFloorAreasShot);
            floorAdmin.NewAreaCommand.Execute(null);
            floorAdmin.PickAreaNameCommand.Execute(ScreenshotAreaOrnekAdi);
            // A sample table count so the new-area form shows filled-in values.
            floorAdmin.NewCount = 4;
            await CaptureAsync(shell, ScreenshotNewAreaShot);
            // The form is cancelled, so the sample area is not kept before the next section opens.
            floorAdmin.CancelFormCommand.Execute(null);
        }

        var modifierGroupsAdmin = await OpenAdminSectionAsync<ModifierGroupsAdminSection>(navigator, shell);
        if (modifierGroupsAdmin != null)
        {
            modifierGroupsAdmin.Selected = modifierGroupsAdmin.Groups.FirstOrDefault(g => g.Name == ScreenshotModifierGroupName)
                ?? modifierGroupsAdmin.Groups.FirstOrDefault();
            await PauseAsync(400);
            await CaptureAsync(shell, ScreenshotModifierGroupsShot);
            modifierGroupsAdmin.OpenPickerCommand.Execute(null);
            // The row must be both a category row and match the name. Otherwise the toggle is
            // skipped and the picker is captured unchanged.
            var categoryRow = modifierGroupsAdmin.ProductRows.FirstOrDefault(r => r.IsCategory && r.Name == ScreenshotPickCategoryName);
            if (categoryRow != null)
            {
                // The checked flag is set before the toggle command runs with that same row.
                categoryRow.IsChecked = true;
                modifierGroupsAdmin.ToggleCategoryCommand.Execute(categoryRow);
            }
            await PauseAsync(400);
            Note(ScreenshotPickerNote);
            await CaptureAsync(shell, ScreenshotModifierPickerShot);
            modifierGroupsAdmin.ClosePickerCommand.Execute(null);
            modifierGroupsAdmin.NewCommand.Execute(null);
            modifierGroupsAdmin.ApplyTemplateCommand.Execute(ModifierTemplates.Find("PorsiyonEkstra"));
            await CaptureAsync(shell, ScreenshotModifierTemplateShot);
        }

        // Runs only after every populated capture, because everything from here on sees the
        // cleared menu and floor data.
        demoApi.ClearMenuAndFloorForCapture();
        await navigator.ToFloorAsync();
        await PauseAsync(900);
        await CaptureAsync(shell, ScreenshotEmptyFloorShot);
        await navigator.ToAdminAsync();
        await PauseAsync(700);

        // The menu section is opened again after the clear, so this capture shows the emptied
        // menu.
        var emptyMenuAdmin = await OpenAdminSectionAsync<MenuAdminSection>(navigator, shell);
        if (emptyMenuAdmin != null)
        {
            await CaptureAsync(shell, ScreenshotEmptyMenuShot);
            emptyMenuAdmin.ShowTemplatesCommand.Execute(null);
            await CaptureAsync(shell, ScreenshotMenuTemplatesShot);
            emptyMenuAdmin.BackToEditorCommand.Execute(null);
        }

        // Only the null check matters here. The section itself is not used beyond the capture.
        if (await OpenAdminSectionAsync<FloorAdminSection>(navigator, shell) != null)
            await CaptureAsync(shell, ScreenshotEmptyFloorAdminShot);
    }
}
