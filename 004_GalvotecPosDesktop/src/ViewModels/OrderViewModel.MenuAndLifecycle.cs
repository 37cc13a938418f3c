using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.CustomerDisplay;
using Galvotec.Pos.Desktop.Services.Realtime;
using Galvotec.Pos.Desktop.ViewModels.Promotions;
using System.Collections.ObjectModel;

namespace Galvotec.Pos.Desktop.ViewModels;

public sealed partial class OrderViewModel : PageViewModel, ITextInputTarget
{
    private readonly List<UndoEntry> _undo = new();
    /// <summary>Serialises saves — a second tap waits, never overlaps.</summary>
    private readonly SemaphoreSlim _saveGate = new(1, 1);
    private IReadOnlyList<ProductDto> _favorites = Array.Empty<ProductDto>();
    private OrderContext _context = new();
    private readonly HashSet<string> _scannedLabels = new(StringComparer.Ordinal);
    private CupLabelRuntimeDto _cupLabels = CupLabelRuntimeDto.Disabled;
    private HashSet<Guid> _cupLabelProducts = new();
    /// <summary>Each category's products are read once — the same list is scanned on every tap otherwise.</summary>
    private readonly Dictionary<Guid, IReadOnlyList<ProductTileViewModel>> _productCache = new();
    /// <summary>Each product needs one tile for the whole session — recreating it when a category is reopened would
    /// replace exactly the tile the cashier is pointing at while its press highlight is still fading.</summary>
    private readonly Dictionary<Guid, ProductTileViewModel> _tiles = new();

    public OrderViewModel(PageContext ctx, IMenuService menu, IRealtimeService realtime, IDeviceCredentialStore device,
        OrderPromotionsPanel? promotions = null, ISalesMemory? memory = null, IProductPhotoCache? photos = null,
        ISettingsStore? settings = null, ICustomerDisplayFeed? display = null) : base(ctx)
    {
        _display = display;
        _photos = photos;
        _settings = settings;
        _menu = menu;
        _realtime = realtime;
        _device = device;
        _memory = memory;
        Promotions = promotions;
        if (Promotions != null)
        {
            Promotions.OrderUpdated += ApplyOrderFromPromotions;
            // The badges are produced by the panel's load. Watching its collection keeps the rows in step wherever a
            // result arrives from, without the two needing to know about each other.
            Promotions.LineBadges.CollectionChanged += (_, _) => ApplyPromotionBadges();
        }
    }

    public void Initialize(OrderContext context) => _context = context;

    /// <summary>The promotion strip, when the panel item is composed in. Null in contexts that show none.</summary>
    public OrderPromotionsPanel? Promotions { get; }

    /// <summary>Opens or closes the promotion list.</summary>
    [RelayCommand]
    private void TogglePromotions() => PromotionsExpanded = !PromotionsExpanded;

    /// <summary>
    /// Promotions raise this after they change the order themselves. The flag stops the apply from
    /// starting another promotion load that would answer its own result, and the finally clears it
    /// even if the apply throws.
    /// </summary>
    private void ApplyOrderFromPromotions(OrderDto order)
    {
        _suppressPromotionReload = true;
        try
        {
            ApplyOrder(order, false);
        }
        finally
        {
            _suppressPromotionReload = false;
        }
    }

    /// <summary>Pushes the panel's badges onto the matching rows. Rows without one are cleared, so removing a
    /// product from a promotion takes its badge with it.</summary>
    private void ApplyPromotionBadges()
    {
        if (Promotions == null) return;
        foreach (var line in Lines)
            line.ApplyPromotion(line.LineId is Guid lineId ? Promotions.BadgeFor(lineId) : null);
    }

