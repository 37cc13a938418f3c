using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.CustomerDisplay;
using Galvotec.Pos.Desktop.ViewModels.Dialogs;
using Galvotec.Pos.Desktop.Domain;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Galvotec.Pos.Desktop.ViewModels;

public sealed partial class OrderViewModel
{
    /// <summary>
    /// Entry for taps on a product tile. All checks run before any dialog, so a blocked add never
    /// opens a dialog and never records an undo step.
    /// </summary>
    private async Task AddProductCoreAsync(ProductDto product, int quantity = 1)
    {
        product = PricedForThisOrder(product);
        var menu = _menu.Current;
        if (RejectAwaitingFiscal()) return;
        if (menu is null || !CanAddItems) return;
        if (RejectSoldOut(product)) return;

        AddLineRequest request;
        if (menu.NeedsOptions(product))
        {
            var picked = await Ctx.Dialogs.PickProductOptionsAsync(product, menu,
                new(quantity, _memory?.LastChoice(product.Id)));
            if (picked is null) return;
            request = picked;
        }
        else if (product.IsWeighed)
        {
            // The weight is typed in kilograms.
            var grams = await Ctx.Dialogs.AskWeightAsync(
                $"{product.Name} — kaç kg?",
                null,
                $"Kilogram olarak yazın (ör. 0,750). Kg fiyatı {Money.Format(product.Price, "TRY")}.");
            // A cancelled or non-positive entry adds nothing and leaves no undo step.
            if (grams is null or <= 0) return;
            request = WeighedRequest(product, grams.Value);
        }
        else
        {
            request = new AddLineRequest
            {
                ProductId = product.Id,
                Quantity = quantity,
                PortionId = product.Portions.OrderBy(p => p.SortOrder).FirstOrDefault()?.Id,
            };
        }
        AddPending(request, product, menu);
    }

    /// <summary>
    /// Weight is rounded to three decimals (grams) and capped at 9999. For example 0.7505 becomes
    /// 0.751 and 12000 becomes 9999.
    /// </summary>
    private static AddLineRequest WeighedRequest(ProductDto product, decimal kg) => new()
    {
        ProductId = product.Id,
        Quantity = Math.Min(Math.Round(kg, 3, MidpointRounding.AwayFromZero), 9999m),
        PortionId = product.Portions.OrderBy(p => p.SortOrder).FirstOrDefault()?.Id,
    };

    /// <summary>
    /// Adds a weighed product whose weight is already known.
    /// </summary>
    internal void AddWeighedLine(ProductDto product, decimal kg)
    {
        var menu = _menu.Current;
        if (RejectAwaitingFiscal()) return;
        if (menu is null || !CanAddItems) return;
        if (RejectSoldOut(product)) return;
        AddPending(WeighedRequest(product, kg), product, menu);
    }

