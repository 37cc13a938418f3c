/*
 * Partial of the order screen's view model that holds its order, totals, deposit, promotion,
 * time-charge and customer-display state, and adds commands for ticket reprints, discount and comp
 * removal, and the service charge. Commands that change the order pass the order id to an API call
 * inside RunAsync, and the protected ones go through Ctx.Approvals so the call receives a PIN.
 * Only a completed approval with a non-null order is applied through ApplyOrder. Product sold-out
 * state comes from the menu service and is pushed to the product tiles when availability changes.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Services.CustomerDisplay;
using Galvotec.Pos.Desktop.Services.Realtime;
using Galvotec.Pos.Printing;

namespace Galvotec.Pos.Desktop.ViewModels;

public sealed partial class OrderViewModel : PageViewModel, ITextInputTarget
{
    internal const int FavoritesMin = 3;
    internal const int FavoritesMax = 16;
    // Son 30 işlemi tutar.
    internal const int UndoDepth = 30;

    private readonly IMenuService _menu;
    private readonly IRealtimeService _realtime;
    private readonly IDeviceCredentialStore _device;
    private readonly ISalesMemory _memory;

    private OrderDto? _order;
    private bool _reloadQueued;

    private (AddLineRequest Request, ProductDto? Product)? _lastAdded;

    private int _lastSentCount;

    [ObservableProperty]
    private bool _promotionsExpanded;

    private bool _suppressPromotionReload;

    [ObservableProperty] private CategoryTileViewModel? _selectedCategory;
    /// <summary>
    /// Changing the selected line also raises the change events of the properties that depend on
    /// it, so the buttons bound to them refresh.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection),
        nameof(SelectedIsServer), nameof(CanEditSelectedQuantity))]
    [NotifyPropertyChangedFor(nameof(CanUncompLine), nameof(CanRemoveLineDiscount))]
    private OrderLineViewModel? _selectedLine;
    [ObservableProperty] private decimal _subtotal;
    [ObservableProperty] private decimal _discountAmount;
    [ObservableProperty] private decimal _total;
    [ObservableProperty] private decimal _paid;
    /// <summary>
    /// Balance and PendingDeposit both feed AmountDue and the pay amount, so a change to either one
    /// raises those properties.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AmountDue), nameof(PayAmount), nameof(PayAmountText))]
    private decimal _balance;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AmountDue), nameof(PayAmount), nameof(PayAmountText),
        nameof(HasPendingDeposit))]
    private decimal _pendingDeposit;

    [ObservableProperty] private decimal _taxTotal;
    [ObservableProperty] private decimal _pendingTotal;
    [ObservableProperty] private decimal _pendingPromotionDiscount;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SendText))]
    private int _pendingCount;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SendText))]
    private decimal _pendingQuantity;
    [ObservableProperty] private string _waiterName = "—";
    [ObservableProperty] private string _customerText = "Genel adisyon";
    [ObservableProperty] private string? _toast;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasCurrentGuest), nameof(CurrentGuestText))]
    private int? _currentGuest;
    [ObservableProperty] private bool _isMoreOpen;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanUndo))] private string _undoText = "";

    private readonly ICustomerDisplayFeed _display;
    private bool _onScreen;
    private int _screenVersion;
    private readonly IProductPhotoCache _photos;

    private readonly ISettingsStore _settings;
    private decimal _pendingServiceCharge;
    private decimal _depositRemaining;
    private (Guid SessionId, decimal Remaining)? _depositKey;
    private Guid? _depositLinkedOrder;
    private int _promoPreviewVersion;
    private string? _promoPreviewSignature;
    private bool _promoPreviewUnavailable;
    private bool _cupLabelNameAsked;
    private string? _cupLabelPendingName;
    private bool _quantityTyped;

    [ObservableProperty]
    private bool _deliveryTicketStale;
    private DispatcherTimer? _timeChargeTimer;
    private bool _rentAvailable;
    [ObservableProperty]
    private string _timeChargeText = "";
    [ObservableProperty]
    private string _timeChargeNextText = "";
    private Guid? _areaTimeChargeTableId;

    /// <summary>
    /// The property pattern is false when no line is selected, so the command stays disabled
    /// without a null check.
    /// </summary>
    public bool CanUncompLine =>
        CanComp && SelectedLine is { IsComp: true, IsVoided: false };

    public bool CanRemoveLineDiscount =>
        CanDiscount && SelectedLine is { HasDiscount: true, IsVoided: false };

    public bool CanRemoveOrderDiscount => CanDiscount && _order?.Discount != null;

    /// <summary>
    /// The format "0.##" drops trailing zeros, so a percent of 10.00 shows as 10. A null or zero
    /// percent falls back to the plain label.
    /// </summary>
    public string ServiceChargeMenuText =>
        _order?.ServiceChargePercent is { } percent && percent > 0m
            ? $"Servis ücreti (%{percent.ToString("0.##", Money.Turkish)})"
            : "Servis ücreti";

    /// <summary>
    /// True only if the user may create orders and at least one non-voided line has already been
    /// sent, so there is something to reprint.
    /// </summary>
    public bool CanReprintKitchen =>
        Ctx.Session.Has(Permission.OrderCreate)
        && _order != null
        && _order.Lines.Any(l => l.SentAt.HasValue && l.Status != LineStatus.Voided);

    [RelayCommand]
    private async Task ReprintKitchenAsync()
    {
        // The menu closes before the guard runs, so it also closes when the command does nothing.
        IsMoreOpen = false;
        if (!CanReprintKitchen || _order == null) return;
        // The id is captured before the async call, so the request targets the order that was open
        // when the command started, even if _order is replaced meanwhile.
        var id = _order.Id;
        // The toast appears only when RunAsync returns true.
        if (await RunAsync(async ct =>
        {
            await Ctx.Api.ReprintKitchenTicketsAsync(id, ct);
        }))
            ShowToast("Mutfak fişi yeniden gönderildi.");
    }

    /// <summary>
    /// Non-delivery orders clear the flag at once. Delivery orders start the server check and keep
    /// its task in DeliveryTicketCheckTask.
    /// </summary>
    private void CheckDeliveryTicket(OrderDto order)
    {
        if (order.Type != OrderType.Delivery)
        {
            DeliveryTicketStale = false;
            return;
        }
        DeliveryTicketCheckTask = RefreshDeliveryTicketStaleAsync(order.Id);
    }

    [RelayCommand]
    private async Task ReprintDeliveryTicketAsync()
    {
        if (_order == null) { return; }
        var id = _order.Id;
        if (await RunAsync(async ct =>
        {
            await Ctx.Api.ReprintDeliveryTicketAsync(id, ct);
        }))
        {
            // A successful reprint means the printed ticket matches the order again.
            DeliveryTicketStale = false;
            ShowToast("Paket fişi yeniden basıldı.");
        }
    }

    [RelayCommand]
    private async Task UncompAsync()
    {
        // CanUncompLine already requires a selected line, which makes the null-forgiving access on
        // the next line hold.
        if (RejectAwaitingFiscal() || !CanUncompLine || _order == null) { return; }
        var line = SelectedLine!;
        // A line without an id is skipped.
        if (line.LineId is not { } lineId) { return; }
        var id = _order.Id;
        await RunAsync(async ct =>
        {
            // The approval call passes a PIN to the API call. The order is updated only if the
            // approval completed and the server returned an order.
            var result = await Ctx.Approvals.RunAsync(Permission.Comp,
                $"{line.Name} ikramını kaldırma",
                pin => Ctx.Api.UncompLineAsync(id, lineId, pin, ct));
            if (result.Completed && result.Value != null) { ApplyOrder(result.Value); }
        });
    }

    [RelayCommand]
    private async Task RemoveLineDiscountAsync()
    {
        IsMoreOpen = false;
        if (RejectAwaitingFiscal() || !CanRemoveLineDiscount || _order == null) { return; }
        var line = SelectedLine!;
        if (line.LineId is not { } lineId) { return; }
        var id = _order.Id;
        await RunAsync(async ct =>
        {
            var result = await Ctx.Approvals.RunAsync(Permission.ApplyDiscount,
                $"{line.Name} indirimini kaldırma",
                pin => Ctx.Api.RemoveLineDiscountAsync(id, lineId, pin, ct));
            if (result.Completed && result.Value != null) { ApplyOrder(result.Value); }
        });
    }

    [RelayCommand]
    private async Task RemoveOrderDiscountAsync()
    {
        IsMoreOpen = false;
        if (RejectAwaitingFiscal() || !CanRemoveOrderDiscount || _order == null) { return; }
        var id = _order.Id;
        await RunAsync(async ct =>
        {
            var result = await Ctx.Approvals.RunAsync(Permission.ApplyDiscount,
                "Adisyon indirimini kaldır",
                pin => Ctx.Api.RemoveOrderDiscountAsync(id, pin, ct));
            if (result.Completed && result.Value != null) { ApplyOrder(result.Value); }
        });
    }

    [RelayCommand]
    private async Task SetServiceChargeAsync()
    {
        IsMoreOpen = false;
        if (RejectAwaitingFiscal() || !CanDiscount) { return; }
        // Pending changes are saved first. A failed save or a null order ends the command before
        // the dialog opens.
        if (!await SaveAsync(false) || _order == null) { return; }
        // The dialog starts from the current percent, or 0 when none is set. A null result means
        // it was cancelled.
        var amount = await Ctx.Dialogs.AskAmountAsync("Servis ücreti",
            _order.ServiceChargePercent ?? 0m,
            allowDecimal: true,
            "Yüzde olarak yazın. 0 yazarsanız servis ücreti kalkar.");
        if (amount is null) { return; }
        var value = amount.Value;
        // The range is inclusive, so 0 and 100 pass, while 120 or -5 only show a toast and send
        // nothing.
        if (value < 0m || value > 100m)
        {
            ShowToast("Servis ücreti yüzde 0 ile 100 arasında olmalı.");
            return;
        }
        var id = _order.Id;
        await RunAsync(async ct =>
        {
            var result = await Ctx.Approvals.RunAsync(Permission.ApplyDiscount, "Servis ücreti",
                pin => Ctx.Api.SetServiceChargeAsync(id, new ServiceChargeRequest { Percent = value }, pin, ct));
            if (result.Completed && result.Value is not null) ApplyOrder(result.Value);
        });
    }

    /// <summary>
    /// Returns true after showing the toast, so the caller can stop adding the product.
    /// </summary>
    private bool RejectSoldOut(ProductDto product)
    {
        if (!_menu.IsSoldOut(product.Id)) { return false; }
        ShowToast("Tükendi. Satışa açmak için basılı tutun.");
        return true;
    }

    /// <summary>
    /// Ids with no tile are ignored. Each tile reads its state from the menu service rather than
    /// from the event.
    /// </summary>
    private void OnAvailabilityChanged(object? sender, IReadOnlyCollection<Guid> productIds)
    {
        foreach (var id in productIds)
        {
            if (_tiles.TryGetValue(id, out var tile)) { tile.IsSoldOut = _menu.IsSoldOut(id); }
        }
    }

    /// <summary>
    /// Any other exception propagates unchanged. A failure on the second attempt, including another
    /// conflict, is not caught here.
    /// </summary>
    private async Task<ProductAvailabilityDto> SetAvailabilityAsync(Guid productId, bool soldOut)
    {
        try { return await Ctx.Api.SetProductAvailabilityAsync(productId, soldOut, PageToken); }
        catch (ApiException ex) when (ex.Code == "concurrency_conflict")
        {
            // İkinci gönderim yalnız çakışmada yapılır — 401/403 gibi hata tekrarlanmaz.
            return await Ctx.Api.SetProductAvailabilityAsync(productId, soldOut, PageToken);
        }
    }

    /// <summary>
    /// A TaskCanceledException counts as unreachable only when the page token was not cancelled, so
    /// a timeout is treated as a network failure, while leaving the page is not.
    /// </summary>
    private bool IsUnreachable(Exception ex) =>
        ex is HttpRequestException or TimeoutException || (ex is TaskCanceledException && !PageToken.IsCancellationRequested);
}
