/*
 * Handles several actions on the order screen. It cancels orders, including ones with unfiscalized
 * payments. It routes typed text and keyboard shortcuts, and it collects, saves and reprints the
 * customer name for cup labels. It also drives the on-screen quantity keypad, edits the order note
 * and customer, and jumps to another open order or table. Most commands follow one sequence: close
 * the More menu, check preconditions, ask through Ctx.Dialogs, call Ctx.Api inside RunAsync, then
 * push the returned order through ApplyOrder. Shared state includes _order (null until the order
 * is saved), Lines, SearchText, and Multiplier with _quantityTyped. The cup-label fields are
 * filled by LoadCupLabelRuntimeAsync, and the name prompt awaits CupLabelLoadTask before reading
 * them.
 */
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.ViewModels.Promotions;

namespace Galvotec.Pos.Desktop.ViewModels;

public sealed partial class OrderViewModel : PageViewModel, ITextInputTarget
{
    /// <summary>
    /// If the order is unsaved, only local pending lines exist, so confirming discards them without
    /// any server call. A saved order must still be editable, and the user needs void rights. If
    /// any payment is not voided, the cancel turns into a refund and goes through extra refusals
    /// and a confirmation.
    /// </summary>
    [RelayCommand]
    private async Task CancelOrderAsync()
    {
        IsMoreOpen = false;
        if (_order is null)
        {
            if (HasPending)
            {
                var discard = await Ctx.Dialogs.ConfirmAsync(Strings.Order_PendingTitle, Strings.Order_PendingDiscard, Strings.Order_Discard, Strings.Common_Back, danger: true);
                if (discard)
                {
                    // ToList snapshots the pending lines first, because removing from Lines while
                    // enumerating the live Where query would change the collection mid-iteration.
                    foreach (var pending in Lines.Where(l => l.IsPending).ToList())
                    {
                        Lines.Remove(pending);
                    }

                    // Geri alma defteri artık yok olmuş satırlara dokunamaz.
                    ClearUndo();
                    // Totals are recomputed after the removal so they match the remaining lines
                    // before the page is left.
                    RecalcTotals();
                    await LeaveFinishedOrderAsync();
                }
            }
            return;
        }
        if (!IsEditable)
        {
            await Ctx.Dialogs.ShowMessageAsync(Strings.Order_CancelTitle, "Bu adisyon artık değiştirilemez (kapanmış ya da iptal edilmiş).", isError: true);
            return;
        }
        if (!CanVoid)
        {
            ShowToast("Adisyonu iptal etme yetkiniz yok.");
            return;
        }
        // Voided payments are ignored. If at least one active payment remains, refund selects the
        // RefundPayment permission, forces approval and asks the server to refund unfiscalized
        // payments.
        var active = _order.Payments.Where(p => !p.IsVoided).ToList();
        var refund = active.Count > 0;
        if (refund)
        {
            // A fiscal receipt on the order or on any active payment blocks this path entirely;
            // only the receipt cancel or refund flow may handle it.
            if (_order.FiscalReceiptNo is not null || active.Any(p => p.FiscalReceiptNo is not null))
            {
                await Ctx.Dialogs.ShowMessageAsync("Ödemeli adisyonu iptal et",
                    "Bu adisyonun fişi kesilmiş; bu yolla iptal edilemez. İptal için fiş iptali / iade işlemini kullanın.", isError: true);
                return;
            }
            // Uygulama bakiyesi (sadakat) ödemesi buradan geri alınamaz; önce ödeme ekranından geri alınmalı.
            if (active.Any(p => p.Type == PaymentType.AppBalance))
            {
                await Ctx.Dialogs.ShowMessageAsync("Ödemeli adisyonu iptal et",
                    "Bu adisyonda uygulama bakiyesi (sadakat) ödemesi var. Önce ödeme ekranından o ödemeyi geri alın (sadakat PIN'i gerekir), sonra adisyonu iptal edin.", isError: true);
                return;
            }
            if (_order.FiscalRecoveryRequired)
            {
                await Ctx.Dialogs.ShowMessageAsync("Ödemeli adisyonu iptal et",
                    "Bu adisyon yazarkasa kurtarması bekliyor (kart çekilmiş olabilir). Önce Ödeme ekranındaki kurtarmayı çözün.", isError: true);
                return;
            }
            var confirmed = await Ctx.Dialogs.ConfirmAsync("Ödemeli adisyonu iptal et", CancelPaidMessage(active),
                "Ödemeyi geri al ve iptal et", Strings.Common_Back, danger: true);
            if (!confirmed)
            {
                return;
            }
        }
        var reason = await Ctx.Dialogs.AskReasonAsync(Strings.Order_CancelTitle, VoidReasons);
        if (reason is null)
        {
            return;
        }
        // A line in any kitchen stage, from SentToKitchen through Served, forces approval even
        // when nothing was paid.
        var sent = _order.Lines.Any(l => l.Status is LineStatus.SentToKitchen or LineStatus.Preparing or LineStatus.Ready or LineStatus.Served);
        var orderId = _order.Id;
        var ok = false;
        // The token is created once, outside the approval callback, so every invocation of that
        // callback hands the same token to SendOnceAsync.
        var idem = IdempotencyToken.New();
        var cancelRequest = new CancelOrderRequest { Reason = reason, RefundUnfiscalizedPayments = refund };
        await RunAsync(async ct =>
        {
            var result = await Ctx.Approvals.RunAsync(
                refund ? Permission.RefundPayment : Permission.OrderVoid,
                refund ? "Ödemeyi geri alıp adisyonu iptal et" : Strings.Order_CancelTitle,
                pin => SendOnceAsync(idem, t => Ctx.Api.CancelOrderAsync(orderId, cancelRequest, pin, t, ct)),
                forceApproval: sent || refund);
            // ok stays false unless the approval flow reports completion, so the local cleanup
            // below runs only after a successful server cancel.
            ok = result.Completed;
        });
        if (ok)
        {
            foreach (var pending in Lines.Where(l => l.IsPending).ToList())
            {
                Lines.Remove(pending);
            }

            // Geri alma defteri artık yok olmuş satırlara dokunamaz.
            ClearUndo();
            RecalcTotals();
            await LeaveFinishedOrderAsync();
        }
    }

