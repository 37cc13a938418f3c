/*
 * Drives the running POS app through a scripted tour and takes a screenshot of each staged state.
 * The tour covers the floor plan, a dine-in order on the first free table, product dialogs,
 * payment and, in full mode, a quick sale. Each step changes view models or services directly,
 * waits a fixed delay so the UI can render, then calls CaptureAsync with a step name plus the
 * suffix. Temporary states such as the offline banner, the connection alert, search text and the
 * multiplier are reverted right after their capture, so later screens start from a normal state.
 * The order is saved and sent before navigating to payment.
 */
using System.Net.Http;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Desktop.Localization;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.ViewModels;
using Galvotec.Pos.Desktop.ViewModels.Dialogs;
using Microsoft.Extensions.DependencyInjection;

namespace Galvotec.Pos.Desktop.Diagnostics;

/// <summary>
/// Walks every screen and records a screenshot per step.
/// </summary>
public sealed partial class ScreenCaptureTour
{
    /// <summary>
    /// Returns without any capture when no menu is loaded; `full` adds the extra order, dialog and
    /// payment-variant steps to the always-run floor, order, portion dialog and payment captures.
    /// </summary>
    private async Task RunStepsAsync(INavigationService nav, ShellViewModel shell, IDialogService dialogs, bool full, string suffix)
    {
        var menu = _services.GetRequiredService<IMenuService>().Current;
        if (menu is null)
        {
            return;
        }

        await nav.ToFloorAsync();
        await Delay(900); // let table tiles settle before the first capture
        RefreshVisual(shell);
        await CaptureAsync("floor" + suffix);

        // The cast assumes ToFloorAsync left the floor page current, and First throws if no table
        // anywhere has Free status.
        var table = ((FloorViewModel)shell.CurrentPage!).Areas.SelectMany(a => a.Tables).First(t => t.Status == TableStatus.Free);

        await nav.ToOrderAsync(new OrderContext { OrderId = table.OrderId, TableId = table.Id, TableName = table.Name, Type = OrderType.DineIn });
        await Delay(900);
        var order = (OrderViewModel)shell.CurrentPage!;

        // The last non-favorites category must hold at least two available products, or the
        // indexing into drinkProducts below throws.
        var drinks = menu.Categories.Last(c => !c.IsFavorites);
        order.SelectCategoryCommand.Execute(order.Categories.First(c => !c.IsFavorites && c.Id == drinks.Id));
        var drinkProducts = menu.ProductsOf(drinks.Id).Where(p => p.IsAvailable).Take(2).ToList();
        order.AddPending(new AddLineRequest { ProductId = drinkProducts[0].Id, Quantity = 2m }, drinkProducts[0], menu);
        order.AddPending(new AddLineRequest { ProductId = drinkProducts[1].Id, Quantity = 1m }, drinkProducts[1], menu);
        await Delay(500);
        await CaptureAsync("order-with-lines" + suffix);

        // Runs only when the registered probe is the concrete CloudReachabilityProbe; it is forced
        // Offline for the banner and then set back to Ok.
        if (_services.GetService<ICloudReachabilityProbe>() is CloudReachabilityProbe probe)
        {
            probe.ForceState(InternetReachability.Offline);
            await Delay(400);
            await CaptureAsync("order-offline-banner" + suffix);
            probe.ForceState(InternetReachability.Ok);
            await Delay(200);
        }

        if (full)
        {
            var weighted = menu.ProductsOf(drinks.Id).Where(p => p.IsAvailable)
                .OrderByDescending(p => p.Price).FirstOrDefault();
            // Example: with balance 30 and price 12.50, floor(999969.99 / 12.50) = 79997, which is
            // capped to 9999 below; a zero quantity skips the step.
            if (weighted is not null && Math.Floor((999999.99m - order.Balance) / weighted.Price) is var quantity && quantity > 0m)
            {
                order.AddPending(new AddLineRequest { ProductId = weighted.Id, Quantity = Math.Min(9999m, quantity), Note = Strings.DemoCookingNote }, weighted, menu);
                await Delay(400);
                await CaptureAsync("keypad-full-max" + suffix);
                // Voids the oversized line while it is still pending and selected, so it is not
                // saved with the order at the later SaveAsync.
                var pending = order.SelectedLine;
                if (pending is not null && pending.IsPending)
                {
                    await order.VoidCommand.ExecuteAsync(null);
                }

                await Delay(300);
            }

            // Shows the details of a sent line when this table's order already has one; otherwise
            // the step is skipped.
            if (order.Lines.FirstOrDefault(l => l.IsSent) is { } sentLine)
            {
                order.SelectLineCommand.Execute(sentLine);
                await Delay(400);
                await CaptureAsync("order-detail-sent" + suffix);

                order.SelectLineCommand.Execute(order.SelectedLine);
            }

            order.SearchText = Strings.DemoSearchText;
            await Delay(500);
            await CaptureAsync("order-search" + suffix);
            order.SearchText = string.Empty;

            if (order.Categories.FirstOrDefault(c => c.IsFavorites) is { } favorites)
            {
                order.SelectCategoryCommand.Execute(favorites);
                // Multiplier 3 and guest 2 are staged only for this capture and are reset to 1 and
                // null right after it.
                order.Multiplier = 3;
                order.CurrentGuest = 2;
                await Delay(500);
                await CaptureAsync("order-multiplier-guest" + suffix);
                order.Multiplier = 1;
                order.CurrentGuest = null;
            }

            order.SearchText = Strings.DemoAlgorithmicSearchText;
            await Delay(500);
            await CaptureAsync("order-algorithmic-search" + suffix);
            order.SearchText = string.Empty;

            var monitor = _services.GetRequiredService<IConnectionMonitor>();
            // A reported API failure drives the connection alert for the capture, and
            // ReportApiSuccess afterwards clears that state.
            monitor.ReportApiFailure(new HttpRequestException(Strings.DemoConnectionProblem));
            await Delay(500);
            await CaptureAsync("alert-connection" + suffix);
            monitor.ReportApiSuccess();
            await Delay(500);
        }

        // First throws if no available product has more than one portion. The launch preselects
        // quantity 1, the portion with the highest SortOrder and up to two non-removal modifiers
        // from the product's groups.
        var withPortions = menu.Categories.SelectMany(c => menu.ProductsOf(c.Id)).First(p => p.Portions.Count > 1 && p.IsAvailable);
        var modifierIds = menu.GroupsOf(withPortions).SelectMany(g => g.Modifiers).Where(m => m.Kind != ModifierKind.Removal)
            .Take(2).Select(m => m.Id).ToList();
        // The dialog task is not awaited, so the tour continues while the dialog is open, and
        // CloseAll dismisses it after the capture.
        dialogs.PickProductOptionsAsync(withPortions, menu, new ProductOptionsLaunch(1m,
            new ProductChoice(withPortions.Portions.OrderBy(p => p.SortOrder).Last().Id, modifierIds)));
        await Delay(500);
        await CaptureAsync("dialog-portion" + suffix);
        dialogs.CloseAll();
        await Delay(300);

        if (full)
        {
            var withModifiers = menu.Categories.SelectMany(c => menu.ProductsOf(c.Id)).First(p => p.IsAvailable && menu.ModifierGroupIdsOf(p.Id).Count > 0);
            dialogs.PickProductOptionsAsync(withModifiers, menu);
            await Delay(500);
            await CaptureAsync("dialog-addons-fullness" + suffix);
            dialogs.CloseAll();
            await Delay(300);

            var withVariable = menu.Categories.SelectMany(c => menu.ProductsOf(c.Id)).First(p => p.IsAvailable && p.IsVariable);
            dialogs.PickProductOptionsAsync(withVariable, menu);
            await Delay(500);
            await CaptureAsync("dialog-variable-price" + suffix);
            dialogs.CloseAll();
            await Delay(300);

            dialogs.AskNoteAsync(string.Format(Strings.DemoNoteForLine, drinkProducts[0].Name), Strings.DemoNoteText);
            await Delay(500);
            await CaptureAsync("dialog-note" + suffix);
            dialogs.CloseAll();
            await Delay(300);

            dialogs.AskGuestAsync(Strings.DemoGuestPrompt, 2);
            await Delay(500);
            await CaptureAsync("dialog-guest" + suffix);
            dialogs.CloseAll();
            await Delay(300);
        }

        // Saving with sendOrder true makes the order available through order.Order, whose Id is
        // then used to open payment.
        await order.SaveAsync(sendOrder: true);
        var paymentOrderId = order.Order!.Id;
        await nav.ToPaymentAsync(paymentOrderId, false);
        await Delay(800);
        await CaptureAsync("payment-default" + suffix);

        // If navigation did not land on the payment page, the tour stops after the default payment
        // capture.
        if (shell.CurrentPage is not PaymentViewModel payment)
        {
            return;
        }

        payment.SelectedType = PaymentType.Card;
        await Delay(300);
        await CaptureAsync("payment-card" + suffix);
        payment.SelectedType = PaymentType.Ticket;
        await Delay(300);
        await CaptureAsync("payment-ticket" + suffix);
        payment.SelectedType = PaymentType.Cash;
        await Delay(200);
        if (full)
        {
            // The cash keypad is set to the balance rounded up to the next 500, so change is
            // shown; a balance of 1230 gives 1230 / 500 = 2.46, ceiling 3, which is 1500.
            payment.Keypad.SetValue(Math.Ceiling(payment.Balance / 500m) * 500m);
            await Delay(300);
            await CaptureAsync("payment-change-500" + suffix);
            payment.Keypad.Clear();
            // An equal split is chosen, and its part count is then changed using a localized
            // label.
            await payment.SetSplitCommand.ExecuteAsync(SplitKind.Equal);
            payment.ChangeSplitCountCommand.Execute(Strings.DemoTwiceLabel);
            await Delay(400);
            await CaptureAsync("payment-split-parts" + suffix);

            await payment.SetSplitCommand.ExecuteAsync(SplitKind.ByItems);
            // Selects the first two selectable lines for the by-items split; fewer lines simply
            // means fewer are selected.
            foreach (var line in payment.SelectableLines.Take(2))
            {
                line.IsSelected = true;
            }

            await Delay(600);
            await CaptureAsync("payment-by-item" + suffix);
            // The split is cleared before paying. Rounding up to the next 100 turns a balance of
            // 1230 into 1300, so the payment capture shows change of 70.
            await payment.SetSplitCommand.ExecuteAsync(SplitKind.None);
            await Delay(300);
            payment.Keypad.SetValue(Math.Ceiling(payment.Balance / 100m) * 100m);
            await payment.PayCommand.ExecuteAsync(null);
            await Delay(500);
            await CaptureAsync("payment-change" + suffix);

            // Finishes the paid order before the tour opens a new quick-sale order.
            await payment.FinishCommand.ExecuteAsync(null);
            await Delay(500);

            await nav.ToOrderAsync(new OrderContext { Type = OrderType.QuickSale, QuickSale = true });
            await Delay(700);
            if (shell.CurrentPage is OrderViewModel quickOrder)
            {
                // Uses the first non-favorites category with at least two available products;
                // First throws if none qualifies.
                var food = menu.Categories.First(c => !c.IsFavorites && menu.ProductsOf(c.Id).Count(p => p.IsAvailable) >= 2);
                quickOrder.SelectCategoryCommand.Execute(quickOrder.Categories.First(c => c.Id == food.Id));
                foreach (var product in menu.ProductsOf(food.Id).Where(p => p.IsAvailable).Take(2))
                {
                    quickOrder.AddPending(new AddLineRequest { ProductId = product.Id, Quantity = 1m }, product, menu);
                }

                await Delay(500);
                await CaptureAsync("quicksale" + suffix);
                // The quick-sale order is saved and sent the same way as the dine-in order was
                // before payment.
                await quickOrder.SaveAsync(sendOrder: true);
            }
        }

        await Delay(300);
    }
}
