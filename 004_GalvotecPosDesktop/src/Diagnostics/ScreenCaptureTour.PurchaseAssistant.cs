/*
 * Runs a scripted demo session on the purchase assistant screen. It calls EnableAllModules on the
 * demo API, logs the demo cashier in by PIN, and stores the licence status. It then opens the
 * purchase assistant, creates drafts, selects the first draft and captures it. If marking as sent
 * is allowed, it marks the draft sent and captures again. Pauses between steps let the UI settle
 * before each next action or capture.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Services.Demo;
using Galvotec.Pos.Desktop.ViewModels;
using Galvotec.Pos.Desktop.ViewModels.Admin;
using Galvotec.Pos.Desktop.ViewModels.Stock;
using Microsoft.Extensions.DependencyInjection;

namespace Galvotec.Pos.Desktop.Diagnostics;

/// <summary>
/// Obilazak ekrana u demo rezimu: prijava, pa redom ekrani koji se snimaju kao screenshotovi.
/// </summary>
public sealed partial class ScreenCaptureTour
{
    /// <summary>Otvara admin (ako vec nije otvoren), bira sekciju tipa TSection i ceka da se ucita; inace null.</summary>
    private async static Task<TSection?> MountAdminAsync<TSection>(
        ShellViewModel shell, INavigator nav) where TSection : AdminSection
    {
        // Navigation is skipped when admin is already current, so the page is not reopened.
        if (shell.CurrentPage is not AdminViewModel)
        {
            await nav.ToAdminAsync();
            await Pause(700);
        }
        // The page is checked again because navigation may not land on admin. The result is null
        // when the page is not admin or has no section of type TSection.
        if (shell.CurrentPage is AdminViewModel a &&
            a.Sections.OfType<TSection>().FirstOrDefault() is { } section)
        {
            a.SelectedSection = section;
            // Loading happens after selection, so the returned section holds data.
            await section.EnsureLoadedAsync();
            await Pause(700);
            return section;
        }
        return null;
    }

    public async Task RunAsync()
    {
        var api = _services.GetRequiredService<IPosApi>();

        _services.GetRequiredService<DemoPosApi>().EnableAllModules();
        var creds = _services.GetRequiredService<IDeviceCredentialStore>().Current;

        // PIN prijava demo prodavca.
        var users = await api.GetLoginUsersAsync(creds);
        // First throws if no login user has the cashier role name.
        var resp = await api.PinLoginAsync(new PinLoginRequest
        {
            DeviceId = creds.DeviceId,
            DeviceSecret = creds.DeviceSecret,
            UserId = users.First(u => u.RoleName == RoleDefaults.Cashier).Id,
            Pin = DemoPosApi.CashierPin
        });
        await _services.GetRequiredService<ISessionFlow>().CompleteLoginAsync(resp, rememberDevice: true);

        // Status licence iz demo API-ja.
        var license = _services.GetRequiredService<ILicenseState>();
        license.Update(await api.GetLicenseStatusAsync());

        await Pause(800);
        var shell = _services.GetRequiredService<ShellViewModel>();
        // The shell is resolved before navigating so its CurrentPage can be inspected afterwards.
        await _services.GetRequiredService<INavigator>().ToPurchaseAssistantAsync();
        await Pause(1500);

        // Asistent nabavke: nacrti, prvi nacrt izabran, pa oznacen kao poslat.
        if (shell.CurrentPage is PurchaseAssistantViewModel pa)
        {
            await pa.CreateDraftsCommand.ExecuteAsync(null);
            await Pause(800);
            pa.Tab = PurchaseAssistantTab.Drafts;
            await Pause(600);
            // This is null when no drafts were created, and the capture still runs.
            pa.SelectedDraft = System.Linq.Enumerable.FirstOrDefault(pa.Drafts);
            await Pause(1000);
            await Cap(Snap.PurchasePlan);
            // When the command cannot execute, the second capture is skipped.
            if (pa.MarkSentCommand.CanExecute(null))
            {
                await pa.MarkSentCommand.ExecuteAsync(null);
                await Pause(1000);
                await Cap(Snap.PurchaseSentCooling);
            }
        }
    }
}