    /// <summary>
    /// Sums the active payments by type, with other = total − cash − card. For example, 100 cash,
    /// 50 card and 20 of another type give three Money.Format parts joined with " + ". If no part
    /// is positive, the placeholder gets an empty string.
    /// </summary>
    internal static string CancelPaidMessage(IReadOnlyList<PaymentDto> active)
    {
        var cash = active.Where(p => p.Type == PaymentType.Cash).Sum(p => p.Amount);
        var card = active.Where(p => p.Type == PaymentType.CreditCard).Sum(p => p.Amount);
        var other = active.Sum(p => p.Amount) - cash - card;
        var parts = new List<string>();
        if (cash > 0m)
        {
            parts.Add(Money.Format(cash, "TRY") + " nakit");
        }
        if (card > 0m)
        {
            parts.Add(Money.Format(card, "TRY") + " kartlı");
        }
        if (other > 0m)
        {
            parts.Add(Money.Format(other, "TRY") + " diğer");
        }
        var message = string.Format(Money.Turkish,
            "Bu adisyonda fişi kesilmemiş {0} ödeme var. Ödemeyi geri alıp adisyonu iptal et?", string.Join(" + ", parts));
        // The second paragraph is added only when card payments are positive, warning that card
        // money must be returned separately on the bank POS or register.
        if (!(card > 0m))
        {
            return message;
        }
        return message + Environment.NewLine + Environment.NewLine + string.Format(Money.Turkish,
            "Kartla alınan {0} müşteriye kendiliğinden dönmez: kart iptalini (iadesini) banka POS'unda ya da yazarkasada ayrıca yapın.",
            Money.Format(card, "TRY"));
    }

    /// <summary>
    /// Checks CanExecute first so shortcuts respect the same enabled state as the buttons. The
    /// returned task is discarded so key handling returns immediately.
    /// </summary>
    private static void Run(IAsyncRelayCommand command)
    {
        if (command.CanExecute(null))
        {
            _ = command.ExecuteAsync(null);
        }
    }

