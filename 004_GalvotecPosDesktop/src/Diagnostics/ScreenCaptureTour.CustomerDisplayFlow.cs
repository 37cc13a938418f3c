/*
 * Walks a customer display window through idle, order, payment and thanks states via the feed,
 * saving a PNG of the root element after each state, named by prefix and step number.
 */
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Desktop.Services.CustomerDisplay;
using Galvotec.Pos.Desktop.ViewModels;
using System.Windows;
using System.Windows.Media;

namespace Galvotec.Pos.Desktop.Diagnostics;

public sealed partial class ScreenCaptureTour
{
    private async Task CaptureOrderFlow(Window win, CustomerDisplayFeed feed, FrameworkElement root, string prefix, int w, int h)
    {
        // A null window background falls back to white for every capture.
        var bg = win.Background ?? Brushes.White;

        feed.Idle();
        await CaptureRootAsync(root, bg, $"{prefix}-01-idle.png", w, h);

        var lines = DemoDishes();
        var heading = CustomerDisplayFeed.Heading(OrderType.Dinein, "НОВА ПОРЪЧКА", null);
        // Each pass shows one more demo line, and only the final full-list state is captured.
        for (var i = 1; i <= lines.Count; i++)
        {
            var subset = lines.Take(i).ToList();
            var subset_sum = subset.Sum(l => l.Total);
            var vat = Math.Round(subset_sum * 0.10M, 2);
            feed.ShowOrder(subset, subset_sum - vat, vat, new CustomerDisplayTotals(subset_sum, vat, 0, 0, 0, 0), heading);
        }
        await CaptureRootAsync(root, bg, $"{prefix}-02-order.png", w, h);

        var sum = lines.Sum(l => l.Total);
        var totalVat = Math.Round(sum * 0.10M, 2);
        var donos = sum - totalVat;
        // Example: sum 250.00 gives VAT 25.00 and net 225.00, so tendered rounds up to 300 and the
        // change is 75.00.
        var tendered = Math.Ceiling(donos / 100M) * 100M;

        (win.DataContext as CustomerDisplayViewModel)?.Next();
        feed.ShowPayment(donos, PaymentType.Cash, tendered, tendered - donos, donos);
        await CaptureRootAsync(root, bg, $"{prefix}-03-payment.png", w, h);

        (win.DataContext as CustomerDisplayViewModel)?.Next();
        feed.ShowThanks();
        await CaptureRootAsync(root, bg, $"{prefix}-04-thanks.png", w, h);
    }
}
