/*
 * Walks the desktop app through its admin connections setup and first-setup wizard with demo data,
 * capturing named screenshots along the way. The demo API is configured first. An administrator
 * then logs in with a PIN, and the tour opens the admin page's connections section. It edits
 * fiscal, delivery and cloud settings there before showing the wizard. Each step depends on the
 * page state the previous one left behind. If the admin page or its connections section is not
 * found, the tour stops before taking any screenshot.
 */
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Connections;
using Galvotec.Pos.Contracts.Delivery;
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
    private async Task CaptureAdminSetupAsync()
    {
        var nav = _services.GetRequiredService<INavigator>();
        var shell = _services.GetRequiredService<ShellViewModel>();
        var demo = _services.GetRequiredService<DemoPosApi>();
        var api = _services.GetRequiredService<IPosApi>();
        // The passphrase set here is the same value the recovery panel's callback returns later,
        // so both sides of the tour agree on it.
        demo.EnableAllModules();
        demo.SetDemoBackupPassphrase(BackupAccessTour.BackupPassphrase);

        // --- 1) PIN ile yönetici girişi → yönetici paneli, Bağlantılar bölümü. ---
        var credentials = _services.GetRequiredService<IDeviceCredentialStore>().Current;
        var users = await api.GetLoginUsersAsync(credentials);
        var pinLoginRequest = new PinLoginRequest
        {
            DeviceId = credentials.DeviceId,
            DeviceSecret = credentials.DeviceSecret,
            Pin = BackupAccessTour.Pin,
            UserId = users.First(u => u.RoleName == AdminModulesCaptureTour.AdminRole).Id
        };
        var loginResponse = await api.PinLoginAsync(pinLoginRequest);
        var session = _services.GetRequiredService<ISessionFlow>();
        await session.CompleteLoginAsync(loginResponse, true);
        await Pause(900);

        // Navigation happens only after CompleteLoginAsync has been awaited, so the admin page
        // opens with the new session in place.
        await nav.ToAdminAsync();
        await Pause(700);

        // The pattern cast yields null when the current page is not an AdminViewModel, and
        // FirstOrDefault yields null when no ConnectionsAdminSection exists.
        var admin = shell.CurrentPage as AdminViewModel;
        var connections = admin?.Sections.OfType<ConnectionsAdminSection>().FirstOrDefault();
        if (admin is null || connections is null)
        {
            return;
        }

        // The section is selected before it is loaded, and loading is awaited before any fiscal
        // field is touched.
        admin.SelectedSection = connections;
        await connections.EnsureLoadedAsync();
        await Pause(800);
        RefreshLayout(shell);

        // --- 2) Mali cihaz ayarı kaydedilir ve bölüm yenilenir. ---
        await Shoot($"{AdminModulesCaptureTour.ProfileName}_01-admin-yazici-alani");

        connections.Fiscal.IsDevice = true;
        connections.Fiscal.SelectedVendor =
            connections.Fiscal.Vendors.First(v => v.Vendor == AdminModulesCaptureTour.PrimaryFiscalVendor);
        connections.Fiscal.Host = AdminModulesCaptureTour.PrimaryFiscalHost;
        connections.Fiscal.Port = AdminModulesCaptureTour.PrimaryFiscalPort;

        // The request is built from the fields just set and saved with the tour PIN. The section
        // is then refreshed before the next capture.
        await api.SaveFiscalSettingsAsync(
            connections.Fiscal.BuildRequest(),
            BackupAccessTour.Pin);
        await connections.RefreshCommand.ExecuteAsync(null);
        await Pause(600);
        RefreshLayout(shell);

        // --- 3) Cihazsız mod, ardından uç nokta sekmesi. ---
        await Shoot($"{AdminModulesCaptureTour.ProfileName}_02-odeme-registratura");

        // Switching to no-device mode only serves the following screenshot. Device mode is
        // restored before the endpoints tab is selected.
        connections.Fiscal.IsNoDevice = true;
        await Pause(500);
        await Shoot($"{AdminModulesCaptureTour.ProfileName}_03-odeme-exchange");

        connections.Fiscal.IsDevice = true;
        connections.SelectTabCommand.Execute(ConnectionsTab.Endpoints);
        await Pause(400);

        // --- 4) Teslim kanalları: e-irsaliye kartı açılır. ---
        var ewl = connections.Delivery.Channels
            .FirstOrDefault(c => c.Channel == DeliveryChannel.EWaybill);
        // A missing e-waybill channel just leaves every card as it was.
        if (ewl is not null)
        {
            ewl.IsExpanded = true;
        }

        await Pause(500);
        RefreshLayout(shell);
        await Shoot($"{AdminModulesCaptureTour.ProfileName}_05-edokuments-dagitim");

        // --- 5) Yalnız bulut sürücü kartı açık. ---
        foreach (var channel in connections.Delivery.Channels)
        {
            // Each card is assigned, so any card left open earlier is collapsed, and only a
            // cloud-drive channel stays expanded.
            channel.IsExpanded = channel.Channel == DeliveryChannel.CloudDrive;
        }

        await Pause(500);
        await Shoot($"{AdminModulesCaptureTour.ProfileName}_06-cloud-surucu");

        // --- 6) Bulut sekmesi: e-posta, liste ve doğrulama kodu. ---
        connections.SelectTabCommand.Execute(ConnectionsTab.Cloud);
        connections.Cloud.Email = AdminModulesCaptureTour.CloudEmail;
        await Pause(600);
        RefreshLayout(shell);

        await Shoot($"{AdminModulesCaptureTour.ProfileName}_07-cloud-eposta-onemlist");

        // The list command runs before the code is sent, and both are awaited so the next layout
        // pass sees their results.
        await connections.Cloud.ShowCloudListCommand.ExecuteAsync(null);
        await connections.Cloud.SendCodeCommand.ExecuteAsync(null);
        await Pause(600);
        RefreshLayout(shell);

        // --- 7) Kurulum sihirbazı. ---
        PrepareFirstSetup();
        await Pause(400);

        await Shoot($"{AdminModulesCaptureTour.ProfileName}_09-kurulum-odeme");

        var firstSetup = _services.GetRequiredService<FirstSetupViewModel>();
        // All wizard fields and the recovery panel are filled in before Step and CurrentPage are
        // set, so the page first appears already populated.
        firstSetup.RestaurantName = AdminModulesCaptureTour.RestaurantName;
        firstSetup.ReadyLines = new[]
        {
            AdminModulesCaptureTour.ReadyFiscal,
            AdminModulesCaptureTour.ReadyEWaybill,
            AdminModulesCaptureTour.ReadyCloud
        };
        firstSetup.RecoveryEmail = new RecoveryEmailPanel(
            _services.GetRequiredService<PageContext>(),
            () => BackupAccessTour.BackupPassphrase,
            AdminModulesCaptureTour.CloudEmail);
        firstSetup.Step = 1;
        shell.CurrentPage = firstSetup;
        await Pause(800);

        await Shoot($"{AdminModulesCaptureTour.ProfileName}_10-kurulum-e-belge");
    }
}