    /// <summary>
    /// Empty text or text starting with a control character returns false so other handlers can use
    /// it. A multiplier key applies only if SearchText parses; for example, "3" then "*" sets
    /// Multiplier to 3 and clears the search. If parsing fails, the key character is appended to
    /// SearchText like any other text.
    /// </summary>
    public bool HandleText(string text)
    {
        if (text.Length == 0 || char.IsControl(text[0]))
        {
            return false;
        }
        if (text == "+")
        {
            Run(IncreaseCommand);
            return true;
        }
        if (text == "-")
        {
            Run(DecreaseCommand);
            return true;
        }
        var isMultiplierKey = text is "*" or "x" or "X" or "×";
        if (isMultiplierKey && SalesMath.TryParseMultiplier(SearchText, out var multiplier))
        {
            Multiplier = multiplier;
            SearchText = string.Empty;
            return true;
        }
        SearchText += text;
        return true;
    }

    /// <summary>
    /// Raised on F3; this class only signals, and moving focus is left to subscribers.
    /// </summary>
    public event EventHandler? FocusSearchRequested;

    /// <summary>
    /// Ctrl+Z is checked before the modifier filter because it is the only combined shortcut. Any
    /// other key with a modifier returns false. Multiply and Enter fall through to false when they
    /// have nothing to act on, so the key can be handled elsewhere.
    /// </summary>
    public override bool HandleShortcut(Key key, ModifierKeys modifiers)
    {
        if (key == Key.Z && modifiers == ModifierKeys.Control)
        {
            Undo();
            return true;
        }
        if (modifiers != ModifierKeys.None)
        {
            return false;
        }
        switch (key)
        {
            case Key.F3:
                FocusSearchRequested?.Invoke(this, EventArgs.Empty);
                return true;
            case Key.F4:
                Run(SendToKitchenCommand);
                return true;
            case Key.F5:
                Run(RefreshCommand);
                return true;
            case Key.F6:
                Run(PrintBillCommand);
                return true;
            case Key.F7:
                Run(DiscountOrderCommand);
                return true;
            case Key.F8:
                Run(PayCommand);
                return true;
            case Key.F9:
                Run(PayCashExactCommand);
                return true;
            case Key.Delete:
                Run(VoidLineCommand);
                return true;
            case Key.Add:
                Run(IncreaseCommand);
                return true;
            case Key.Subtract:
                Run(DecreaseCommand);
                return true;
            case Key.Multiply:
                if (SalesMath.TryParseMultiplier(SearchText, out var multiplier))
                {
                    Multiplier = multiplier;
                    SearchText = string.Empty;
                    return true;
                }
                break;
            case Key.Up:
                MoveSelection(-1);
                return true;
            case Key.Down:
                MoveSelection(1);
                return true;
            case Key.Enter:
                if (SearchText.Length > 0)
                {
                    Run(SubmitSearchCommand);
                    return true;
                }
                break;
            case Key.Escape:
                // Each Escape undoes one layer in order: clear the search, then reset the
                // multiplier, then deselect the line, and only then go back.
                if (SearchText.Length > 0)
                {
                    SearchText = string.Empty;
                    return true;
                }
                if (HasMultiplier)
                {
                    Multiplier = 1;
                    return true;
                }
                if (SelectedLine is not null)
                {
                    Select(null);
                    return true;
                }
                Run(BackCommand);
                return true;
        }
        return false;
    }

    /// <summary>
    /// With no selection, the start index is placed just outside the list, so the first press lands
    /// on an end. For example, with 5 lines and Up (−1), the index starts at 5 and selects
    /// Lines[4]. Clamp keeps repeated presses pinned at the first or last line.
    /// </summary>
    private void MoveSelection(int delta)
    {
        if (Lines.Count == 0)
        {
            return;
        }
        var index = SelectedLine is null
            ? (delta > 0 ? -1 : Lines.Count)
            : Lines.IndexOf(SelectedLine);
        Select(Lines[Math.Clamp(index + delta, 0, Lines.Count - 1)]);
    }

    public bool IsCupLabelEnabled => _cupLabels.Enabled;

    /// <summary>
    /// Returns null when there is no label name, so the caption can be hidden; otherwise it formats
    /// "Etiket: name".
    /// </summary>
    public string? CustomerLabelText
    {
        get
        {
            var name = _order?.CustomerLabelName;
            if (name is null || name.Length <= 0)
            {
                return null;
            }
            return string.Format(Money.Turkish, "Etiket: {0}", name);
        }
    }