    internal void AddPending(AddLineRequest request, ProductDto product, MenuIndex menu)
    {
        product = PricedForThisOrder(product);
        // Channel pricing is always the server's job.
        request = request with { UseChannelPrice = true };

        // A line without a guest joins the current guest; an explicit GuestNo is kept.
        if (request.GuestNo is null && CurrentGuest is > 0)
            request = request with { GuestNo = CurrentGuest };

        // The snapshot is taken before the line list changes, so undo restores the state from
        // before this addition. A quantity of 1 shows only the name; 2.5 shows as "2.5 × name".
        PushUndo($"{(request.Quantity == 1 ? product.Name : $"{request.Quantity:0.###} × {product.Name}")} eklendi");

        // An addition that can merge with an existing line does; weighed lines never merge.
        var merge = product.IsWeighed ? null : Lines.FirstOrDefault(l => l.CanMergeWith(request));
        if (merge is not null)
        {
            // The merged request's options match this line, so only the quantity changes.
            merge.Quantity += request.Quantity;
            Select(merge);
        }
        else
        {
            var line = CreatePendingLine(request, product, menu);
            Lines.Add(line);
            Select(line);
        }
        // Stored with quantity 1 so that RepeatLast applies the current multiplier instead of the
        // previous amount.
        _lastAdded = (request with { Quantity = 1 }, product);

        // Options are remembered only for products that need them. This choice is offered as the
        // default in the options dialog the next time.
        _memory?.RecordAdd(product.Id, request.Quantity,
            menu.NeedsOptions(product) ? new ProductChoice(request.PortionId, request.ModifierIds ?? []) : null);
        RecalcTotals();
    }

    private static OrderLineViewModel CreatePendingLine(AddLineRequest request, ProductDto product, MenuIndex menu)
    {
        var pid = request.PortionId;
        var portion = pid is null ? null : product.Portions.FirstOrDefault(p => p.Id == pid.Value);
        var modifiers = (request.ModifierIds ?? [])
            .Select(id => menu.GroupsOf(product).SelectMany(g => g.Modifiers).FirstOrDefault(m => m.Id == id))
            .Where(m => m is not null).Cast<ModifierDto>().ToList();
        return OrderLineViewModel.FromPending(request, product, portion, modifiers);
    }

    /// <summary>
    /// Adds the last added product again with the same options and the current multiplier.
    /// </summary>
    [RelayCommand]
    private void RepeatLast()
    {
        var menu = _menu.Current;
        if (RejectAwaitingFiscal()) return;
        // Nothing happens if no product has been added yet.
        if (_lastAdded is not var (request, product) || menu is null || !CanAddItems) return;
        if (RejectSoldOut(product)) return;

        // A weighed product is weighed again rather than repeated with the last mass.
        if (product.IsWeighed)
        {
            // The weight dialog runs without being awaited; the command returns at once.
            _ = AddProductCoreAsync(product);
            return;
        }

        AddPending(request with { Quantity = TakeMultiplier() }, product, menu);
    }

    private void Select(OrderLineViewModel? line) => SelectedLine = line;

    /// <summary>
    /// Tapping the selected line again deselects it.
    /// </summary>
    [RelayCommand]
    private void SelectLine(OrderLineViewModel line) => Select(ReferenceEquals(line, SelectedLine) ? null : line);

    /// <summary>
    /// Sets the quantity for the next added product; a click while one is set clears it.
    /// </summary>
    [RelayCommand]
    private async Task PickMultiplierAsync()
    {
        // The multiplier button works as a toggle. When a multiplier is set, a tap resets it to 1
        // without asking.
        if (HasMultiplier) { Multiplier = 1; return; }
        var quantity = await Ctx.Dialogs.AskAmountAsync(
            "Kaç adet eklensin?", null, false,
            "Sonraki ürün bu adetle eklenir (klavyede 3 * ya da 3 yazıp ürüne dokunun)");
        if (quantity is not null)
            Multiplier = (int)Math.Clamp(quantity.Value, 1, 99);
    }

    [RelayCommand]
    private async Task PickCurrentGuestAsync()
    {
        var picked = await Ctx.Dialogs.AskGuestAsync("Sonraki ürünler hangi kişiye?", CurrentGuest);
        if (picked is null) return;                       // cancelled
        CurrentGuest = picked is 0 ? null : picked;       // 0 = back to whole-table mode
    }

    /// <summary>
    /// Records an undo step: its description, the exact pending lines before the change and
    /// where the selection was among them.
    /// </summary>
    private void PushUndo(string description)
    {
        var produced = Lines
            .Where(l => l.IsPending && l.Product is not null)
            .Select(l => new PendingSnapshot(l.Pending!, l.Product!, l.Portion, l.Modifiers))
            .ToList();
        // The selection is stored as an index among pending lines, because undo rebuilds those
        // lines as new objects. -1 means nothing was selected or a server line was selected.
        int selection = SelectedLine is { IsPending: true } selected
            ? Lines.Where(l => l.IsPending).ToList().IndexOf(selected)
            : -1;

        _undo.Add(new UndoEntry(description, produced, selection));
        // Only the newest UndoDepth steps are kept; the oldest is dropped first.
        if (_undo.Count > UndoDepth)
            _undo.RemoveAt(0);
        UndoText = $"Geri al: {description}";
    }

    private void ClearUndo()
    {
        _undo.Clear();
        UndoText = null;
    }

    [RelayCommand]
    private void Undo()
    {
        if (_undo.Count == 0 || !IsEditable)
            return;

        var step = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);

        // Undo replaces every pending line with the snapshot. Lines already on the server are
        // never touched.
        foreach (var line in Lines.Where(l => l.IsPending).ToList())
            Lines.Remove(line);

        var restored = step.Lines
            .Select(s => OrderLineViewModel.FromPending(s.Request, s.Product, s.Portion, s.Modifiers))
            .ToList();
        foreach (var line in restored)
            Lines.Add(line);

        // An index that no longer fits the restored lines leaves nothing selected.
        Select(step.SelectedIndex >= 0 && step.SelectedIndex < restored.Count ? restored[step.SelectedIndex] : null);

        // The button now offers the step below the one just undone.
        UndoText = _undo.Count == 0 ? null : $"Geri al: {_undo[^1].Description}";
        RecalcTotals();
        ShowToast($"Geri alındı: {step.Description}");
    }

    /// <summary>Applies a server order object while keeping pending (unsent) lines in place.</summary>
    internal void ApplyOrder(OrderDto order, bool external = false)
    {
        _order = order;
        CheckDeliveryTicket(order);

        // Pending lines are captured before the list is cleared. They are added back after the
        // server lines, so unsent items always stay at the bottom.
        var pending = Lines.Where(l => l.IsPending).ToList();
        var selectedId = SelectedLine?.LineId;
        var selectedPending = SelectedLine is { IsPending: true } p ? p : null;

        Lines.Clear();
        foreach (var dto in order.Lines.OrderBy(l => l.AddedAt))
        {
            var line = OrderLineViewModel.FromServer(dto);
            // A weighed product's quantity is kilograms; the catalog says which products are weighed.
            line.IsWeighed = _menu.Current?.Product(dto.ProductId)?.IsWeighed == true;
            Lines.Add(line);
        }
        foreach (var line in pending)
            Lines.Add(line);

        // A selected server line is found again by its id. Otherwise the selected pending line is
        // kept, falling back to the last pending line.
        Select(selectedId is { } sid
            ? Lines.FirstOrDefault(l => l.LineId == sid)
            : selectedPending ?? pending.LastOrDefault());

        WaiterName = order.WaiterName;
        CustomerText = order.CustomerName is null ? order.DeliveryAddress
            : order.CustomerName + (order.DeliveryAddress is null ? "" : " · " + order.DeliveryAddress);
        OnPropertyChanged(nameof(CustomerLabelText));
        OnPropertyChanged(nameof(OrderNote));

        RefreshPendingDeposit(order, external);
        RefreshAll();
        RefreshTimeCharge();
        ApplyPromotionBadges();
        if (!_suppressPromotionReload)
            PromotionsLoadTask = LoadPromotionsAsync(order.Id);
    }

    private void RecalcTotals()
    {
        var pending = Lines.Where(l => l.IsPending).ToList();
        PendingCount = pending.Count;
        PendingQuantity = pending.Sum(l => l.Quantity);
        PendingTotal = Money.Round(pending.Sum(l => l.Total));

        // The pending promotion discount never exceeds the pending total.
        var pendingPromotion = pending.Count == 0 ? 0m : Math.Min(PendingPromotionDiscount, PendingTotal);
        var pendingAdjustments = SalesMath.PendingAdjustments(
            PendingTotal - pendingPromotion, _order?.Discount, _order?.ServiceChargePercent);
        var pendingDiscount = pendingAdjustments.Item1;
        _pendingServiceCharge = pendingAdjustments.Item2;
        var finalTotal = PendingTotal - pendingPromotion - pendingDiscount + _pendingServiceCharge;

        Subtotal = (_order?.Subtotal ?? 0) + PendingTotal;
        DiscountAmount = (_order?.DiscountAmount ?? 0) + pendingPromotion + pendingDiscount;
        Total = (_order?.TotalAmount ?? 0) + finalTotal;
        // What the server's payments add up to.
        Paid = _order?.PaidAmount ?? 0;
        Balance = (_order?.Balance ?? 0) + finalTotal;
        UpdatePendingDeposit();

        // KDV: each pending line is scaled by the ratio of the final pending total to the list total.
        var factor = PendingTotal <= 0 ? 1m : finalTotal / PendingTotal;
        TaxTotal = SalesMath.TaxTotal(_order?.TaxBreakdown,
            pending.Select(l => (Money.Round(l.Total * factor), l.TaxRatePercent)));

        SchedulePendingPromotionPreview(pending);

        // The first pending line carries the "not sent to the kitchen" header with the pending quantity.
        for (var i = 0; i < pending.Count; i++)
            pending[i].PendingHeader = i == 0
                ? $"Mutfağa gönderilmedi · {PendingQuantity.ToString("0.###", Money.Turkish)}" : null;
        // Server lines never carry the pending header, even if they carried it while still
        // pending.
        foreach (var line in Lines.Where(l => !l.IsPending))
            line.PendingHeader = null;

        UpdateTileCounts();
        PublishToCustomerDisplay();
        OnPropertyChanged(nameof(HasPending));
        OnPropertyChanged(nameof(HasDiscountOnOrder));
        OnPropertyChanged(nameof(HasPaid));
    }

    /// <summary>
    /// Shows the order being built on the customer display while this page is on screen.
    /// A late publish for an older screen version or another order is dropped.
    /// </summary>
    private void PublishToCustomerDisplay(int? since = null, Guid? orderId = null)
    {
        if (_display is not { } display || !_onScreen || PageToken.IsCancellationRequested) return;
        // A publish tied to an older screen version or a different order is dropped.
        if (since is { } s && s != _screenVersion) return;
        if (orderId is { } id && id != _order?.Id) return;
        // With no order and no lines, an open thank-you screen is left as it is instead of being
        // replaced by an empty ticket.
        if (_order is null && Lines.Count == 0 && display.Current.Mode == CustomerDisplayMode.Thanks) return;

        // Complimentary lines are shown with a zero total.
        var lines = Lines.Where(l => !l.IsVoided).Select(l => new CustomerDisplayLine(
            l.Name, l.Detail, l.Quantity, l.IsComp ? 0m : l.Total, l.IsComp, l.IsWeighed,
            l.Server?.TimeCharge is not null));

        var deposit = _order?.Payments.Where(p => p.IsDeposit && !p.IsVoided).Sum(p => p.Amount) ?? 0m;
        var totals = new CustomerDisplayTotals(
            Subtotal, DiscountAmount,
            (_order?.ServiceChargeAmount ?? 0m) + _pendingServiceCharge,
            deposit + PendingDeposit,
            // Deposits are shown on their own, so the paid amount leaves them out.
            Math.Max(0m, Paid - deposit), AmountDue);
        var heading = CustomerDisplayFeed.Heading(
            _order?.Type ?? _context.Type, _order?.TableName ?? _context.TableName,
            _order?.CustomerName ?? _context.CustomerName);
        var pendingPromotion = PendingCount == 0 ? 0m : Math.Min(PendingPromotionDiscount, PendingTotal);
        var promotionDiscount = (Promotions?.TotalDiscount ?? 0m) + pendingPromotion;

        display.ShowOrder(lines, Total, promotionDiscount, totals, heading);
    }

    /// <summary>An order's deposit key: its id and the sum of its live deposit payments.</summary>
    internal static (Guid Id, decimal DepositPaid) DepositKeyOf(OrderDto order)
        => (order.Id, order.Payments.Where(p => p.IsDeposit && !p.IsVoided).Sum(p => p.Amount));

    /// <summary>
    /// Remembered per order and only looked up again when the id or the deposit amount changes,
    /// or when an external change reaches the order the deposit is linked to.
    /// </summary>
    private void RefreshPendingDeposit(OrderDto order, bool external = false)
    {
        // A quick sale never carries a deposit.
        if (IsQuickSale)
        {
            _depositKey = null;
            _depositRemaining = 0;
            _depositLinkedOrder = null;
            return;
        }

        var key = DepositKeyOf(order);
        var externalChange = external && _depositLinkedOrder == order.Id;
        // The same order and deposit sum with no external change reuses the remembered result
        // without another lookup.
        if (_depositKey is { } seen && seen == key && !externalChange) return;

        // A new key forgets the remaining amount until the lookup below answers.
        if (_depositKey != key)
            _depositRemaining = 0;
        _depositKey = key;

        // An external change on the linked order drops the cached lookup.
        if (externalChange)
            CustomerDisplayDeposit.Invalidate(order.Id);

        // The answer is checked against the key and the screen version before it is used.
        PendingDepositTask = LoadPendingDepositAsync(order, key, _screenVersion);
    }

    private async Task LoadPendingDepositAsync(OrderDto order, (Guid Id, decimal DepositPaid) key, int screen)
    {
        var lookup = await CustomerDisplayDeposit.LookupAsync(Ctx.Api, order, PageToken);
        // A reply for an older key or an older screen is ignored, so a slow lookup cannot
        // overwrite a newer one.
        if (_depositKey != key || screen != _screenVersion) return;

        _depositLinkedOrder = lookup.Linked ? order.Id : null;
        // An unchanged amount needs no republish.
        if (lookup.Remaining == _depositRemaining) return;

        _depositRemaining = lookup.Remaining;
        UpdatePendingDeposit();
        // Passing the screen and order lets the publish drop itself if the page moved on
        // meanwhile.
        PublishToCustomerDisplay(screen, order.Id);
    }

    private void UpdatePendingDeposit()
        => PendingDeposit = DepositMath.PendingOnBill(_depositRemaining, Balance);

}
