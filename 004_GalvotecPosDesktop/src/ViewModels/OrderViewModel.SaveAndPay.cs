/*
 * Manages the order screen's save-and-pay path: a promotion discount preview for unsaved lines,
 * sending those lines to the server, payment and bill actions, the kitchen ticket preview, and
 * quantity changes on the selected line. Local pending lines and the server order (_order) are
 * kept side by side. SaveAsync is the single route by which pending lines reach the server. Pay,
 * quick pay and bill printing each call it first and continue only when it succeeds. The promotion
 * preview runs in the background, and its results are discarded when a newer preview has started
 * or the order object has changed.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Promotions;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.ViewModels.Dialogs;
using Galvotec.Pos.Desktop.ViewModels.Promotions;
using Galvotec.Pos.Desktop.Resources;

namespace Galvotec.Pos.Desktop.ViewModels;

public sealed partial class OrderViewModel : PageViewModel, ITextInputTarget
{
    /// <summary>Bekleyen satırların promosyon indirimini sunucudan ÖN-gösterim olarak ister.
    /// Aynı girdi yeniden sorulmaz; eski yanıtlar sürüm numarasıyla düşürülür.</summary>
    private void SchedulePendingPromotionPreview(System.Collections.Generic.List<OrderLineViewModel> pending)
    {
        // Ön-gösterim yapılamıyorsa (promosyon yok/erişilemiyor ya da bekleyen satır yok)
        // eski tutar taşınmaz; bekleyen indirim sıfırlanır.
        if (Promotions is null or { IsUnavailable: true } || _promoPreviewUnavailable || pending.Count == 0)
        {
            // Clearing the signature lets the same input be sent again once a preview becomes
            // possible.
            _promoPreviewSignature = null;
            // The discount is reset only when one is being shown, which avoids needless total
            // recalculation.
            if (PendingPromotionDiscount != 0m)
            {
                PendingPromotionDiscount = 0m;
                // Totals are recalculated only when pending lines remain; with an empty pending
                // list this step is skipped.
                if (pending.Count > 0) RecalcTotals();
            }
            return;
        }

        // Gönderilmiş (iptal edilmemiş, ikram olmayan) satırlar da hesaba katılır; böylece
        // sunucu indirimi siparişin tamamı üzerinden hesaplar.
        var existing = _order?.Lines
            .Where(l => l.Status != LineStatus.Voided && !l.IsComplimentary && l.Quantity > 0)
            .Select(l => new PromotionPreviewLine
            {
                ProductId = l.ProductId,
                PortionId = l.PortionId,
                Quantity = l.Quantity,
                UnitPrice = Money.Round(l.GrossAmount / l.Quantity),
                AddedAt = l.AddedAt
            }).ToList() ?? new();

        // Pending lines with an empty ProductId or zero quantity are left out; unlike server
        // lines, they carry no AddedAt.
        var added = pending
            .Where(l => l.ProductId != System.Guid.Empty && l.Quantity > 0)
            .Select(l => new PromotionPreviewLine
            {
                ProductId = l.ProductId,
                // Porsiyon bekleyen istekten (AddLineRequest) alınır.
                PortionId = l.Pending?.PortionId,
                Quantity = l.Quantity,
                UnitPrice = l.UnitPrice
            }).ToList();
        // When every pending line is filtered out, the method returns and leaves the previous
        // signature and discount in place.
        if (added.Count == 0) return;
        // An order that is not yet open has no type of its own, so the type comes from the screen
        // context.
        var type = _order?.Type ?? _context.Type;
        var coupon = Promotions.CouponCode;
        // Only the presence of a staff name and of a member reference is sent, as booleans.
        var staff = Promotions.StaffName is not null;
        var member = Promotions.MemberRef is not null;
        // The signature covers every line plus the request flags, for example
        // "p1/s/2/10.00;p2//1/5.00|1|DineIn||False|True". The existing count matters because the
        // joined line list does not show where server lines end and pending lines begin.
        var sig = string.Join(";", existing.Concat(added)
                      .Select(l => $"{l.ProductId}/{l.PortionId}/{l.Quantity}/{l.UnitPrice}"))
                  + $"|{existing.Count}|{type}|{coupon}|{staff}|{member}";
        // An identical input is not asked again while the last answer still stands.
        if (sig == _promoPreviewSignature) return;
        _promoPreviewSignature = sig;
        // Each request gets a higher version number, so an older response that arrives late is
        // ignored.
        var version = ++_promoPreviewVersion;
        // The task is stored and not awaited here; callers that need the result can await
        // PromotionPreviewTask.
        PromotionPreviewTask = PreviewPendingAsync(version, existing, added, type, coupon, staff, member);
    }

    private async System.Threading.Tasks.Task PreviewPendingAsync(
        int version, System.Collections.Generic.List<PromotionPreviewLine> existing,
        System.Collections.Generic.List<PromotionPreviewLine> added,
        OrderType type, string? coupon, bool staff, bool member)
    {
        try
        {
            var preview = await Ctx.Api.PreviewPromotionsAsync(new PromotionPreviewRequest
            {
                OrderType = type,
                CouponCode = coupon,
                Staff = staff,
                LoyaltyMember = member,
                // Gönderilmiş kısmı ve bekleyen yeni satırları sunucu aynı kural motorundan geçirir.
                Lines = existing.Concat(added).ToList()
            });
            // The result is applied only if no newer preview has started and Order still refers to
            // the same object as _order.
            if (version != _promoPreviewVersion || !ReferenceEquals(this.Order, _order)) return;
            // A successful answer clears the unavailable flag, so later previews are scheduled
            // again.
            _promoPreviewUnavailable = false;
            PendingPromotionDiscount = preview.TotalDiscount;
            // Yalnız toplamlar yenilenir.
            RecalcTotals();
        }
        catch (ApiException ex)
        {
            if (version != _promoPreviewVersion || !ReferenceEquals(this.Order, _order)) return;
            // Only a missing endpoint disables further previews. Other API errors drop the
            // discount to zero but allow the next preview to try again.
            _promoPreviewUnavailable = ex.IsEndpointMissing;
            // Uygulanamayan/geçersiz kod ön-gösterimde taşınmaz.
            PendingPromotionDiscount = 0m;
            RecalcTotals();
        }
        catch
        {
            // Ön-gösterim yalnız bilgi amaçlıdır; siparişi ve sepeti hatalandırmaz.
        }
    }

    /// <summary>
    /// Shows, on each product tile, the total quantity of that product across non-voided lines,
    /// both pending and server. For example, lines of 2 and 1.5 for the same product give 3.5.
    /// </summary>
    private void UpdateTileCounts()
    {
        // With no tiles there is nothing to update.
        if (_tiles.Count == 0) return;
        var counts = new System.Collections.Generic.Dictionary<System.Guid, decimal>();
        foreach (var l in Lines)
        {
            if (!l.IsVoided && l.ProductId != System.Guid.Empty)
                counts[l.ProductId] = counts.GetValueOrDefault(l.ProductId) + l.Quantity;
        }
        // Tiles whose product is absent from the order get 0, which clears counts left over from
        // earlier states.
        foreach (var (productId, tile) in _tiles)
            tile.InOrderQuantity = counts.GetValueOrDefault(productId);
    }

    /// <summary>
    /// Recalculates totals and raises change notifications for the derived order-state properties.
    /// Properties not listed here get no notification from this method.
    /// </summary>
    private void RefreshAll()
    {
        RecalcTotals();
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(HasOrder));
        OnPropertyChanged(nameof(IsEditable));
        OnPropertyChanged(nameof(IsDineIn));
        OnPropertyChanged(nameof(IsAwaitingFiscalReceipt));
        OnPropertyChanged(nameof(CanAddItems));
        OnPropertyChanged(nameof(CanDiscount));
        OnPropertyChanged(nameof(CanComp));
        OnPropertyChanged(nameof(CanUncompLine));
        OnPropertyChanged(nameof(CanRemoveLineDiscount));
        OnPropertyChanged(nameof(CanRemoveOrderDiscount));
        OnPropertyChanged(nameof(ServiceChargeMenuText));
        OnPropertyChanged(nameof(CanReprintKitchen));
        OnPropertyChanged(nameof(CanTransfer));
        OnPropertyChanged(nameof(CanTransferTable));
        OnPropertyChanged(nameof(CanVoid));
        OnPropertyChanged(nameof(CanPay));
        OnPropertyChanged(nameof(CanCancelOrder));
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(SelectedIsServer));
        OnPropertyChanged(nameof(CanEditSelectedQuantity));
        OnPropertyChanged(nameof(ShowOffline));
        OnPropertyChanged(nameof(ShowReadOnly));
    }

    /// <summary>Ödemesi alınmış ama fişi kesilmemiş adisyonda satır değişikliğini reddeder
    /// ve uyarı gösterir.</summary>
    private bool RejectAwaitingFiscal()
    {
        // Returns true when the change is blocked, so callers return straight after calling it.
        if (!IsAwaitingFiscalReceipt) return false;
        ShowToast("Bu adisyonun ödemesi alındı ama fişi kesilmedi. Önce fişi kesin ya da ödemeyi geri alın.");
        return true;
    }

    private void ShowToast(string message)
    {
        Toast = message;
        // Clearing is started without awaiting, so the toast stays visible while the caller
        // continues.
        _ = ClearToastAsync(message);
    }

    private async System.Threading.Tasks.Task ClearToastAsync(string message)
    {
        await System.Threading.Tasks.Task.Delay(2500);
        // Only the same message is cleared, so a newer toast is not cut short. If the same text is
        // shown again within 2.5 s, the first timer still clears it.
        if (Toast == message) Toast = null;
    }

    /// <summary>
    /// Bekleyen eklemeleri sunucuya gönderir (ilk satır siparişi açar). Kayıtlar tek uçuşta
    /// serileştirilir; her kayıt kendi IdempotencyToken'ıyla gider.
    /// </summary>
    internal async System.Threading.Tasks.Task<bool> SaveAsync(bool sendToKitchen)
    {
        // The gate lets one save run at a time. A second caller waits, then finds the already-sent
        // lines gone and sends only what is still pending.
        await _saveGate.WaitAsync();
        try { return await SaveCoreAsync(sendToKitchen); }
        finally { _saveGate.Release(); }
    }

    private async System.Threading.Tasks.Task<bool> SaveCoreAsync(bool sendToKitchen)
    {
        // Each pending line is paired with the request it had at this moment. These pairs decide
        // later what is removed locally.
        var sent = Lines.Where(l => l.IsPending)
            .Select(l => (Line: l, Request: l.Pending!)).ToList();
        var pending = sent.Select(s => s.Request).ToList();
        // Reset first so that a failed or empty save reports zero sent items.
        _lastSentCount = 0;
        // No order and nothing pending counts as success, but _order stays null; the payment
        // callers check for this.
        if (_order is null && pending.Count == 0) return true;

        // Mutfağa gönderirken bardak etiketi adı sorulur; iptal edilirse HİÇBİR satır gönderilmez.
        var (proceed, labelName) = sendToKitchen
            ? await AskCupLabelNameIfNeededAsync()
            : (true, (string?)null);
        // Cancelling the label prompt returns false, and no line is sent.
        if (!proceed) return false;

        // One token is created for this save and passed to whichever single request below is made.
        var idem = IdempotencyToken.New();

        var ok = await RunAsync(async ct =>
        {
            // Açık siparişte etiket önce kaydedilir.
            if (labelName is not null && _order is { } ordered)
            {
                // A null result leaves the current order unchanged.
                var updated = await TrySaveCupLabelNameAsync(ordered.Id, labelName, ct);
                if (updated is not null) _order = updated;
            }

            OrderDto response;
            // When no order exists, one request opens the order with the pending lines and a guest
            // count of 1. The label travels inside that request.
            if (_order is null)
            {
                var request = new OpenOrderRequest
                {
                    Type = _context.Type,
                    TableId = _context.TableId,
                    GuestCount = 1,
                    CustomerId = _context.CustomerId,
                    CustomerAddressId = _context.CustomerAddressId,
                    DeliveryAddress = _context.DeliveryAddress,
                    ChannelName = _context.ChannelName,
                    Lines = pending,
                    SendToKitchen = sendToKitchen,
                    OverrideReservation = _context.OverrideReservation,
                    CustomerLabelName = labelName
                };
                response = await SendOnceAsync(idem, t =>
                    Ctx.Api.OpenOrderAsync(request, _context.ApprovalPin, t, ct));
            }
            else if (pending.Count > 0)
            {
                // On an open order, the pending lines are added in a single request.
                var request = new AddLinesRequest { Lines = pending, SendToKitchen = sendToKitchen };
                var orderId = _order.Id;
                response = await SendOnceAsync(idem, t => Ctx.Api.AddLinesAsync(orderId, request, t, ct));
            }
            else if (sendToKitchen && _order.Lines.Any(l => l.Status == LineStatus.Added))
            {
                var orderId = _order.Id;
                // Gönderilmemiş adet çağrıdan önce hesaplanır.
                var unsent = _order.Lines.Where(l => l.Status == LineStatus.Added).Sum(l => l.Quantity);
                response = await SendOnceAsync(idem, t => Ctx.Api.SendToKitchenAsync(orderId, t, ct));
                _lastSentCount = (int)System.Math.Ceiling(unsent);
            }
            else return;

            // Gönderilen kalem yerelden düşülür; gönderim sırasında artırılmış satırda
            // yalnız gönderilen adet düşülür.
            foreach (var (line, request) in sent)
            {
                // If a line was increased during the call (sent 2, now 3), it stays with the
                // difference of 1. Otherwise it is removed; removing a line already deleted during
                // the call has no effect.
                if (Lines.Contains(line) && line.Pending is { } current && current.Quantity > request.Quantity)
                    line.Quantity = current.Quantity - request.Quantity;
                else
                    Lines.Remove(line);
            }
            if (pending.Count > 0)
                _lastSentCount = (int)System.Math.Ceiling(pending.Sum(p => p.Quantity));
            // Undo entries refer to local lines that have just been sent, so the undo history is
            // cleared.
            ClearUndo();

            // Captured before ApplyOrder, so it tells whether this save opened the order.
            var goneToTable = _order is null;
            ApplyOrder(response);
            // A toast is shown when LastWasReplayed is set after the request.
            if (LastWasReplayed) ShowToast(Strings.Net_Replayed);

            if (goneToTable)
            {
                // Yeni açılan siparişte rezervasyon akışı işlenir; sonuç dönerse uygulanır.
                var afterBook = await ReservationFlows.AfterTableOpenedAsync(Ctx.Api, Ctx.Dialogs, response, ct);
                if (afterBook is not null) ApplyOrder(afterBook);
            }
        });

        // Etiket adı kaydın sonucuyla birlikte hatırlanır.
        if (labelName is not null) RememberCupLabelName(labelName, ok);

        return ok;
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task SendToKitchenAsync()
    {
        if (!CanSendItems) return;
        // Without a table name, the title shows the order type and order number.
        var title = _order is { } order ? $"{order.TableName ?? DisplayNames.Of(order.Type)} · #{order.OrderNo}" : Title;
        // Lists pending lines and server lines not yet sent to the kitchen. Pending modifiers
        // count 1 each.
        var lines = Lines.Where(l => l.IsPending || l.Status == LineStatus.Added)
            .Select(l => new KitchenTicketPreview.Line(
                l.Name, l.Portion?.Name,
                l.IsPending ? l.Quantity : l.Server!.Quantity,
                l.IsPending ? ModifierText.Format(l.Modifiers.Select(m => (m.Name, m.Kind, 1m))) : ModifierText.Format(l.Server!.Modifiers),
                l.IsPending ? l.Pending!.Note : l.Server!.Note,
                l.IsPending ? l.Pending!.GuestNo : l.Server!.GuestNo)).ToList();
        // Nothing unsent means no dialog and no save.
        if (lines.Count == 0) return;
        // With no tablet devices, lines are sent without the preview confirmation.
        if (System.Windows.Input.Tablet.TabletDevices.Count == 0)
        {
            await SaveAsync(true);
            return;
        }
        if (await Ctx.Dialogs.ConfirmAsync(Strings.Order_KitchenPreview,
                KitchenTicketPreview.Build(title, _order?.WaiterName ?? Ctx.Session.User?.Name, lines, 42),
                Strings.Order_Send, Strings.Common_Cancel))
            await SaveAsync(true);
    }

    /// <summary>Fiş Kes: ödeme komutuyla aynıdır; ödeme alınır ve fiş sunucuda kesilir.</summary>
    [RelayCommand] private System.Threading.Tasks.Task CutFiscalReceiptAsync() => PayAsync();

    [RelayCommand]
    private async System.Threading.Tasks.Task PayAsync()
    {
        if (!CanPay) return;
        // The save also sends lines to the kitchen. A failed save, or one that left no order,
        // stops the payment.
        if (!await SaveAsync(sendToKitchen: true) || _order is null) return;
        // Tüm satırları iptal edilmiş sipariş ödemeye gitmeden kapatılır.
        if (await CloseIfFullyVoidedAsync()) return;

        // Payment waits until the time charge is stopped; a false result stops the flow.
        if (!await EnsureTimeChargeStoppedAsync()) return;

        await Ctx.Navigator.ToPaymentAsync(_order.Id, _context.QuickSale);
    }

    /// <summary>Tüm satırları iptal edilmiş ve geçerli ödemesi olmayan siparişi kapatır ve
    /// sipariş sonrası ekrana döner. Sipariş kapatılmaya aday değilse false döner.</summary>
    private async System.Threading.Tasks.Task<bool> CloseIfFullyVoidedAsync()
    {
        var fresh = _order;
        // A candidate needs at least one line, every line voided and no valid payment. An empty
        // order returns false and goes on to payment.
        if (fresh is null || fresh.Lines.Count == 0
            || fresh.Lines.Any(l => l.Status != LineStatus.Voided)
            || fresh.Payments.Any(p => !p.IsVoided)) return false;

        var orderId = fresh.Id;
        // When the close call fails, true is still returned, so the caller does not move to
        // payment.
        if (!await RunAsync(async ct =>
        {
            var closed = (await Ctx.Api.CloseOrderWithJobAsync(orderId, null, ct)).Order;
            // A null order in the close result leaves the local order as it is.
            if (closed is not null) ApplyOrder(closed);
        })) return true;

        ShowToast(Strings.Order_ClosedAllVoided);
        await LeaveFinishedOrderAsync();
        return true;
    }

    [RelayCommand]
    private System.Threading.Tasks.Task PayCashExactAsync() => QuickPayAsync(PaymentType.Cash);

    [RelayCommand]
    private System.Threading.Tasks.Task PayCardAsync() => QuickPayAsync(PaymentType.CreditCard);

    private async System.Threading.Tasks.Task QuickPayAsync(PaymentType type)
    {
        if (!CanPay) return;
        // An empty order is rejected with a toast before any save.
        if (_order is null && !HasPending)
        {
            ShowToast(Strings.Order_Empty);
            return;
        }
        if (!await SaveAsync(sendToKitchen: true) || _order is null) return;
        // Same steps as PayAsync: save, close if fully voided, stop the time charge, then open
        // payment.
        if (await CloseIfFullyVoidedAsync()) return;

        if (!await EnsureTimeChargeStoppedAsync()) return;

        await Ctx.Navigator.ToPaymentAsync(_order.Id, _context.QuickSale);
        // The payment type is passed on only when navigation has really landed on the payment
        // page.
        if (Ctx.Navigator.CurrentPage is PaymentViewModel payment)
            await payment.QuickPayAsync(type);
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task PrintBillAsync()
    {
        // Closes the More menu before the action runs.
        IsMoreOpen = false;
        // Unsent lines are saved and sent to the kitchen before the bill is requested.
        if (!await SaveAsync(sendToKitchen: true) || _order is null) return;
        if (!await RunAsync(async ct =>
        {
            ApplyOrder(await Ctx.Api.RequestBillAsync(_order.Id, true, ct));
        })) return;
        ShowToast(Strings.Order_BillPrinted);
        // Dine-in returns to the floor plan after the bill; other order types stay on the order.
        if (_order.Type == OrderType.DineIn)
            await Ctx.Navigator.ToFloorAsync();
    }

    // Kapanan siparişten sonra sipariş tipine uygun ekrana dönülür.
    private System.Threading.Tasks.Task LeaveFinishedOrderAsync() =>
        AfterOrderNavigation.ToAfterOrderAsync(Ctx.Navigator, Ctx.Session, _order?.Type ?? _context.Type, _context.QuickSale);

    [RelayCommand]
    private void ToggleMore() => IsMoreOpen = !IsMoreOpen;
    /// <summary>Henüz mutfağa gönderilmemiş satırlardan gidecek fişi üretir.</summary>
    internal string BuildKitchenPreview()
    {
        // Pending lines use local names and modifiers. Server lines use the server's product data.
        var lines = new List<KitchenTicketPreview.Line>();
        // Yalnız bekleyen yerel satırlar ve sunucuda mutfağa gitmemiş satırlar gösterilir.
        foreach (var line in Lines.Where(l => l.IsPending || l.Status == LineStatus.Added))
        {
            // A non-pending line without server data is skipped.
            if (line.IsPending)
                lines.Add(new(line.Name, line.Portion?.Name, line.Quantity,
                    ModifierText.Format(line.Modifiers.Select(m => (m.Name, m.Kind, 1m))),
                    line.Pending!.Note, line.Pending!.GuestNo));
            else if (line.Server is { } server)
                lines.Add(new(server.ProductName, server.PortionName, server.Quantity,
                    ModifierText.Format(server.Modifiers), server.Note, server.GuestNo));
        }
        // An empty result means there is nothing to send; ShowKitchenPreviewAsync shows a separate
        // message in that case.
        if (lines.Count == 0) return string.Empty;
        // Masa adı yoksa başlıkta sipariş tipi kalır.
        var title = _order is not null
            ? $"{_order.TableName ?? DisplayNames.Of(_order.Type)} · #{_order.OrderNo}"
            : Title;
        return KitchenTicketPreview.Build(title, _order?.WaiterName ?? Ctx.Session.User?.Name, lines, 42);
    }

    [RelayCommand]
    private System.Threading.Tasks.Task ShowKitchenPreviewAsync()
    {
        IsMoreOpen = false;
        // The text is built from the current lines each time the preview is opened.
        var text = BuildKitchenPreview();
        return Ctx.Dialogs.ShowPreviewAsync(
            Strings.Order_KitchenPreview,
            text.Length == 0 ? Strings.Order_KitchenPreviewEmpty : text);
    }

    /// <summary>
    /// Reloads from the server only when an order is open.
    /// </summary>
    [RelayCommand]
    private System.Threading.Tasks.Task RefreshAsync() => _order is { } order ? ReloadAsync(order.Id) : System.Threading.Tasks.Task.CompletedTask;

    [RelayCommand]
    private async System.Threading.Tasks.Task IncreaseAsync()
    {
        var line = SelectedLine;
        // With no selection, the last item is repeated instead.
        if (line is null) { RepeatLast(); return; }
        if (RejectAwaitingFiscal()) return;
        if (line.IsVoided || !CanAddItems) return;
        // Sold-out products are not increased.
        if (_menu.IsSoldOut(line.ProductId))
        {
            ShowToast("Tükendi. Satışa açmak için basılı tutun.");
            return;
        }
        // A pending line changes locally and can be undone.
        if (line.IsPending)
        {
            PushUndo(string.Format("{0} adedi değişti", line.Name));
            line.Quantity += 1;
            RecalcTotals();
        }
        else
        {
            if (RejectAwaitingFiscal()) return;
            // A server line not yet sent to the kitchen has its quantity raised on the server.
            if (line.Status == LineStatus.Added && _order is not null)
            {
                // Mutfağa henüz gitmemiş sunucu satırının adedi sunucuda güncellenir.
                await RunAsync(async ct =>
                {
                    ApplyOrder(await Ctx.Api.UpdateLineAsync(_order.Id, line.LineId!.Value,
                        new UpdateLineRequest { Quantity = line.Quantity + 1 }, ct));
                });
                return;
            }
            // A line already sent to the kitchen is left unchanged. A new pending line of 1 is
            // added with the same portion, modifiers, note and guest number.
            var menu = _menu.Current;
            var product = line.Server!;
            var catalog = menu?.Product(product.ProductId);
            // If the menu or product is no longer available, nothing is added.
            if (menu is null || catalog is null) return;
            AddPending(new AddLineRequest
            {
                ProductId = catalog.Id,
                PortionId = product.PortionId,
                Quantity = 1,
                ModifierIds = product.Modifiers.Select(m => m.ModifierId).ToList(),
                Note = product.Note,
                GuestNo = product.GuestNo
            }, catalog, menu);
        }
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task DecreaseAsync()
    {
        // Decrease does nothing when no line is selected.
        var line = SelectedLine;
        if (line is null) return;
        if (line.IsPending)
        {
            // The undo text depends on whether the line is reduced or removed.
            PushUndo(line.Quantity > 1 ? string.Format("{0} adedi değişti", line.Name) : string.Format("{0} çıkarıldı", line.Name));
            // At quantity 1 the pending line is removed, and the last pending line becomes the
            // selection.
            if (line.Quantity > 1) line.Quantity--;
            else
            {
                Lines.Remove(line);
                Select(Lines.LastOrDefault(l => l.IsPending));
            }
            RecalcTotals();
        }
        else if (line.Status == LineStatus.Added && _order is not null)
        {
            // An unsent server line is reduced on the server. At quantity 1 it is voided instead.
            if (line.Quantity > 1)
            {
                // Mutfağa henüz gitmemiş sunucu satırının adedi sunucuda güncellenir.
                await RunAsync(async ct =>
                {
                    ApplyOrder(await Ctx.Api.UpdateLineAsync(_order.Id, line.LineId!.Value,
                        new UpdateLineRequest { Quantity = line.Quantity - 1 }, ct));
                });
            }
            else await VoidLineAsync();
        }
        else
        {
            // Lines already sent to the kitchen can only be voided, not reduced.
            ShowToast(Strings.Order_UseVoidForSent);
        }
    }
}