    /// <summary>Refreshes the promotion list for the open order.</summary>
    private async Task LoadPromotionsAsync(Guid orderId)
    {
        if (Promotions == null) return;
        // Captured before the await so a result that arrives after the cashier left or reopened
        // the screen is not pushed to the customer display for a page that no longer shows it.
        var screen = _screenVersion;
        try
        {
            await Promotions.LoadAsync(orderId, PageToken);
        }
        catch (OperationCanceledException) { return; }
        catch (Exception) { /* the cashier re-checks explicitly; the order itself still works */ }
        // Runs after any non-cancellation failure too, so rows still match whatever badges the
        // panel currently holds.
        ApplyPromotionBadges();
        PublishToCustomerDisplay(screen, orderId);
    }

    public OrderContext Context => _context;
    public OrderDto? Order => _order;
    public ObservableCollection<CategoryTileViewModel> Categories { get; } = new();
    [ObservableProperty] private IReadOnlyList<ProductTileViewModel> _products = Array.Empty<ProductTileViewModel>();
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSearching), nameof(SearchHeader))]
    private string _searchText = string.Empty;
    public ObservableCollection<OrderLineViewModel> Lines { get; } = new();
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasMultiplier), nameof(MultiplierText))]
    private int _multiplier = 1;

    internal Task DeliveryTicketCheckTask { get; private set; } = Task.CompletedTask;
    internal Task PromotionsLoadTask { get; private set; } = Task.CompletedTask;
    internal Task ExternalReloadTask { get; private set; } = Task.CompletedTask;
    internal Task PendingDepositTask { get; private set; } = Task.CompletedTask;
    internal Task PromotionPreviewTask { get; private set; } = Task.CompletedTask;
    internal Task CupLabelLoadTask { get; private set; } = Task.CompletedTask;

    public override string Title
    {
        get
        {
            // The table name wins whenever one exists. Only orders without one fall back to a
            // label chosen by type, and a channel order without a channel name reads as delivery.
            var name = _order?.TableName ?? _context.TableName ?? (_order?.Type ?? _context.Type) switch
            {
                OrderType.TakeAway => _context.QuickSale ? Strings.Order_QuickSale : Strings.Order_TakeAway,
                OrderType.Delivery => Strings.Order_Delivery,
                OrderType.Channel => _order?.ChannelName ?? Strings.Order_Delivery,
                _ => Strings.Order_Title,
            };
            // A saved order shows its number, for example "Masa 4 · #127". An unsaved one shows
            // the "new" label instead, because it has no number yet.
            return _order != null ? $"{name} · #{_order.OrderNo}" : name + " · " + Strings.Order_New;
        }
    }

    /// <summary>
    /// What the cashier is paying for. The received amount is separate so a card payment can be
    /// completed without pretending the cash handed over covers it. Deposits are excluded —
    /// they are not taken from this panel.
    /// </summary>
    public decimal AmountDue => Balance - PendingDeposit;

    /// <summary>
    /// Null rather than zero when nothing is due or the order is overpaid, so the pay field stays
    /// empty instead of suggesting a zero or negative charge.
    /// </summary>
    public decimal? PayAmount => AmountDue > 0 ? AmountDue : null;
    public string? PayAmountText => PayAmount is decimal value ? Money.Format(value, "TRY") : null;
    public bool HasPaid => Paid > 0;

    public bool IsEditable => _order == null || _order.Status is OrderStatus.Open or OrderStatus.PartiallyPaid;
    public bool IsDineIn => (_order?.Type ?? Context.Type) == OrderType.DineIn;
    public bool IsQuickSale => Context.QuickSale;
    public bool IsSearching => SearchText.Length > 0;
    public bool HasMultiplier => Multiplier > 1;
    public string MultiplierText => HasMultiplier ? $"{Multiplier} ×" : "Adet";
    public bool HasCurrentGuest => CurrentGuest is > 0;
    public string CurrentGuestText => CurrentGuest is > 0 and int guest ? $"{guest}. kişi" : "Kişi";
    public bool CanUndo => UndoText != null;

    /// <summary>The button names the quantity, because the line exists from the first tap — a cashier confirming
    /// would see a row that can no longer change quietly turn into a kitchen ticket.</summary>
    public string SendText => PendingQuantity > 0
        ? $"Mutfağa gönder · {PendingQuantity.ToString("0.###", Money.Turkish)}"
        : "Mutfağa gönder";

    /// <summary>What Enter will do to the grid below — one result is added, several are a list to choose from.
    /// Empty when there is nothing to press.</summary>
    public string? SearchHeader
    {
        get
        {
            if (!IsSearching) return null;
            if (!SalesMath.TryParseMultiplier(SearchText, out var typed))
                return Products.Count == 0
                    ? "Sonuç yok. Kısa kod ya da barkodu deneyin."
                    : $"{Products.Count} sonuç · Enter tek sonucu ekler · Esc temizler";
            return $"{typed} ×" + " Sonraki ürün bu adetle eklenir (klavyede 3 * ya da 3 yazıp ürüne dokunun)";
        }
    }
    public bool ShowOffline => !IsOnline && IsEditable;
    public bool ShowReadOnly => !IsEditable;
    public bool MenuMissing => _menu.Current == null;

    public bool CanAddItems => Ctx.Session.Has(Permission.OrderCreate) && IsEditable && !IsAwaitingFiscalReceipt;

    /// <summary>Has a stamped channel ticket whose receipt the server has not yet confirmed. Editing here would
    /// let the cashier take money that no longer matches what the customer has been shown.</summary>
    public bool IsAwaitingFiscalReceipt => _order is OrderDto order && OrderFiscalState.AwaitingReceipt(order);
    public bool CanDiscount => Ctx.Session.CanAttempt(Permission.ApplyDiscount) && IsEditable && !IsAwaitingFiscalReceipt;
    public bool CanComp => Ctx.Session.CanAttempt(Permission.Comp) && IsEditable && !IsAwaitingFiscalReceipt;
    public bool CanTransfer => Ctx.Session.CanAttempt(Permission.OrderTransfer) && IsEditable;
    public bool CanVoid => (Ctx.Session.Has(Permission.OrderCreate) || Ctx.Session.Has(Permission.OrderVoid)) && IsEditable;
    public bool CanPay => Ctx.Session.CanAttempt(Permission.TakePayment) && IsEditable;
    /// <summary>
    /// Cancelling is offered only when every payment on the order is voided. An order with no
    /// payments passes, because All is true on an empty list.
    /// </summary>
    public bool CanCancelOrder => CanVoid && _order is { Payments: var payments } && payments.All(p => p.IsVoided);
    public bool CanTransferTable => CanTransfer && IsDineIn;
    public bool HasSelection => SelectedLine is { IsVoided: false };
    public bool SelectedIsServer => SelectedLine is { IsPending: false, IsVoided: false };
    /// <summary>Only lines whose quantity may be edited can take a new one.</summary>
    public bool CanEditSelectedQuantity => SelectedLine is { IsEditableQuantity: true };
    public bool HasPending => PendingCount > 0;
    public bool HasOrder => _order != null;
    public bool HasDiscountOnOrder => DiscountAmount > 0;
    public bool HasPendingDeposit => PendingDeposit > 0;

    public override async Task OnNavigatedToAsync()
    {
        _onScreen = true;
        // Bumping the version makes every async continuation started on an earlier visit see a
        // stale screen and drop its result.
        _screenVersion++;
        _menu.MenuUpdated += OnMenuUpdated;
        _menu.AvailabilityChanged += OnAvailabilityChanged;
        _realtime.OrderChanged += OnOrderChanged;
        _realtime.Resynced += OnResynced;
        Ctx.Connection.Restored += OnResynced;
        Ctx.Connection.PropertyChanged += OnConnectionChanged;
        // Started without awaiting so the categories appear at once. The task is kept so callers
        // can wait for it.
        CupLabelLoadTask = LoadCupLabelRuntimeAsync();
        BuildCategories();
        if (Context.OrderId is { } id)
            await ReloadAsync(id);
        else
            RefreshAll();
    }

    public override async Task<bool> CanLeaveAsync()
    {
        if (!HasPending) return true;
        if (await Ctx.Dialogs.ConfirmAsync(
                Strings.Order_PendingTitle,
                string.Format(Strings.Order_PendingSend, PendingCount),
                Strings.Order_SendAndLeave, Strings.Order_DontSend, danger: false))
            return await SaveAsync(true);
        return await Ctx.Dialogs.ConfirmAsync(
            Strings.Order_PendingTitle, Strings.Order_PendingDiscard,
            Strings.Order_Discard, Strings.Common_Back, danger: true);
    }

    public override void OnNavigatedFrom()
    {
        _onScreen = false;
        // Bumped on leave as well as on arrival, so work still in flight cannot apply to a page
        // that is gone even if the same instance is shown again later.
        _screenVersion++;
        _display?.LeaveSales();
        _menu.MenuUpdated -= OnMenuUpdated;
        _menu.AvailabilityChanged -= OnAvailabilityChanged;
        _realtime.OrderChanged -= OnOrderChanged;
        _realtime.Resynced -= OnResynced;
        Ctx.Connection.Restored -= OnResynced;
        Ctx.Connection.PropertyChanged -= OnConnectionChanged;
        base.OnNavigatedFrom();
    }

    private void OnConnectionChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        OnPropertyChanged(nameof(IsOnline));
        OnPropertyChanged(nameof(ShowOffline));
    }

    private void OnMenuUpdated(object? sender, EventArgs e)
    {
        // A new menu can change products, prices and colours. Both caches are dropped so every
        // tile is rebuilt from it rather than reused from the old menu.
        _productCache.Clear();
        _tiles.Clear();
        BuildCategories();
        if (!string.IsNullOrEmpty(SearchText)) OnSearchTextChanged(SearchText);
        UpdateTileCounts();
    }

    private void OnResynced(object? sender, EventArgs e)
    {
        if (_order is { } o) _ = ReloadAsync(o.Id);
    }

    private void OnOrderChanged(object? sender, Contracts.Realtime.OrderChangedEvent e)
    {
        if (_order is null || e.OrderId != _order.Id) return;
        // Our own saves reload themselves; this is someone else's change to the same bill.
        if (e.ByDeviceId is Guid byDevice && byDevice == _device.Current?.DeviceId) return;
        // Collapses a burst of change events into one reload. Later events while a reload is
        // queued are ignored, and the 300 ms wait lets them settle first.
        if (_reloadQueued) return;
        _reloadQueued = true;
        ExternalReloadTask = ReloadAfterDelayAsync(e.OrderId);
    }

    private async Task ReloadAfterDelayAsync(Guid orderId)
    {
        var screen = _screenVersion;
        try
        {
            await Task.Delay(300, PageToken);
        }
        catch (OperationCanceledException) { return; }
        finally
        {
            // Cleared in finally, so a cancelled wait still lets a later event queue a new reload.
            _reloadQueued = false;
        }

        if (!IsCurrentScreen(screen)) return;
        await ReloadAsync(orderId);
    }

    private bool IsCurrentScreen(int screen) => _onScreen && screen == _screenVersion;

    protected override async Task OnConcurrencyConflictAsync()
    {
        if (_order == null) return;
        try { ApplyOrder(await Ctx.Api.GetOrderAsync(_order.Id, PageToken), true); }
        catch (Exception) { /* the network error already reached the cashier */ }
    }

    internal async Task ReloadAsync(Guid orderId)
    {
        var screen = _screenVersion;
        await RunAsync(async ct =>
        {
            var fresh = await Ctx.Api.GetOrderAsync(orderId, ct);
            // The fetch may finish after navigation. Applying it then would overwrite a different
            // screen's state.
            if (!IsCurrentScreen(screen)) return;
            ApplyOrder(fresh, true);
            // A bill that was closed or cancelled elsewhere is announced and left, but only when
            // nothing unsent is still here; otherwise the cashier stays to decide about those
            // items.
            if (fresh.Status is OrderStatus.Closed or OrderStatus.Cancelled && !HasPending)
            {
                await Ctx.Dialogs.ShowMessageAsync(Strings.Order_Title,
                    fresh.Status == OrderStatus.Closed ? Strings.Order_ClosedElsewhere : Strings.Order_CancelledElsewhere);
                // Checked again because the dialog awaited the cashier, who may have navigated
                // away meanwhile.
                if (IsCurrentScreen(screen)) await LeaveFinishedOrderAsync();
            }
        });
    }

    private void BuildCategories()
    {
        var menu = _menu.Current;
        var selectedId = SelectedCategory?.Id;
        Categories.Clear();
        if (menu == null) { _favorites = Array.Empty<ProductDto>(); Products = Array.Empty<ProductTileViewModel>(); OnPropertyChanged(nameof(MenuMissing)); return; }
        // Reads up to 32 remembered ids and drops any the current menu no longer has, then caps
        // the list at FavoritesMax.
        _favorites = (_memory?.TopProducts(32) ?? Array.Empty<Guid>())
            .Select(menu.Product).Where(p => p != null).Select(p => p!).Take(FavoritesMax).ToList();
        // Fewer than three favourites makes the tile not worth showing, so none is added.
        if (_favorites.Count >= 3) Categories.Add(CategoryTileViewModel.Favorites());
        foreach (var category in menu.Categories)
            Categories.Add(new CategoryTileViewModel(category));
        // Keeps the cashier's category across a rebuild when it still exists, otherwise falls back
        // to the first one. With no categories at all this is null.
        SelectedCategory = Categories.FirstOrDefault(c => c.Id == selectedId) ?? Categories.FirstOrDefault();
        OnPropertyChanged(nameof(MenuMissing));
    }

    // The same product must come back as the same tile. Recreating one replaces the very thing the cashier tapped a
    // moment ago and is still pressed, so its highlight would be cut off at the exact moment it contradicts them.
    private ProductTileViewModel TileOf(ProductDto product, MenuIndex menu)
    {
        if (_tiles.TryGetValue(product.Id, out var tile)) return tile;
        // Pricing follows the order type, so a tile built while the order type differs would keep
        // that price until the caches are cleared.
        tile = new ProductTileViewModel(PricedForThisOrder(product), menu.ColorOf(product), menu.NeedsOptions(product))
            { InOrderQuantity = Lines.Where(l => !l.IsVoided && l.ProductId == product.Id).Sum(l => l.Quantity), IsSoldOut = _menu.IsSoldOut(product.Id) };
        _tiles[product.Id] = tile;
        AttachPhoto(tile);
        return tile;
    }

    public bool ShowProductPhotos => _settings?.Current.ShowProductPhotos ?? true;

    private void AttachPhoto(ProductTileViewModel tile)
    {
        if (_photos == null || !ShowProductPhotos || string.IsNullOrWhiteSpace(tile.Product.ImageUrl)) return;
        var cached = _photos.TryGet(tile.Product);
        // No network on the tap path: the tile opens with its text either way.
        if (cached != null) { tile.Photo = cached; return; }
        _ = LoadPhotoAsync(tile);
    }

    private async Task LoadPhotoAsync(ProductTileViewModel tile)
    {
        // Continues off the UI thread, so the photo is set through the UI dispatcher.
        var image = await _photos!.GetAsync(tile.Product).ConfigureAwait(false);
        if (image == null) return;
        Ctx.Ui.Post(() => tile.Photo = image);
    }

    private void ShowCategory(CategoryTileViewModel? category)
    {
        var menu = _menu.Current;
        if (menu == null || category == null) { Products = Array.Empty<ProductTileViewModel>(); return; }
        if (!_productCache.TryGetValue(category.Id, out var tiles))
        {
            tiles = (category.IsFavorites ? _favorites : menu.ProductsOf(category.Id))
                .Select(p => TileOf(p, menu)).ToList();
            _productCache[category.Id] = tiles;
        }
        Products = tiles;
    }

    [RelayCommand]
    private void SelectCategory(CategoryTileViewModel category)
    {
        SearchText = string.Empty;
        SelectedCategory = category;
        ShowCategory(category);
    }

    [RelayCommand]
    private async Task SubmitSearchAsync()
    {
        var menu = _menu.Current;
        // A multiplier is the cashier preparing the NEXT product — it must never add an order by itself. The cashier
        // types quantity, then scans or presses a barcode, and only that search line releases it.
        var text = SearchText.Trim();
        if (menu == null || text.Length == 0) return;

        // Exact barcode first — the scanner sends one, and nothing else should claim it.
        var exact = menu.FindExact(text);
        // Only 13-character text is tried as a scale label, and only after no exact barcode
        // matched.
        if (exact == null && text.Length == 13)
        {
            // A 13-digit code that is no known barcode may be a scale label carrying the weight.
            var weighed = menu.FindByScaleBarcode(text);
            if (weighed != null)
            {
                // Cleared before any dialog, so a second scan during the confirmation starts fresh
                // rather than appending to this text.
                SearchText = string.Empty;
                if (weighed.Error != null) { ShowToast(weighed.Error); return; }
                // The same label read a second time on this order is most likely a double scan.
                if (!_scannedLabels.Add(text) && !await Ctx.Dialogs.ConfirmAsync("Aynı etiket", $"Bu terazi etiketi bu adisyonda az önce okutuldu ({weighed.Product.Name} · {weighed.Quantity.ToString("0.000", Money.Turkish)} kg). Yine de bir daha eklensin mi?")) return;
                AddWeighedLine(weighed.Product, weighed.Quantity);
                return;
            }
        }
        var product = exact
            ?? (Products.Count == 1 && !SalesMath.TryParseMultiplier(text, out _) ? Products[0].Product : null);
        if (product == null)
        {
            // Text that finds no product but parses as a multiplier arms it for the next tile
            // instead of showing "not found".
            if (SalesMath.TryParseMultiplier(text, out var arm)) { Multiplier = arm; SearchText = string.Empty; return; }
            ShowToast(string.Format(Strings.Order_ProductNotFound, text));
            return;
        }

        // The barcode must release the quantity armed before it — leaving it in the box
        // takes it into the next ordinary button.
        SearchText = string.Empty;
        // TakeMultiplier also resets the armed quantity, so it applies to exactly this one
        // product.
        await AddProductCoreAsync(product, TakeMultiplier());
    }

    [RelayCommand]
    private Task AddProductAsync(ProductTileViewModel tile)
        => tile == null || RejectSoldOut(tile.Product) ? Task.CompletedTask : AddProductCoreAsync(tile.Product, TakeMultiplier());

    /// <summary>The quantity for the next product, consuming the armed one. If the box holds a multiplier
    /// rather than a search, the cashier typed it to take with the next tile — not to add anything now.</summary>
    private int TakeMultiplier()
    {
        _quantityTyped = false;
        var product = Multiplier;
        // A multiplier still typed in the box overrides the one already armed and is cleared with
        // it. For example, an armed 2 with "5" typed in the box adds 5.
        if (SalesMath.TryParseMultiplier(SearchText, out var typed)) { SearchText = string.Empty; product = typed; }
        // Reset on every take, so an armed quantity never carries over to a second product.
        Multiplier = 1;
        return product;
    }

    private ProductDto PricedForThisOrder(ProductDto product)
        => ProductChannelPricing.Effective(product, _order?.Type ?? Context.Type);
}
