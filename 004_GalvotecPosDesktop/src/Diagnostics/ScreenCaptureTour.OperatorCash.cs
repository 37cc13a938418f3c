/*
 * Runs a fixed, scripted walk through the running desktop app and saves a PNG of the main window
 * after each step. RunAsync logs in with the owner PIN, then drives the navigator and view-model
 * commands through operator, floor-map, cash, manager, order and terminology pages, pausing with
 * fixed delays so the UI can render before each Snap call. The steps depend on their order: login
 * comes first, each cash page is shown before LoadCommand reloads it, and the test order and
 * terminology toggle are undone afterwards. Snap catches and logs its own failures, so a failed
 * capture does not stop the tour.
 */
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.ViewModels;
using Galvotec.Pos.Desktop.ViewModels.Admin;

namespace Galvotec.Pos.Desktop.Diagnostics;

public sealed partial class ScreenCaptureTour
{
    public async Task RunAsync(
        INavigator navigator,
        ShellViewModel shell,
        IPosApi api,
        IDialogService dialogs,
        DeviceCredentials credentials,
        OrderViewModel order,
        CashViewModel cash,
        AdminViewModel admin,
        FloorViewModel floor)
    {
        // 1) Login.
        navigator.Show(Pages.Login);
        await shell.LoginWithPinAsync(Secrets.OwnerPin);
        await Task.Delay(600);
        Snap("screen-01-owner-home.png");

        // 2) Operator routes.
        await order.RefreshSidebarCommand.ExecuteAsync(null);
        shell.GoOperatorPickCommand.Execute(null);
        await Task.Delay(500);
        Snap("screen-02-operator-pick.png");

        shell.GoOperatorUlogCommand.Execute(null);
        await Task.Delay(500);
        Snap("screen-03-ulog.png");

        // 2b) Floor map.
        await floor.LoadAsync();
        await Task.Delay(600);
        Snap("screen-03b-floormap.png");

        shell.GoOperatorUvidCommand.Execute(null);
        await Task.Delay(500);
        Snap("screen-04-uvid-empty.png");

        shell.GoOperatorPregledCommand.Execute(null);
        await Task.Delay(500);
        Snap("screen-05-pregled-empty.png");

        // 3) Cash sub-stranice.
        navigator.Show(Pages.CashZakljucka);
        await cash.LoadCommand.ExecuteAsync(null);
        await Task.Delay(450);
        Snap("screen-06-zakljucka.png");

        navigator.Show(Pages.CashNaplata);
        await cash.LoadCommand.ExecuteAsync(null);
        await Task.Delay(450);
        Snap("screen-07-naplata.png");

        // The table is picked by a fallback chain: the first open table whose LayoutSlotKey starts
        // with the given prefix (case-insensitive), else the first open table, else the order's
        // expanded table. If all three are null, the payment capture is skipped.
        var paymentTableNo =
            cash.OpenTables.FirstOrDefault(t => t.LayoutSlotKey.StartsWith("TESTProp_Stolovi_Skankerica", StringComparison.OrdinalIgnoreCase))?.TableNo
            ?? cash.OpenTables.FirstOrDefault()?.TableNo
            ?? order.ExpandedTableNo;
        if (paymentTableNo is not null)
        {
            cash.NapotokCommand.Execute(paymentTableNo.Value);
            await Task.Delay(400);
            Snap($"screen-08-payment-{paymentTableNo}.png");
        }

        // 4) Virmani + badge sweep.
        navigator.Show(Pages.CashVirmani);
        await cash.LoadCommand.ExecuteAsync(null);
        await Task.Delay(450);
        Snap("screen-09-virmani.png");

        if (cash.VirmaniList.Count > 0)
        {
            // Selecting the first entry is what produces the detail view for the next capture, so
            // an empty list skips it.
            cash.SelectedVirman = cash.VirmaniList[0];
            await Task.Delay(150);
            Snap("screen-10-virmani-detail.png");
        }

        // The owner PIN is queued before the badge sweep page is shown and the sweep command runs.
        dialogs.QueueOwnerPin(Secrets.OwnerPin);
        navigator.Show(Pages.CashBadgeSweep);
        await Task.Delay(350);
        Snap("screen-11-badge-sweep.png");

        // Only the sweep execution is guarded, so an exception there is logged and the tour still
        // goes on to the manager pages.
        try
        {
            await cash.SweepBadgesCommand.ExecuteAsync(null);
            await Task.Delay(450);
            Snap("screen-12-badge-sweep-result.png");
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[capture] badge-sweep step: {ex.Message}");
        }

        // 5) Manager — sve sekcije.
        await admin.EnsureLoadedAsync();
        await admin.RefreshAsync();
        navigator.Show(Pages.Manager);
        await Task.Delay(500);

        // Each section is selected in turn and captured under its label. Two labels that reduce to
        // the same text write the same file, and the later one replaces the earlier.
        foreach (var section in admin.Sections)
        {
            admin.SelectedSection = section;
            await Task.Delay(280);
            Snap($"screen-13-manager-{SafeFilePart(section.Label)}.png");
        }

        // 6) Cijene kolone preview, then the test order is deleted.
        navigator.Show(Pages.Ulog);
        order.SelectTableCommand.Execute(1);
        // Article codes are tried in order on table 1, with a short wait after each add, until the
        // command's CanExecute reports true.
        foreach (var code in new[] { "InvKlasaProp_Kafa", "PrvoEvProp_Caj2Prop", "ZajednickiProfitProp_Kafa", "NoviPrihodProp_Kafe" })
        {
            order.AddByArticleIdCommand.Execute(code);
            await Task.Delay(150);
            if (order.AddByArticleIdCommand.CanExecute(null)) break;
        }
        await Task.Delay(300);
        Snap("screen-14-ulog-cijene-kolone.png");
        // The draft is deleted only when an order exists, so the test data does not stay behind.
        if (order.HasOrder) await order.DeleteDraftOrderCommand.ExecuteAsync(null);

        // 7) Terminology toggle, then back to the default.
        navigator.Show(Pages.Manager);
        await admin.LoadTerminologyAsync();
        await Task.Delay(300);
        Snap("screen-16-recnik-default.png");
        admin.ToggleTerminologyCommand.Execute(null);
        await Task.Delay(500);
        Snap("screen-17-recnik-industry.png");
        // The second toggle puts the terminology back to its starting setting. It is not captured.
        admin.ToggleTerminologyCommand.Execute(null);
        await Task.Delay(150);

        Console.WriteLine($"[capture] screenshots saved to: {OutputDir}");
    }