    /// <summary>
    /// On cancellation the previous _cupLabels and product set are left as they are. Any other
    /// failure falls back to the Disabled runtime, so cup labels are off rather than the page
    /// failing. The product ids go into a HashSet for IsCupLabelProduct lookups.
    /// </summary>
    private async Task LoadCupLabelRuntimeAsync()
    {
        try
        {
            _cupLabels = await Ctx.Api.GetCupLabelRuntimeAsync(PageToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception)
        {
            _cupLabels = CupLabelRuntimeDto.Disabled;
        }
        _cupLabelProducts = new HashSet<Guid>(_cupLabels.ProductIds);
        OnPropertyChanged(nameof(IsCupLabelEnabled));
    }

    private bool IsCupLabelProduct(Guid productId) => _cupLabelProducts.Contains(productId);

    /// <summary>Etiketli ürün gönderilecekse bardak etiketi için müşteri adını (gerekirse) sorar; vazgeçilirse Proceed false döner.</summary>
    internal async Task<(bool Proceed, string? Name)> AskCupLabelNameIfNeededAsync()
    {
        // Waits for the runtime load so the decision never reads default configuration.
        await CupLabelLoadTask;
        // If the feature is off or the order already has a label name, it proceeds without a name.
        // If a name failed to save earlier, that stored name is reused for retry. If the name was
        // already asked for on this page, it is not asked again.
        if (!_cupLabels.Enabled || !string.IsNullOrWhiteSpace(_order?.CustomerLabelName))
        {
            return (true, null);
        }
        if (_cupLabelPendingName is { } deferred)
        {
            return (true, deferred);
        }

        if (_cupLabelNameAsked)
        {
            return (true, null);
        }
        // Asks only when the rules allow it for the order type and some unsent line (pending or
        // Added) that is not voided is a cup-label product.
        if (!CupLabelRules.ShouldAsk(_cupLabels.AskCustomerName, _order?.Type ?? _context.Type)
            || !Lines.Any(delegate(OrderLineViewModel line)
            {
                if (!line.IsPending && line.Status != LineStatus.Added)
                {
                    return false;
                }
                return !line.IsVoided && IsCupLabelProduct(line.ProductId);
            }))
        {
            return (true, null);
        }
        var choice = await Ctx.Dialogs.AskCupLabelNameAsync(
            CupLabelRules.Suggest(Promotions?.MemberRef, _order?.CustomerName));
        if (choice is null)
        {
            // Cancelling the dialog returns Proceed false, telling the caller to stop the send.
            return (false, null);
        }
        // The flag is set only after an actual answer, so a cancelled prompt will appear again on
        // the next send.
        _cupLabelNameAsked = true;
        return (true, choice.Name);
    }

    /// <summary>
    /// Kaydedildiyse güncel adisyonu, kaydedilemediyse null döner; ad yerelde kalır ve sonraki gönderimde yeniden denenir.
    /// </summary>
    private async Task<OrderDto?> TrySaveCupLabelNameAsync(Guid orderId, string name, CancellationToken ct)
    {
        try
        {
            var saved = await Ctx.Api.SetCustomerLabelAsync(orderId, name, ct);
            _cupLabelPendingName = null;
            return saved;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception)
        {
            _cupLabelPendingName = name;
            ShowToast("Müşteri adı kaydedilemedi; ürünler mutfağa gönderildi. Ad bir sonraki gönderimde yeniden denenecek.");
            return null;
        }
    }

    /// <summary>
    /// An unsaved name is kept for retry. A saved one clears the pending name only once _order
    /// actually carries a label name.
    /// </summary>
    private void RememberCupLabelName(string name, bool saved)
    {
        if (!saved)
        {
            _cupLabelPendingName = name;
            return;
        }
        if (!string.IsNullOrWhiteSpace(_order?.CustomerLabelName))
        {
            _cupLabelPendingName = null;
        }
    }

    /// <summary>
    /// The label is stored on the server order, so an unsaved order is saved first. The dialog is
    /// prefilled with the current label or a suggestion. Marking the name as asked prevents the
    /// send flow from prompting again.
    /// </summary>
    [RelayCommand]
    private async Task EditCustomerLabelAsync()
    {
        IsMoreOpen = false;
        if (_order is null && !await SaveAsync(false))
        {
            return;
        }
        var order = _order;
        if (order is null)
        {
            return;
        }
        var choice = await Ctx.Dialogs.AskCupLabelNameAsync(
            order.CustomerLabelName ?? CupLabelRules.Suggest(Promotions?.MemberRef, order.CustomerName));
        if (choice is null)
        {
            return;
        }
        _cupLabelNameAsked = true;
        await RunAsync(async ct =>
        {
            var saved = await Ctx.Api.SetCustomerLabelAsync(order.Id, choice.Name, ct);
            // ApplyOrder runs only on a non-null response, so a null result leaves the screen
            // unchanged.
            if (saved is not null)
            {
                ApplyOrder(saved);
            }
        });
    }

    [RelayCommand]
    private Task ReprintLineCupLabelAsync()
    {
        IsMoreOpen = false;
        // Lines without a LineId cannot be targeted, so the user is told to select one.
        if (SelectedLine?.LineId is not { } lineId)
        {
            ShowToast("Önce bir satır seçin.");
            return Task.CompletedTask;
        }
        return ReprintCupLabelsCoreAsync(lineId);
    }

    [RelayCommand]
    private Task ReprintCupLabelsAsync()
    {
        IsMoreOpen = false;
        return ReprintCupLabelsCoreAsync(null);
    }

    /// <summary>
    /// A null lineId reprints labels for the whole order. Approval uses OrderCreate without forcing
    /// it. A LabelCount of 0 explains that nothing was printable: the product has no label or was
    /// not sent to the kitchen.
    /// </summary>
    private async Task ReprintCupLabelsCoreAsync(Guid? lineId)
    {
        var order = _order;
        if (order is null)
        {
            return;
        }
        await RunAsync(async ct =>
        {
            var result = await Ctx.Approvals.RunAsync(Permission.OrderCreate, "Bardak etiketini yeniden bas",
                pin => Ctx.Api.ReprintCupLabelsAsync(order.Id, lineId, pin, ct), false);
            if (!result.Completed || result.Value is not { } reprint)
            {
                return;
            }
            ShowToast(reprint.LabelCount > 0
                ? string.Format(Money.Turkish, "{0} etiket yazıcıya gönderildi.", reprint.LabelCount)
                : "Bu satırda basılacak etiket yok (ürün etiketli değil ya da mutfağa gönderilmedi).");
        });
    }

    /// <summary>
    /// Only a single ASCII digit is accepted. The first digit after a reset replaces the default
    /// multiplier and later digits append. For example, pressing 4 gives 0*10+4 = 4, then 2 gives
    /// 42, and 5 would give 425 &gt; 99, so it is ignored. A leading 0 yields 0 and is also
    /// ignored.
    /// </summary>
    [RelayCommand]
    private void PressQuantityKey(string? key)
    {
        if (key is null || key.Length != 1 || !char.IsAsciiDigit(key[0]))
        {
            return;
        }
        var value = (_quantityTyped ? Multiplier : 0) * 10 + (key[0] - '0');
        if (value > 99)
        {
            return;
        }
        if (value == 0)
        {
            return;
        }
        Multiplier = value;
        _quantityTyped = true;
    }

    /// <summary>
    /// Resetting _quantityTyped makes the next digit start a new number instead of appending.
    /// </summary>
    [RelayCommand]
    private void ClearQuantity()
    {
        Multiplier = 1;
        _quantityTyped = false;
    }

    public string? OrderNote => _order?.Note;

    /// <summary>
    /// With nothing pending there is nothing to save, so it shows a toast and returns false.
    /// Otherwise it saves, and it also checks that _order was actually set.
    /// </summary>
    private async Task<bool> EnsureSavedOrderAsync()
    {
        if (_order is not null)
        {
            return true;
        }
        if (!HasPending)
        {
            ShowToast("Önce adisyona ürün ekleyin");
            return false;
        }
        return await SaveAsync(false) && _order is not null;
    }

    /// <summary>
    /// The dialog limits the note to 500 characters. The trimmed input is compared with the stored
    /// note, so unchanged or blank-for-empty input, such as "  " against no note, makes no server
    /// call.
    /// </summary>
    [RelayCommand]
    private async Task EditOrderNoteAsync()
    {
        IsMoreOpen = false;
        if (!CanAddItems || !await EnsureSavedOrderAsync())
        {
            return;
        }
        var note = await Ctx.Dialogs.AskTextAsync("Adisyon notu", _order!.Note, 500);
        if (note is null || note.Trim() == (_order.Note ?? string.Empty))
        {
            return;
        }
        var orderId = _order.Id;
        await RunAsync(async ct =>
        {
            var result = await Ctx.Api.UpdateOrderInfoAsync(orderId,
                new UpdateOrderInfoRequest { Note = note.Trim() }, ct);
            ApplyOrder(result);
        });
    }

    /// <summary>
    /// The confirmation toast appears only when RunAsync reports the update succeeded.
    /// </summary>
    [RelayCommand]
    private async Task PickOrderCustomerAsync()
    {
        IsMoreOpen = false;
        if (!CanAddItems || !await EnsureSavedOrderAsync())
        {
            return;
        }
        var picked = await Ctx.Dialogs.PickCustomerAsync(null);
        if (picked is null)
        {
            return;
        }
        var orderId = _order!.Id;
        if (await RunAsync(async ct =>
        {
            var result = await Ctx.Api.SetOrderCustomerAsync(orderId,
                new SetCustomerRequest { CustomerId = picked.Id }, ct);
            ApplyOrder(result);
        }))
        {
            ShowToast($"Müşteri: {picked.Name}");
        }
    }

    /// <summary>
    /// Loads one page of up to 200 open orders. Picking the order already on screen does nothing;
    /// otherwise it navigates to the chosen order.
    /// </summary>
    [RelayCommand]
    private async Task FindOrderAsync()
    {
        IsMoreOpen = false;
        IReadOnlyList<OrderSummaryDto> open = Array.Empty<OrderSummaryDto>();
        if (!await RunAsync(async ct => open = (await Ctx.Api.GetOrdersAsync(
            new OrderQuery { OpenOnly = true, PageSize = 200 }, ct)).Items)) { return; }
        var picked = await Ctx.Dialogs.FindOrderAsync(open);
        if (picked is null || picked.Id == _order?.Id)
        {
            return;
        }
        await Ctx.Navigator.ToOrderAsync(new OrderContext
        {
            OrderId = picked.Id,
            Type = picked.Type,
            TableName = picked.TableName,
        });
    }

    /// <summary>
    /// The table number comes from the quantity keypad, so a number must have been typed. The
    /// keypad is cleared before the floor request, so it resets even if loading fails.
    /// </summary>
    [RelayCommand]
    private async Task FindTableAsync()
    {
        IsMoreOpen = false;
        if (!_quantityTyped)
        {
            ShowToast("Masa numarasını tuşlarla yazın, sonra Masa Bul");
            return;
        }
        var number = Multiplier;
        ClearQuantity();
        FloorDto? floor = null;
        if (!await RunAsync(async ct => floor = await Ctx.Api.GetFloorAsync(ct)) || floor is null)
        {
            return;
        }
        var matches = TableFinder.Find(floor.Areas.SelectMany(a => a.Tables), number);
        TableDto? choice;
        // No match shows "not found". One match is used directly. Several matches open a picker
        // that labels each table with its area name. Cancelling that picker returns silently.
        if (matches.Count == 0)
        {
            choice = null;
        }
        else if (matches.Count == 1)
        {
            choice = matches[0];
        }
        else
        {
            choice = await Ctx.Dialogs.PickTileAsync(
                "Hangi masa?", matches, t => t.Name,
                t => floor.Areas.FirstOrDefault(a => a.Id == t.AreaId)?.Name);
        }
        var picked = choice;
        if (picked is null)
        {
            if (matches.Count == 0)
            {
                ShowToast($"{number} numaralı masa bulunamadı");
            }
            return;
        }
        // Mevcut masa yeniden seçildiyse adisyon ikinci kez açılmaz.
        if (picked.Id == _order?.TableId)
        {
            return;
        }
        // The target is always opened as a dine-in order for the picked table, with the table's
        // current order id.
        await Ctx.Navigator.ToOrderAsync(new OrderContext
        {
            OrderId = picked.CurrentOrderId,
            TableId = picked.Id,
            TableName = picked.Name,
            Type = OrderType.DineIn,
        });
    }
}
