/*
 * Runs the payment screen's loyalty flows: paying from the app balance, earning points, redeeming
 * rewards and voiding loyalty payments. It also handles keyboard input, order discounts and
 * balance rounding, bill printing and fiscal receipt cancellation. A loyalty charge either settles
 * at once or starts a pending wait. The wait is ended by either the polling loop or the realtime
 * event handler, and only the first of them to claim the pending transaction id under _pendingGate
 * applies the result. Server calls mostly run through RunAsync, and the screen is refreshed by
 * passing the returned order to Apply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Loyalty;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.ViewModels;

public sealed partial class PaymentViewModel : PageViewModel, ITextInputTarget
{
    /// <summary>
    /// Tokens shorter than 8 characters after trimming are refused without an API call. An
    /// ApiException that LoyaltyMessages can word clears Member and shows that text. Any other
    /// failure keeps the current Member and shows a translated error.
    /// </summary>
    [RelayCommand]
    private async Task LookupMemberAsync()
    {
        var token = QrToken.Trim();
        if (token.Length < 8) { LoyaltyError = Resources.Strings.Pay_QrRequired; return; }
        LoyaltyError = null;
        try
        {
            Member = await Ctx.Api.LookupLoyaltyMemberAsync(new LoyaltyMemberLookupRequest { QrToken = token }, PageToken);
        }
        catch (ApiException ex) when (LoyaltyMessages.For(ex.Code, ex.Detail) is { } message)
        {
            Member = null;
            LoyaltyError = message;
        }
        catch (Exception ex) { LoyaltyError = ErrorTranslator.Translate(ex); }
    }

    internal async Task PayWithLoyaltyAsync()
    {
        if (Order is null) return;
        var token = QrToken.Trim();
        // Token, amount and order id are captured before RunAsync, so the request carries the
        // values shown when the payment started.
        decimal amount = AmountToPay;
        var orderId = Order.Id;
        // An existing attempt is reused, so a retry after an interrupted charge sends the same
        // AttemptId. It is cleared only on a final status or by StopWaiting.
        var attempt = _loyaltyAttempt ??= IdempotencyToken.New();
        LoyaltyError = null; Info = null;
        await RunAsync(async ct =>
        {
            // The charge answers with the transaction and the order; its status decides between
            // completing, waiting for the member's approval and showing the refusal.
            var charge = await Ctx.Api.ChargeLoyaltyAsync(orderId,
                new LoyaltyChargeRequest { QrToken = token, Amount = amount, AttemptId = attempt.Id }, ct);
            await ApplyLoyaltyAsync(charge.Transaction, charge.Order);
        }, Resources.Strings.Pay_Processing);
    }

    /// <summary>
    /// Both the direct charge and the pending paths end here. The polling and event paths pass a
    /// null order, so the Paid case may need to fetch it.
    /// </summary>
    private async Task ApplyLoyaltyAsync(LoyaltyTransactionDto? tx, OrderDto? order)
    {
        if (tx is null) return;
        switch (tx.Status)
        {
            case LoyaltyTransactionStatus.Paid:
                StopLoyaltyWait();
                _loyaltyAttempt = null;
                // The order sent with the charge is used only if it already holds the payment with
                // tx.PaymentId; otherwise a fresh copy is loaded.
                var order2 = order is not null && order.Payments.Any(p => p.Id == tx.PaymentId)
                    ? order
                    : await Ctx.Api.GetOrderAsync(tx.OrderId, PageToken);
                Apply(order2);
                QrToken = string.Empty;
                Info = string.Format(Resources.Strings.Loy_Completed, Money.Format(tx.Amount, "TRY")) + RewardNote(tx);
                Keypad.Clear();
                // Completion runs only when the order is Closed. A partial loyalty payment leaves
                // the screen open for the rest of the balance.
                if (order2.Status == OrderStatus.Closed) await CompleteAsync(order2);
                break;
            // _loyaltyAttempt is kept while pending, so a repeated charge reuses the same attempt
            // id.
            case LoyaltyTransactionStatus.Pending:
                if (order is not null) Apply(order);
                BeginLoyaltyWait(tx);
                break;
            case LoyaltyTransactionStatus.Rejected:
            case LoyaltyTransactionStatus.TimedOut:
            case LoyaltyTransactionStatus.Failed:
                StopLoyaltyWait();
                _loyaltyAttempt = null;
                // Failed uses the mapped cloud error code and falls back to the generic Loy_Failed
                // text when no message comes back.
                var message = tx.Status switch
                {
                    LoyaltyTransactionStatus.Rejected => Resources.Strings.Loy_Rejected,
                    LoyaltyTransactionStatus.TimedOut => Resources.Strings.Loy_Expired,
                    _ => LoyaltyMessages.For(MapCloudCode(tx.ErrorCode), null) ?? Resources.Strings.Loy_Failed,
                };
                LoyaltyError = message;
                await Ctx.Dialogs.ShowMessageAsync(Resources.Strings.PayType_AppBalance, message, true);
                break;
        }
    }

    /// <summary>
    /// Adds a line only when rewards were unlocked: 2 rewards appends a new line with the formatted
    /// text, while 0 adds nothing.
    /// </summary>
    internal static string RewardNote(LoyaltyTransactionDto tx) =>
        tx.RewardsUnlocked > 0 ? "\n" + string.Format(Resources.Strings.Loy_RewardUnlocked, tx.RewardsUnlocked) : string.Empty;

    /// <summary>
    /// Translates cloud error codes into the loyalty_ codes that LoyaltyMessages takes. Unknown
    /// non-null codes become loyalty_failed, and null stays null.
    /// </summary>
    private static string? MapCloudCode(string? code) => code switch
    {
        "insufficient_balance" => "loyalty_insufficient_balance",
        "balance_other_location" => "loyalty_balance_other_location",
        "token_expired" => "loyalty_token_expired",
        "token_invalid" => "loyalty_token_invalid",
        "token_already_used" => "loyalty_token_used",
        _ => code is not null ? "loyalty_failed" : null,
    };

    /// <summary>
    /// Any earlier wait is stopped first, so at most one pending id and one poll loop belong to
    /// this view model.
    /// </summary>
    private void BeginLoyaltyWait(LoyaltyTransactionDto tx)
    {
        StopLoyaltyWait();
        _pendingTx = tx.Id;
        _pendingExpires = tx.ApprovalExpiresAt;
        LoyaltyPendingText = string.Format(Resources.Strings.Loy_PendingBody, Money.Format(tx.Amount, "TRY"));
        LoyaltySecondsLeft = SecondsLeft();
        LoyaltyPending = true;
        // The linked source also ends the poll when the page token is cancelled. The poll task is
        // started without being awaited.
        var cts = _loyaltyWait = CancellationTokenSource.CreateLinkedTokenSource(PageToken);
        PollLoyaltyAsync(tx.OrderId, tx.Id, cts.Token);
    }

    /// <summary>
    /// Rounds up and clamps at zero. For example, 12.3 seconds left shows 13; an expiry in the
    /// past, or no expiry, shows 0.
    /// </summary>
    private int SecondsLeft() => _pendingExpires is { } e
        ? Math.Max(0, (int)Math.Ceiling((e - DateTimeOffset.UtcNow).TotalSeconds))
        : 0;

    /// <summary>
    /// Each fetch follows a LoyaltyPollInterval delay, so the first query comes one interval after
    /// the wait begins.
    /// </summary>
    private async Task PollLoyaltyAsync(Guid orderId, Guid txId, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(LoyaltyPollInterval, ct);
                LoyaltySecondsLeft = SecondsLeft();
                var tx = await Ctx.Api.GetLoyaltyTransactionAsync(orderId, txId, ct);
                // A final status is applied only if this loop wins TryClaimPending. If the
                // realtime event claimed it first, the check below ends the loop.
                if (tx.Status != LoyaltyTransactionStatus.Pending && TryClaimPending(txId))
                {
                    // The apply task is kept in LastLoyaltyRefresh, the same property the event
                    // path sets.
                    await (LastLoyaltyRefresh = ApplyLoyaltyAsync(tx, null));
                    return;
                }
                // The loop exits once the pending id has been cleared or replaced, for example by
                // StopWaiting or a newer BeginLoyaltyWait.
                if (_pendingTx != txId) return;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Only the wait this loop belongs to is ended; a newer wait stays untouched.
            if (_pendingTx == txId) StopLoyaltyWait();
            await Ctx.Errors.HandleAsync(ex, nameof(PollLoyaltyAsync));
        }
    }

    /// <summary>
    /// Atomic check-and-clear: the first caller for the current id gets true and clears it. Later
    /// callers, or callers holding an older id, get false, so a result is never applied twice.
    /// </summary>
    private bool TryClaimPending(Guid txId)
    {
        lock (_pendingGate)
        {
            if (_pendingTx != txId) return false;
            _pendingTx = null;
            return true;
        }
    }

    /// <summary>
    /// Only a non-pending event for the current wait is acted on. The event's status is not applied
    /// directly; the transaction is fetched again and TryClaimPending makes the final decision.
    /// </summary>
    private void OnLoyaltyEvent(object? sender, LoyaltyTransactionEvent e)
    {
        if (_pendingTx != e.TransactionId || e.Status == LoyaltyTransactionStatus.Pending) return;
        LastLoyaltyRefresh = RefreshPendingAsync(e);
    }

    private async Task RefreshPendingAsync(LoyaltyTransactionEvent e)
    {
        try
        {
            var tx = await Ctx.Api.GetLoyaltyTransactionAsync(e.OrderId, e.TransactionId, PageToken);
            if (tx.Status != LoyaltyTransactionStatus.Pending && TryClaimPending(e.TransactionId))
                await ApplyLoyaltyAsync(tx, null);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { await Ctx.Errors.HandleAsync(ex, nameof(RefreshPendingAsync)); }
    }

    /// <summary>
    /// Cancelling ends the poll loop's delay or fetch. Clearing _pendingTx under the lock makes
    /// later claims fail, so a late poll result or event is ignored.
    /// </summary>
    private void StopLoyaltyWait()
    {
        _loyaltyWait?.Cancel();
        _loyaltyWait = null;
        lock (_pendingGate) _pendingTx = null;
        LoyaltyPending = false;
    }

    /// <summary>
    /// Clears the attempt as well, so the next charge gets a new attempt id. No API call is made
    /// here.
    /// </summary>
    [RelayCommand]
    private void StopWaiting()
    {
        StopLoyaltyWait();
        _loyaltyAttempt = null;
        Info = Resources.Strings.Loy_StoppedWaiting;
    }

    /// <summary>
    /// Skips quietly when the token is under 8 characters or loyalty is unavailable. Failures are
    /// reported only through Info and never thrown, so the caller's flow goes on.
    /// </summary>
    private async Task EarnPointsIfAskedAsync(Guid orderId)
    {
        var token = EarnQr.Trim();
        if (token.Length < 8 || !LoyaltyAvailable) return;
        try
        {
            var tx = await Ctx.Api.EarnLoyaltyAsync(orderId,
                new LoyaltyEarnRequest { QrToken = token }, PageToken);
            // Points use the "0.##" pattern in Money.Turkish: 12.50 prints with one decimal and
            // 12.00 with none.
            Info = string.Format(Resources.Strings.Loy_Earned,
                       tx.PointsEarned.ToString("0.##", Money.Turkish), tx.StampsEarned)
                   + RewardNote(tx);
            EarnQr = string.Empty;
        }
        catch (ApiException ex)
        {
            Info = string.Format(Resources.Strings.Loy_EarnFailed,
                LoyaltyMessages.For(ex.Code, ex.Detail) ?? ErrorTranslator.Translate(ex));
        }
        catch (Exception ex)
        {
            Info = string.Format(Resources.Strings.Loy_EarnFailed, ErrorTranslator.Translate(ex));
        }
    }

    /// <summary>
    /// Codes under 4 characters are ignored. Mapped API errors appear inline in LoyaltyError, and
    /// everything else goes to Ctx.Errors.
    /// </summary>
    [RelayCommand]
    private async Task RedeemRewardAsync()
    {
        var code = RewardCode.Trim();
        if (code.Length < 4) return;
        try
        {
            var reward = await Ctx.Api.RedeemRewardAsync(
                new LoyaltyRedeemRewardRequest { Code = code }, PageToken);
            RewardCode = string.Empty;
            await Ctx.Dialogs.ShowMessageAsync(Resources.Strings.Loy_Redeem,
                string.Format(Resources.Strings.Loy_Redeemed, reward.Name));
        }
        catch (ApiException ex) when (LoyaltyMessages.For(ex.Code, ex.Detail) is { } message)
        {
            LoyaltyError = message;
        }
        catch (Exception ex) { await Ctx.Errors.HandleAsync(ex, nameof(RedeemRewardAsync)); }
    }

    private async Task VoidLoyaltyPaymentAsync(PaymentDto payment)
    {
        if (Order is null) return;
        var orderId = Order.Id;
        LoyaltyTransactionDto? tx = null;
        // The loyalty transaction is found by matching PaymentId among the order's transactions. A
        // failed fetch makes RunAsync return false and ends the void.
        if (!await RunAsync(async ct => tx = (await Ctx.Api.GetLoyaltyTransactionsAsync(orderId, ct)).FirstOrDefault(t => t.PaymentId == payment.Id))) return;
        if (tx is null)
        {
            await Ctx.Dialogs.ShowMessageAsync(Resources.Strings.Loy_VoidTitle, Resources.Strings.Loy_TxNotFound, true);
            return;
        }
        // The reason and the cloud PIN are both asked before any void call; cancelling either
        // dialog ends without contacting the server.
        var reason = await Ctx.Dialogs.AskReasonAsync(Resources.Strings.Loy_VoidTitle,
            new[] { Resources.Strings.Pay_VoidReasonWrongAmount, Resources.Strings.Pay_VoidReasonCustomer }, true);
        if (reason is null) return;
        var cloudPin = await Ctx.Dialogs.AskSecretPinAsync(
            Resources.Strings.Loy_CloudPinTitle, Resources.Strings.Loy_CloudPinHint);
        if (cloudPin is null) return;
        var txId = tx.Id;
        await RunAsync(async ct =>
        {
            // The cloud PIN travels in the request as ManagerPin, while Approvals supplies its own
            // pin for the RefundPayment permission. The order is reloaded only when the approval
            // completed.
            var approval = await Ctx.Approvals.RunAsync(Permission.RefundPayment, Resources.Strings.Loy_VoidTitle,
                pin => Ctx.Api.VoidLoyaltyTransactionAsync(orderId, txId,
                    new LoyaltyVoidRequest { Reason = reason, ManagerPin = cloudPin }, pin, ct));
            if (approval.Completed) Apply(await Ctx.Api.GetOrderAsync(orderId, ct));
        });
    }

    /// <summary>
    /// Input is refused when the screen is completed or a loyalty wait is pending. In app-balance
    /// mode text feeds QrToken: empty or control-led text is rejected, and text that would pass 512
    /// characters is dropped but still reported as handled.
    /// </summary>
    public bool HandleText(string text)
    {
        if (IsCompleted || LoyaltyPending) return false;
        if (IsAppBalance)
        {
            if (text.Length == 0 || char.IsControl(text[0])) return false;
            if (QrToken.Length + text.Length <= 512) QrToken += text;
            return true;
        }
        return Keypad.HandleText(text);
    }

    /// <summary>
    /// Only unmodified keys are handled, checked in order: completed screen, pending loyalty wait
    /// (nothing handled), then OKC wait, where only Escape acts and every other key is swallowed.
    /// </summary>
    public override bool HandleShortcut(Key key, ModifierKeys modifiers)
    {
        // Run starts a command only when its CanExecute allows it.
        void Run(IAsyncRelayCommand command) { if (command.CanExecute(null)) _ = command.ExecuteAsync(null); }
        static bool Plain(ModifierKeys m) => m == ModifierKeys.None;
        if (!Plain(modifiers)) return false;
        if (IsCompleted)
        {
            if (key is Key.Enter or Key.Escape) { _ = FinishCommand.ExecuteAsync(null); return true; }
            return false;
        }
        if (LoyaltyPending) return false;
        if (OkcWaiting)
        {
            if (key == Key.Escape) _ = AbortOkcCommand.ExecuteAsync(null);
            return true;
        }
        switch (key)
        {
            case Key.Enter:
                // Enter first looks up the member when app balance is chosen, no member is loaded
                // yet and the token is long enough; otherwise it pays.
                if (IsAppBalance && Member is null && QrToken.Trim().Length >= 8)
                    { _ = LookupMemberCommand.ExecuteAsync(null); return true; }
                Run(PayCommand); return true;
            case Key.Back:
                if (IsAppBalance)
                {
                    if (QrToken.Length > 0) QrToken = QrToken[..^1];
                    return true;
                }
                Keypad.HandleKey(key);
                return true;
            case Key.Escape:
                // A first Escape clears a typed token, and a second one goes back.
                if (IsAppBalance && QrToken.Length > 0) { QrToken = string.Empty; return true; }
                Run(BackCommand);
                return true;
            case Key.F8: Run(PayExactCashCommand); return true;
            case Key.F9: Run(PayFullCardCommand); return true;
            case Key.F5: ChooseType(PaymentType.Cash); return true;
            case Key.F6: ChooseType(PaymentType.CreditCard); return true;
            case Key.F7: ChooseType(PaymentType.MealCard); return true;
        }
        return false;
    }

    // ── Adisyon hareketleri ─

    /// <summary>Adisyondaki satırlar, eklenme sırasıyla.</summary>
    public System.Collections.ObjectModel.ObservableCollection<PaymentLineRow> LineRows { get; } = new();

    /// <summary>Adisyon indirimi yalnız açık ya da kısmen ödenmiş adisyonda uygulanır.</summary>
    public bool CanDiscountOrder => Ctx.Session.CanAttempt(Permission.ApplyDiscount) && Order is
        { Status: OrderStatus.Open or OrderStatus.PartiallyPaid };

    /// <summary>
    /// Rebuilds the rows in AddedAt order. A line shows kg when its menu product is weighed; for a
    /// product missing from the menu, a fractional quantity counts as weighed, so 1.25 prints with
    /// three decimals and kg while 2 prints plainly.
    /// </summary>
    private void RefreshLineRows(OrderDto order)
    {
        LineRows.Clear();
        foreach (var line in order.Lines.OrderBy(l => l.AddedAt))
        {
            var product = _menu?.Current?.Product(line.ProductId);
            var quantity = (product is not null ? product.IsWeighed : line.Quantity != decimal.Truncate(line.Quantity))
                ? line.Quantity.ToString("0.000", Money.Turkish) + " kg"
                : line.Quantity.ToString("0.###", Money.Turkish);
            LineRows.Add(new PaymentLineRow(line.ProductName, quantity,
                Money.Format(line.TotalAmount, "TRY"), line.Status == LineStatus.Voided));
        }
        // The order's status may have changed, so the discount availability is raised again.
        OnPropertyChanged(nameof(CanDiscountOrder));
    }

    [RelayCommand]
    private async Task DiscountOrderAsync()
    {
        if (Order is not { } order || !CanDiscountOrder) return;
        // The dialog receives the subtotal and the user's maximum discount percent, if any.
        var request = await Ctx.Dialogs.AskDiscountAsync(
            Resources.Strings.Discount_OrderTitle, order.Subtotal, Ctx.Session.User?.MaxDiscountPercent);
        if (request is null) return;
        await ApplyDiscountAsync(order, request, Resources.Strings.Discount_OrderTitle);
    }

    /// <summary>
    /// Kalanı indirimle yuvarlar. Uygulanan indirim kuruş sapması bırakırsa
    /// kalan hedefe göre en çok iki kez düzeltilir.
    /// </summary>
    [RelayCommand]
    private async Task RoundBalanceAsync()
    {
        if (Order is not { } order || !CanDiscountOrder) return;
        // Steps leaving a zero remainder are dropped, and steps giving the same remainder collapse
        // to the first one, so each offered option lowers the balance by a different amount.
        var options = PaymentRounding.Steps
            .Select(step => (step, remainder: PaymentRounding.Remainder(Balance, step)))
            .Where(o => o.remainder > 0)
            .GroupBy(o => o.remainder).Select(g => g.First()).ToList();
        if (options.Count == 0) { Info = "Kalan zaten yuvarlak"; return; }
        var labels = options
            .Select(o => $"{Money.Format(Balance, "TRY")} → {Money.Format(Balance - o.remainder, "TRY")}"
                + $"  ({(o.step == 1m ? "tam liraya" : "5 ₺'ye")}, −{Money.Format(o.remainder, "TRY")})")
            .ToList();
        labels.Add(Resources.Strings.Common_Cancel);
        var chosen = await Ctx.Dialogs.ChooseAsync("Kalanı yuvarla (indirim)", "Yuvarlama", labels);
        // Cancel is appended last, so an index equal to or beyond options.Count means cancel.
        if (chosen is null || chosen >= options.Count) return;
        var target = Balance - options[chosen.Value].remainder;
        var request = PaymentRounding.Request(order, options[chosen.Value].remainder);
        if (!await ApplyDiscountAsync(order, request, "Kalanı yuvarla (indirim)")) return;
        // At most two corrections are made, each stopping when the balance is within 0.01 of the
        // target. A balance of 120.02 against a target of 120.00 sends a correction with a
        // difference of 0.02.
        for (var round = 0; round < 2; round++)
        {
            var latest = Order;
            if (latest is null || Math.Abs(Balance - target) < 0.01m) break;
            request = PaymentRounding.Correct(latest, request, Balance - target);
            if (!await ApplyDiscountAsync(latest, request, "Kalanı yuvarla (indirim)")) return;
        }
        Info = "Yuvarlama indirimi uygulandı";
    }

    /// <summary>
    /// Returns false when RunAsync fails or no order comes back, so callers stop their next steps.
    /// On success the split view is rebuilt if it is open.
    /// </summary>
    private async Task<bool> ApplyDiscountAsync(OrderDto order, DiscountRequest request, string title)
    {
        OrderDto? updated = null;
        if (!await RunAsync(async ct =>
            {
                updated = await OrderDiscountFlow.ApplyAsync(
                    Ctx, order.Id, request, order.Subtotal, title, ct);
            }) || updated is null) return false;
        Apply(updated);
        Keypad.Clear();
        if (IsSplitting) await RebuildSplitAsync();
        return true;
    }

    [RelayCommand]
    private async Task PrintBillSlipAsync()
    {
        if (Order is not { } order) return;
        OrderDto? printed = null;
        // The order is applied only if printing succeeded and returned an order.
        if (await RunAsync(async ct => printed = await Ctx.Api.PrintBillAsync(order.Id, ct)) && printed is not null)
        {
            Apply(printed);
            Info = Resources.Strings.Order_BillPrinted;
        }
    }

    // ── Mali fiş iptali ──────

    /// <summary>Ödemesi tamamlanmış ve mali satışı kaydedilmiş adisyon.</summary>
    public bool IsPavoClosed => Order is { Status: OrderStatus.Closed, FiscalSaleKey: not null };

    public bool CanFiscalCancel => IsPavoClosed && Ctx.Session.CanAttempt(Permission.RefundPayment);

    /// <summary>
    /// Reopen is hidden once a closed order has a fiscal sale recorded.
    /// </summary>
    public bool ShowReopen => CanReopen && !IsPavoClosed;

    /// <summary>Fiş İptal Et komutunun sunucu işlemi; fiş yazdırma modalı buna await eder.</summary>
    public Task? FiscalCancelTask { get; private set; }

    /// <summary>Adisyonun mali fişlerini geri alır; kapalı adisyonda iptal edilecek fişler seçtirilir.</summary>
    [RelayCommand]
    private System.Threading.Tasks.Task FiscalCancelAsync()
    {
        FiscalCancelTask = FiscalCancelCoreAsync();
        return FiscalCancelTask;
    }

    /// <summary>Yalnız verilen ödemenin fişini geri alır.</summary>
    internal System.Threading.Tasks.Task FiscalCancelPartAsync(Guid paymentId) =>
        FiscalCancelTask = FiscalCancelCoreAsync(paymentId);

    private async Task FiscalCancelCoreAsync(Guid? paymentId = null)
    {
        IReadOnlyList<Guid>? chosen = null;
        if (Order is not { } order) return;
        // Receipt choice happens only for a whole-order cancel on a Closed order. Otherwise chosen
        // stays null and the single-dialog path below runs.
        if (paymentId is null && order.Status == OrderStatus.Closed)
        {
            chosen = await FiscalCancelFlow.ChooseReceiptsAsync(
                Ctx, FiscalReceipts.From(order.Id, order.Payments, order.FiscalSaleKey));
        }
        if (chosen is not null)
        {
            if (chosen.Count == 0) return;
            // Receipts are cancelled one by one. When more than one is chosen, the summary dialog
            // is flagged whenever fewer than all succeeded.
            var (last, cancelled) = await FiscalCancelFlow.CancelSequentiallyAsync(
                Ctx, order.Id, order.OrderNo, order.TableName, chosen,
                work => RunAsync(work));
            // Kısmi sonuç net söylenir.
            if (chosen.Count > 1)
                await Ctx.Dialogs.ShowMessageAsync("Tümünü iptal et",
                    string.Format(Money.Turkish, "{0} / {1} fiş iptal edildi.", cancelled, chosen.Count),
                    cancelled < chosen.Count);
            await RunAsync(async ct =>
            {
                // The last result's order is used when present; otherwise the order is reloaded.
                // Completion is undone when the order is no longer closed or needs fiscal
                // recovery.
                var refreshed = last?.Order
                    ?? await Ctx.Api.GetOrderAsync(order.Id, ct);
                if (refreshed.Status != OrderStatus.Closed || refreshed.FiscalRecoveryRequired)
                    IsCompleted = false;
                if (last is not null) FiscalReceiptNo = null;
                Apply(refreshed);
                if (last is not null) Info = last.Message;
                if (refreshed.Balance > 0 && refreshed.Status != OrderStatus.Closed) MethodChoiceRequired = true;
            });
            return;
        }
        Dialogs.FiscalCancelLaunch? launch = null;
        if (!await RunAsync(async ct => launch = await FiscalCancelFlow.PrepareAsync(
                Ctx, order.Id, order.OrderNo, order.TableName, ct, paymentId)) || launch is null) return;
        // A returned outcome always undoes completion. MethodChoiceRequired is set only for a
        // single-payment cancel that leaves a balance.
        var outcome = await Ctx.Dialogs.ShowFiscalCancelAsync(launch);
        if (outcome is not null)
        {
            IsCompleted = false;
            FiscalReceiptNo = null;
            Apply(outcome.Order);
            Info = outcome.Message;
            if (paymentId is not null && outcome.Order.Balance > 0) MethodChoiceRequired = true;
            return;
        }
        // With no outcome, the order is reloaded anyway, and completion is undone under the same
        // conditions as above.
        await RunAsync(async ct =>
        {
            var refreshed = await Ctx.Api.GetOrderAsync(order.Id, ct);
            if (refreshed.Status != OrderStatus.Closed || refreshed.FiscalRecoveryRequired)
                IsCompleted = false;
            Apply(refreshed);
        });
    }
}