    private void Snap(string fileName)
    {
        try
        {
            var window = System.Windows.Application.Current?.MainWindow;
            // Without a main window there is nothing to render, so the capture is skipped without
            // logging.
            if (window is null) return;

            // Because the scale is fixed at 1.0, the bitmap matches the window's size at 96 DPI.
            // For example, an ActualWidth of 1279.6 rounds to 1280 pixels, and a zero size is
            // clamped to 1.
            var dpi = 1.0;
            var width = (int)Math.Max(1, Math.Round(window.ActualWidth * dpi));
            var height = (int)Math.Max(1, Math.Round(window.ActualHeight * dpi));

            var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(
                width, height, 96 * dpi, 96 * dpi, System.Windows.Media.PixelFormats.Pbgra32);
            rtb.Render(window);

            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
            var path = Path.Combine(OutputDir, fileName);
            // File.Create overwrites any existing file of the same name from an earlier run.
            using var fs = File.Create(path);
            encoder.Save(fs);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[capture] {fileName} failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Keeps only letters, digits, spaces, hyphens and underscores, so "Users/Roles" becomes
    /// "UsersRoles". A label with none of these yields an empty part.
    /// </summary>
    private static string SafeFilePart(string label) =>
        new(label
            .Where(ch => char.IsLetterOrDigit(ch) || ch == ' ' || ch == '-' || ch == '_')
            .ToArray());
}
