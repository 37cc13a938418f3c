/*
 * Walks the printer admin screens against the demo API and captures a screenshot at each step. It
 * logs in as the seller by PIN, opens the admin page and its printers section, and drives the
 * setup wizard: it tests two rows, with a forced probe failure on the second, then runs a scan and
 * closes the wizard. It then builds a standalone printer picker and snaps it before and after
 * toggling a station. The demo API's probe-failure flag and scan-result collection are shared
 * state that the tour flips around single steps. A helper arms the demo fiscal register and pays a
 * seeded order in two tenders.
 */
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Connections;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Services.Demo;
using Galvotec.Pos.Desktop.Services.Realtime;
using Galvotec.Pos.Desktop.Services.Setup;
using Galvotec.Pos.Desktop.Services.Shell;
using Galvotec.Pos.Desktop.ViewModels;
using Galvotec.Pos.Desktop.ViewModels.Admin;
using Galvotec.Pos.Desktop.Views;
using Galvotec.Pos.Desktop.Views.Admin;
using Galvotec.Pos.Desktop.Views.Login;
using Galvotec.Pos.Desktop.Views.Menu;
using Galvotec.Pos.Desktop.Views.Tables;
using Microsoft.Extensions.DependencyInjection;

namespace Galvotec.Pos.Desktop.Diagnostics;

public sealed partial class ScreenCaptureTour
{
    private async Task CapturePrintersAsync()
    {
        var nav = _services.GetRequiredService<INavigator>();
        var shell = _services.GetRequiredService<ShellViewModel>();
        var demo = _services.GetRequiredService<DemoPosApi>();
        var api = _services.GetRequiredService<IPosApi>();
        var cred = _services.GetRequiredService<IDeviceCredentialStore>().Current;

        // Log in through the demo path — CompleteLoginAsync seeds from the embedded
        // fixture, so the tour never waits on a live sync against a server that isn't there.
        var users = await api.GetLoginUsersAsync(cred);
        // First throws if no login user has the seller role, so the demo fixture must contain one.
        var login = await api.PinLoginAsync(new PinLoginRequest
        {
            DeviceId = cred.DeviceId,
            DeviceSecret = cred.DeviceSecret,
            Pin = FiscalCaptureDemo.Pin,
            UserId = users.First(u => u.RoleName == Labels.RoleSeller).Id,
        });

        // Login has to be completed before navigating, because the admin page is only reached
        // through the session set up here.
        await _services.GetRequiredService<ISessionFlow>().CompleteLoginAsync(login, true);

        await PauseAsync(900);
        await nav.ToAdminAsync();
        await PauseAsync(700);

        // If navigation lands on any page other than the admin view model, the rest of the tour is
        // skipped without an error.
        if (shell.CurrentPage is AdminViewModel admin)
        {
            var printers = admin.Sections.OfType<PrintersAdminSection>().First();
            admin.SelectedSection = printers;
            await printers.EnsureLoadedAsync();
            await PauseAsync(600);

            // ── Create ──────────────────────────────────────────────────
            PrepareShell(shell);
            await printers.OpenWizardCommand.ExecuteAsync(null);
            await PauseAsync(500);
            await CaptureAsync("FZ_2_CREATE_CHOOSE");
            // The null-forgiving operator relies on the open-wizard command having created the
            // wizard just before.
            var wizard = printers.Wizard!;
            await wizard.Rows[1].TestCommand.ExecuteAsync(null);
            wizard.Rows[1].SetNameCommand.Execute(PrinterWizardTexts.Presets[0]);
            // The failure flag is raised only around the row-2 test, so row 1 probes successfully,
            // and it is lowered again so later steps probe normally.
            demo.DemoProbeFails = true;
            await wizard.Rows[2].TestCommand.ExecuteAsync(null);
            demo.DemoProbeFails = false;
            await PauseAsync(400);

            // ── Edit ────────────────────────────────────────────────────
            await CaptureAsync("FZ_5_EDIT_PICK");
            // The demo scan result collection is emptied before the scan command runs.
            demo.DemoScanResult.Clear();
            await wizard.ScanCommand.ExecuteAsync(null);
            await PauseAsync(400);
            await CaptureAsync("FZ_7_EDIT_DESIGN");
            wizard.CloseCommand.Execute(null);
            var settings = await api.GetPrintingSettingsAsync();
            // The picker is built directly from freshly fetched printing settings rather than
            // taken from the closed wizard.
            var picker = new PrinterPickerModel(settings, new ValueBox<string>("PRINTER_NAME"), Array.Empty<string>(), "PICKER_TITLE", null);
            SnapPicker(picker, "FZ_8_EDIT_OPEN");
            // First throws unless an option exists for this station key.
            picker.Options.First(o => o.Station == "STATION_KEY").ToggleCommand.Execute(null);
            SnapPicker(picker, "FZ_9_EDIT_LIVE");
        }
    }

    /// <summary>
    /// Arms the demo fiscal register, pays a seeded floor order in two tenders, and
    /// returns the paid order PLUS a fresh cancel-check read of it.
    /// </summary>
    private static async Task<(OrderDto Order, FiscalCancelCheckDto Check)> SeedPaidSaleAsync(
        IPosApi api, bool ownerAboveZero)
    {
        // Arm the demo fiscal register first, so the cancel check reads a wired register.
        await api.SaveFiscalSettingsAsync(new UpdateFiscalSettingsRequest
        {
            Mode = FiscalMode.Real,
            Vendor = FiscalVendorKeys.GalexPerseo,
            Link = FiscalLink.Tcp,
            Host = FiscalCaptureDemo.Host,
            Port = 4567,
            CancelPolicy = Galvotec.Pos.Contracts.Fiscal.FiscalCancelPolicyDto.Default with
            {
                OwnerApprovalAbove = ownerAboveZero ? 0m : 2000m,
            },
        }, FiscalCaptureDemo.Pin);

        var floor = await api.GetFloorAsync();
        var table = floor.Areas.SelectMany(a => a.Tables).First(t => t.Name == FiscalCaptureDemo.TableName);
        // Value throws if the seeded table has no current order.
        var order = await api.GetOrderAsync(table.CurrentOrderId!.Value);

        // Example: a balance of 25.05 halves to 12.525, which Math.Round's default to-even
        // rounding turns into 12.52, leaving 12.53 for the card.
        decimal cash = Math.Round(order.Balance / 2, 2);
        await api.AddPaymentAsync(order.Id, new AddPaymentRequest { Type = PaymentType.Cash, Amount = cash });
        // The card tender is computed as the remainder rather than rounded separately, so the two
        // tenders add up to the balance exactly.
        var paid = (await api.AddPaymentAsync(
            order.Id,
            new AddPaymentRequest { Type = PaymentType.CreditCard, Amount = order.Balance - cash })).Order;

        var check = await api.CheckFiscalCancelAsync(paid.Id);
        return (paid, check);
    }
}
