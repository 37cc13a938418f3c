/*
 * Drives the demo-backed app through a fixed screenshot sequence. It signs in as the first Admin
 * login user with PIN 1234, sets an unpaid fiscal-device amount in the demo API, fills the fiscal
 * device profile in the Connections section, then captures the admin, floor and payment screens.
 * The steps run strictly in order, with fixed delays so each view can settle before it is
 * captured. The license state is refreshed after each debt change so the screens show the updated
 * status.
 */
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Services.Demo;
using Galvotec.Pos.Desktop.ViewModels;
using Galvotec.Pos.Desktop.ViewModels.Admin;
using Microsoft.Extensions.DependencyInjection;

namespace Galvotec.Pos.Desktop.Diagnostics;

/// <summary>
/// Ekran görüntüsü alma turu: uygulama demo ile açılır, admin olarak
/// giriş yapılır, Bağlantılar bölümünde fiş cihazı ayarlanır ve admin,
/// masa ve ödeme ekranları yakalanır.
/// </summary>
public sealed partial class ScreenCaptureTour
{
    public async Task RunAsync()
    {
        var nav = _services.GetRequiredService<INavigator>();
        var shell = _services.GetRequiredService<ShellViewModel>();
        var demoApi = _services.GetRequiredService<DemoPosApi>();
        var api = _services.GetRequiredService<IPosApi>();
        // The cast requires the registered ILicenseState to be the concrete LicenseState, because
        // Update is called on it; any other implementation throws InvalidCastException here.
        var licState = (LicenseState)_services.GetRequiredService<ILicenseState>();
        demoApi.EnableAllModules();

        // Giriş: PIN 1234, admin hesabı seçilir.
        var creds = _services.GetRequiredService<IDeviceCredentialStore>().Current;
        // First throws if no login user has the role name "Admin", which ends the tour before any
        // capture.
        var adminUserId = (await api.GetLoginUsersAsync(creds)).First(u => u.RoleName == "Admin").Id;
        var loginResponse = await api.PinLoginAsync(new PinLoginRequest
        {
            DeviceId = creds.DeviceId,
            DeviceSecret = creds.DeviceSecret,
            Pin = "1234",
            UserId = adminUserId,
        });
        await _services.GetRequiredService<ISessionFlow>().CompleteLoginAsync(loginResponse, true);

        await DelayAsync(900);

        // Ödenmemiş fiş cihazı ikazı için lisans durumu yenilenir.
        demoApi.SetFiscalDeviceUnpaid(5, CaptureScenario.HardwareVendor, CaptureScenario.Serial);
        licState.Update(await api.GetLicenseStatusAsync());

        await nav.ToAdminAsync();
        await DelayAsync(700);

        // If the page is not the admin view, or it has no Connections section, the tour returns
        // quietly and takes no captures.
        if (shell.CurrentPage is not AdminViewModel admin
            || admin.Sections.OfType<ConnectionsAdminSection>().FirstOrDefault() is not { } connections)
            return;

        // Bağlantılar: cihazlı fiş yazıcı profili.
        admin.SelectedSection = connections;
        // Loading must finish first so that Vendors is filled; the First lookup below throws if
        // the scenario vendor is absent.
        await connections.EnsureLoadedAsync();
        await DelayAsync(600);
        connections.Fiscal.IsDevice = true;
        connections.Fiscal.SelectedVendor = connections.Fiscal.Vendors.First(v => v.Vendor == CaptureScenario.HardwareVendor);
        connections.Fiscal.SelectedLink = Galvotec.Pos.Contracts.Connections.FiscalLink.Usb;
        connections.Fiscal.TerminalId = CaptureScenario.TerminalId;
        connections.Fiscal.DeviceSerialNo = CaptureScenario.Serial;
        await DelayAsync(600);
        PrepareForCapture(shell);
        await CaptureAsync("admin-fiscal.png");

        // The same section is captured a second time after scrolling, so the lower part of the
        // form also appears.
        ScrollActiveView();
        await DelayAsync(400);
        await CaptureAsync("admin-connections-device.png");

        // Masa ekranı: fiş ikazı görünürken.
        await nav.ToFloorAsync();
        await DelayAsync(800);
        PrepareForCapture(shell);
        await CaptureAsync("desktop.png");

        // Borç kapatılır, lisans durumu yenilenir; dolu bir masa varsa ödeme ekranı açılır.
        demoApi.SetFiscalDeviceUnpaid(0, CaptureScenario.HardwareVendor, CaptureScenario.Serial);
        // Setting the amount back to 0 and refreshing again means the final capture reflects the
        // state after the debt is closed.
        licState.Update(await api.GetLicenseStatusAsync());

        if (shell.CurrentPage is FloorViewModel floor)
        {
            var occupied = floor.Areas.SelectMany(a => a.Tables).FirstOrDefault(t => t.Status == TableStatus.Occupied);
            // Without an occupied table that has an order id, no payment screen opens, and
            // fiscal-status.png captures whatever page is current.
            if (occupied?.OrderId is { } orderId)
            {
                await nav.ToPaymentAsync(orderId, standalone: false);
                await DelayAsync(900);
            }
        }

        PrepareForCapture(shell);
        await CaptureAsync("fiscal-status.png");
    }

    /// <summary>
    /// Masa ekranına geçmeyi en çok beş kez dener; geçilemezse hata verir.
    /// </summary>
    private static async Task<FloorViewModel> NavigateToFloorAsync(INavigator nav, ShellViewModel shell)
    {
        // Each attempt waits 700 ms, so about 3.5 seconds pass before the exception, which names
        // the page type that is still showing.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            await nav.ToFloorAsync();
            await DelayAsync(700);
            if (shell.CurrentPage is FloorViewModel floor)
                return floor;
        }

        throw new InvalidOperationException("Üst panele dönülemedi: " + shell.CurrentPage?.GetType().Name);
    }
}
