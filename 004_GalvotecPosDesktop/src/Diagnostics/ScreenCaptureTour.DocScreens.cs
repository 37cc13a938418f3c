/*
 * Drives the running desktop app through a scripted tour and saves screenshots for demo documents:
 * paying an open order while its fiscal job is held, showing a stock-expiry alert, then the
 * backup, couriers and import admin sections. Each step navigates through INavigator, waits a
 * fixed delay for the UI to settle, checks ShellViewModel.CurrentPage for the expected view model,
 * and then calls CaptureAsync. A step is skipped silently if no order qualifies or the page or
 * realtime service has another type. DemoPosApi is used to hold fiscal jobs and to seed the backup
 * passphrase.
 */
using System.Globalization;
using System.Text;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Delivery;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.Import;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Demo;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Services.Realtime;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.ViewModels;
using Galvotec.Pos.Desktop.ViewModels.Admin;
using Microsoft.Extensions.DependencyInjection;

namespace Galvotec.Pos.Desktop.Diagnostics;

/// <summary>
/// Demo dokümanları için ekran görüntüsü turu: açık sipariş ödemesi, stok son kullanma
/// bildirimi ve yönetim bölümleri (yedekleme, kuryeler, içe aktarma).
/// </summary>
public sealed partial class ScreenCaptureTour
{
    public async Task RunAsync()
    {
        var nav = services.GetRequiredService<INavigator>();
        var shell = services.GetRequiredService<ShellViewModel>();
        var api = services.GetRequiredService<DemoPosApi>();
        var posApi = services.GetRequiredService<IPosApi>();

        var openOrders = await posApi.GetOrdersAsync(new OrderQuery
        {
            OpenOnly = true,
            Type = OrderType.Gel
        });
        // Picks the open order with the smallest total that still has a balance. With totals 50
        // (paid 50) and 80 (paid 20), only the 80 order qualifies. If none qualifies, the result
        // is null and payment is skipped.
        var order = openOrders.Items
            .Where(o => o.TotalAmount > o.PaidAmount)
            .OrderBy(o => o.TotalAmount)
            .FirstOrDefault();

        if (order is not null)
        {
            await nav.ToPaymentAsync(order.Id);
            await WaitAsync(700);
            if (shell.CurrentPage is PaymentViewModel payment)
            {
                // Fiscal jobs are made asynchronous and held, so PayCommand stays in its printing
                // state. Its task is started without being awaited, so the screen can be captured
                // mid-payment.
                api.AsyncFiscalJobs = true;
                api.HoldFiscalJobs = true;
                payment.SelectTypeCommand.Execute(PaymentType.Card);
                var payTask = payment.PayCommand.ExecuteAsync(null);
                await WaitAsync(1500);
                await CaptureAsync(CaptureNames.PaymentResolvePrinting);
                // The held jobs are released before payTask is awaited.
                api.CompleteFiscalJobs();
                await payTask;
                // Both flags are reset so later API calls in the tour are not held.
                api.AsyncFiscalJobs = false;
                api.HoldFiscalJobs = false;
                await payment.FinishCommand.ExecuteAsync(null);
                await WaitAsync(400);
            }
        }

        await nav.ToFloorAsync();
        await WaitAsync(500);
        // The alert can only be injected through the demo realtime service. Any other
        // implementation skips this step.
        if (services.GetRequiredService<IRealtimeService>() is DemoRealtimeService realtimeDemo)
        {
            var today = DateOnly.FromDateTime(DateTime.Today);
            // Three lots expire in 1, 3 and 5 days, all inside the 7-day window. This matches
            // Count 3 with nothing truncated.
            realtimeDemo.RaiseStockExpiryAlert(new StockExpiryAlertEvent(
                today,
                WindowDays: 7,
                Count: 3,
                Truncated: 0,
                Items:
                [
                    new ExpiringLotDto(
                        Guid.NewGuid(), CaptureStrings.ProductCheese, StockUnit.Gram, CaptureStrings.LotMozza,
                        today.AddDays(1), CaptureStrings.CaptureLotId, 6m, 1),
                    new ExpiringLotDto(
                        Guid.NewGuid(), CaptureStrings.ProductWater, StockUnit.Piece, CaptureStrings.LotWater,
                        today.AddDays(3), null, 1.2m, 3),
                    new ExpiringLotDto(
                        Guid.NewGuid(), CaptureStrings.ProductCoke, StockUnit.Piece, CaptureStrings.LotSoda,
                        today.AddDays(5), CaptureStrings.LotSoda2, 4m, 5)
                ],
                AtUtc: DateTimeOffset.Now));
            await WaitAsync(600);
            await CaptureAsync(CaptureNames.NotificationsStockExpiry);
            // The alert is dismissed so it does not stay in the shell for the admin captures.
            shell.Notifications.DismissStockExpiry();
        }

        await nav.ToAdminAsync();
        await WaitAsync(800);
        if (shell.CurrentPage is AdminViewModel admin)
        {
            // The API passphrase is set before the section reloads, and the same value is typed as
            // the current passphrase for the change dialog.
            api.SetDemoBackupPassphrase(CaptureStrings.Passphrase);
            // First() throws if the admin page has no backup section. The couriers and import
            // lookups behave the same way.
            var backup = admin.Sections.OfType<BackupAdminSection>().First();
            admin.SelectedSection = backup;
            await WaitAsync(800);
            await backup.ReloadForCaptureAsync();
            backup.CurrentPassphrase = CaptureStrings.Passphrase;
            backup.ChangePassphrase = backup.ChangePassphraseRepeat = CaptureStrings.NewPassphrase;
            await WaitAsync(400);
            // The button is clicked by its localized label text.
            ClickButton(Strings.Bkp_ChangePassphrase);
            await WaitAsync(400);
            await CaptureAsync(CaptureNames.BackupChangePassphraseDialog);

            var couriers = admin.Sections.OfType<CouriersAdminSection>().First();
            admin.SelectedSection = couriers;
            await WaitAsync(800);
            // The first courier is selected, or none if the list is empty.
            couriers.Selected = couriers.Couriers.FirstOrDefault();
            await WaitAsync(700);
            await CaptureAsync(CaptureNames.AdminCouriersSelectCourier);

            var import = admin.Sections.OfType<ImportAdminSection>().First();
            admin.SelectedSection = import;
            await WaitAsync(600);
            var products = await posApi.GetProductsAsync();
            // Only a product without portions is used, and First() throws if every product has
            // portions. Its category name falls back to a fixed string when no category matches.
            var priceTest = products.First(p => p.Portions.Count == 0);
            var category = (await posApi.GetCategoriesAsync()).FirstOrDefault(c => c.Id == priceTest.CategoryId)?.Name
                ?? CaptureStrings.ImportCatFallback;
            // Builds the CSV text: a header, fixed lines, and a row of category, name and the
            // current price plus 5, so a price of 40 becomes 45.
            var csv = new StringBuilder()
                .Append(CaptureStrings.ImportCsvHeader).Append('\n')
                .Append(CaptureStrings.ImportCsvOneKind)
                .Append(category).Append(',').Append(priceTest.Name)
                .Append(',').Append((priceTest.Price + 5m).ToString(CaptureStrings.PriceInvariant, CultureInfo.GetCultureInfo(CaptureStrings.DemoCurrencyTagForLogs))).Append(CaptureStrings.ImportCsvPriceSuffix)
                .Append(CaptureStrings.ImportCsvEvoPtLine)
                .Append(CaptureStrings.ImportCsvNoTagsColumn);
            // The CSV is only previewed, as UTF-8 bytes, to fill the import preview screen.
            await import.PreviewBytesAsync(ImportKind.Products, CaptureStrings.ImportFileName,
                Encoding.UTF8.GetBytes(csv.ToString()));
            await WaitAsync(700);
            await CaptureAsync(CaptureNames.ImportPreview);
        }
    }
}
