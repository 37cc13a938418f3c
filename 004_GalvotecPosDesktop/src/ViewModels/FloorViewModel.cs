/*
 * Drives the floor screen by loading active areas with their tables and the open orders that are
 * not dine-in, keeping one tile per table in a dictionary keyed by table id. OnNavigatedToAsync
 * subscribes to realtime table, order and resync events and to connection restore, loads, attaches
 * the QR request center and starts a 30-second ticker; OnNavigatedFrom disposes, which reverses
 * those subscriptions and stops the ticker. The last selected area and last opened table live in
 * static fields, so they carry over to the next instance. Tile taps and the table menu lead to
 * order, payment and reservation dialogs or API calls. When the realtime link is not Connected,
 * several of those paths reload the floor so the change shows.
 */
using System.Collections.ObjectModel;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.QrMenu;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.QrMenu;
using Galvotec.Pos.Desktop.Services.Realtime;
using Galvotec.Pos.Desktop.ViewModels.Admin;
using Galvotec.Pos.Desktop.ViewModels.Dialogs;

namespace Galvotec.Pos.Desktop.ViewModels;

/// <summary>
/// Salon ekranı: alan sekmeleri ve masalar. Masa durumu sunucu yayınıyla canlı.
/// </summary>
public sealed partial class FloorViewModel : PageViewModel, IDisposable
{
    /// <summary>Son seçili alan — oturum boyunca (sayfa yenilenince ilk alan açılırdı).</summary>
    private static Guid? _lastAreaId;

    /// <summary>Son açılan masa — masalar arası hızlı geçişte bulup ışıklandırılır.</summary>
    private static Guid? _lastTableId;

    /// <summary>
    /// Source of live events and of the State that decides whether a change needs a manual reload.
    /// </summary>
    private readonly IRealtimeService _realtime;
    /// <summary>
    /// Rebuilt on every LoadAsync; counts, badges, ticks and event handling all read tiles from
    /// here.
    /// </summary>
    private readonly Dictionary<Guid, TableTileViewModel> _tiles = [];
    private PeriodicTimer? _ticker;

    public ObservableCollection<AreaTabViewModel> Areas { get; } = [];

    /// <summary>Panelde gösterilen halkalı masalar.</summary>
    public IReadOnlyList<TableTileViewModel> OpenTables { get; private set; } = [];

    [ObservableProperty] private AreaTabViewModel? _selectedArea;
    [ObservableProperty] private int _occupiedCount;
    [ObservableProperty] private int _freeCount;
    /// <summary>
    /// Last chip counts that were announced; null until the first refresh, so all four are
    /// announced that first time.
    /// </summary>
    private (int, int, int, int)? _chipCounts;
    /// <summary>
    /// Blocks a second table menu from opening while one is still awaiting a pick.
    /// </summary>
    private bool _menuBusy;

    [ObservableProperty] private bool _isFloorMoreOpen;

    /// <summary>
    /// One slot, so overlapping request loads from attach, broadcasts and the board buttons run one
    /// at a time.
    /// </summary>
    private readonly SemaphoreSlim _qrLoad = new(1, 1);
    private QrRequestCenter? _qr;

    /// <summary>
    /// Masa istekleri panosu — "İstekleri göster" düğmesiyle açılır.
    /// </summary>
    [ObservableProperty] private bool _showRequests;
    /// <summary>
    /// Set after a successful accept; nothing in this class clears it.
    /// </summary>
    [ObservableProperty] private string? _requestMessage;

    /// <summary>Panoda gösterilen, filtrelenmiş istekler.</summary>
    public ObservableCollection<QrRequestItem> VisibleRequests { get; } = [];

    /// <summary>
    /// The request center is optional here and can be supplied later through UseQrRequests.
    /// </summary>
    public FloorViewModel(PageContext ctx, IRealtimeService realtime, QrRequestCenter? qrRequests = null)
        : base(ctx)
    {
        _realtime = realtime;
        TopUpAccess = new CounterTopUpAccessModel(ctx);
        _qr = qrRequests;
    }

    public override string Title => Strings.Floor_Title;

    /// <summary>
    /// The QR center is attached after LoadAsync, so tiles exist when badges are applied. The
    /// top-up refresh is started with the page token and not awaited.
    /// </summary>
    public override async Task OnNavigatedToAsync()
    {
        _realtime.TableStatusChanged += OnTableStatusChanged;
        _realtime.OrderChanged += OnOrderChanged;
        _realtime.Resynced += OnResynced;
        // A restored connection is handled like a resync, with a full reload.
        Ctx.Connection.Restored += OnResynced;
        await LoadAsync();
        AttachQrRequests();
        StartTicker();
        if (CanTopUp)
            TopUpAccess.RefreshQuietlyAsync(PageToken);
    }

    public override void OnNavigatedFrom()
    {
        Dispose();
        base.OnNavigatedFrom();
    }

    /// <summary>
    /// Disposing the PeriodicTimer makes its pending WaitForNextTickAsync return false, which ends
    /// the loop in StartTicker.
    /// </summary>
    public void Dispose()
    {
        _realtime.TableStatusChanged -= OnTableStatusChanged;
        _realtime.OrderChanged -= OnOrderChanged;
        _realtime.Resynced -= OnResynced;
        Ctx.Connection.Restored -= OnResynced;
        DetachQrRequests();
        _ticker?.Dispose();
        _ticker = null;
    }

    /// <summary>İstek merkezi sonradan da bağlanabilir.</summary>
    public void UseQrRequests(QrRequestCenter center) => _qr = center;

    /// <summary>
    /// QrRequestsAvailable depends on _qr, so it is announced here, and the first load is started
    /// without awaiting it.
    /// </summary>
    private void AttachQrRequests()
    {
        if (_qr is null)
            return;
        _qr.Attach();
        _qr.Changed += OnQrChanged;
        _qr.RefreshRequested += OnQrRefreshRequested;
        OnPropertyChanged(nameof(QrRequestsAvailable));
        _ = LoadQrRequestsAsync();
    }

    private void DetachQrRequests()
    {
        if (_qr is null)
            return;
        _qr.Changed -= OnQrChanged;
        _qr.RefreshRequested -= OnQrRefreshRequested;
    }

    /// <summary>Yayın geldiğinde istek listesi yeniden okunur.</summary>
    private void OnQrRefreshRequested(TableRequestEvent request) => _ = LoadQrRequestsAsync();

    /// <summary>
    /// Copies _qr to a local so the same center is loaded even if the field changes during the
    /// awaits. Failures other than cancellation are swallowed, while cancellation reaches the
    /// caller.
    /// </summary>
    public async Task LoadQrRequestsAsync()
    {
        var qr = _qr;
        if (qr is null || !qr.Available)
            return;
        await _qrLoad.WaitAsync();
        try
        {
            await qr.LoadAsync(Ctx.Api, PageToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Bir sonraki okumada yeniden denenir.
        }
        finally
        {
            // Released in finally so a failed load cannot block later loads.
            _qrLoad.Release();
        }
    }

    private void OnQrChanged()
    {
        ApplyRequestBadges();
        FilterRequests();
    }

    /// <summary>
    /// Each tile gets the center's open count, or 0 without a center; the top kind is read only
    /// when the count is above 0, otherwise it is null.
    /// </summary>
    public void ApplyRequestBadges()
    {
        foreach (var tile in _tiles.Values)
        {
            tile.RequestCount = _qr?.OpenCountFor(tile.Id) ?? 0;
            tile.RequestKind = tile.RequestCount > 0 ? _qr!.TopKindFor(tile.Id) : null;
        }
    }

    /// <summary>
    /// Seçili masa varsa yalnız onun istekleri; yoksa açık istekler ve son
    /// 30 dakikada sonuçlananlar gösterilir.
    /// </summary>
    private void FilterRequests()
    {
        // Rebuilds the list from the center's snapshot. With a table selected, handled requests of
        // that table stay as well; across all tables, a request handled 20 minutes ago is shown
        // and one handled 40 minutes ago is not.
        lock (VisibleRequests)
        {
            VisibleRequests.Clear();
            if (_qr is not null)
                foreach (var item in _qr.Snapshot()
                    .Where(i => RequestTable is not null
                        ? i.TableId == RequestTable.Id
                        : i.IsOpen || i.Dto.HandledAt is { } handled && handled > DateTimeOffset.Now.AddMinutes(-30)))
                    VisibleRequests.Add(item);
        }
        // RequestsEmpty is computed from the list count, so it is announced by hand after each
        // rebuild.
        OnPropertyChanged(nameof(RequestsEmpty));
    }

    [RelayCommand]
    private async Task ToggleRequestsAsync()
    {
        // Clearing the table filter first means the toolbar toggle always opens on all tables.
        RequestTable = null;
        ShowRequests = !ShowRequests;
        // Loads only when opening; the list is re-filtered in both cases.
        if (ShowRequests)
            await LoadQrRequestsAsync();
        FilterRequests();
    }

    [RelayCommand]
    private void CloseRequests()
    {
        ShowRequests = false;
        RequestTable = null;
    }

    [RelayCommand]
    private void ShowAllRequests() => RequestTable = null;

    /// <summary>Masa menüsündeki istek maddesi.</summary>
    public async Task ShowRequestsForTableAsync(TableTileViewModel tile)
    {
        // Setting RequestTable filters at once from the current snapshot; filtering again after
        // the load shows the fresh data.
        RequestTable = tile;
        ShowRequests = true;
        await LoadQrRequestsAsync();
        FilterRequests();
    }

    [RelayCommand]
    private Task LoadAsync() => RunAsync(async ct =>
    {
        // Salon ve açık adisyonlar birlikte istenir; masasız adisyonlar ayrı listelenir.
        var floorTask = Ctx.Api.GetFloorAsync(ct);
        // Both requests start before either is awaited, so they run at the same time. Only the
        // first 100 open orders are asked for.
        var openTask = Ctx.Api.GetOrdersAsync(new OrderQuery { OpenOnly = true, PageSize = 100 }, ct);
        var floor = await floorTask;
        // Areas and tiles are rebuilt from scratch; inactive areas are skipped and the rest are
        // ordered by SortOrder.
        Areas.Clear();
        _tiles.Clear();
        foreach (var a in floor.Areas.Where(a => a.IsActive).OrderBy(a => a.SortOrder))
        {
            var area = new AreaTabViewModel(a);
            foreach (var t in area.Tables)
            {
                _tiles[t.Id] = t;
                // Restores the highlight from the static last-opened id.
                t.IsLastOpened = t.Id == _lastTableId;
            }
            Areas.Add(area);
        }
        // Falls back to the first area when the remembered one is gone, and to null when there are
        // no areas.
        SelectedArea = Areas.FirstOrDefault(a => a.Id == _lastAreaId) ?? Areas.FirstOrDefault();
        UpdateCounts();
        // Yeni masalara istek rozetleri yeniden işlenir.
        ApplyRequestBadges();

        // The order list is replaced only after the floor has been rebuilt.
        var open = await openTask;
        OpenOrders.Clear();
        // Dine-in orders are left out because they show on their tiles; the rest are listed oldest
        // first.
        foreach (var o in open.Items.Where(o => o.Type != OrderType.DineIn).OrderBy(o => o.OpenedAt))
            OpenOrders.Add(o);
    });

    /// <summary>
    /// 30 saniyede bir masa sürelerini yerel saatle ilerletir; süresi dolan
    /// rezervasyon varsa salonu yeniden okur.
    /// </summary>
    private async void StartTicker()
    {
        // Disposing any earlier timer ends its loop, and the local t keeps this loop bound to its
        // own timer.
        _ticker?.Dispose();
        var t = _ticker = new PeriodicTimer(TimeSpan.FromSeconds(30));
        try
        {
            while (await t.WaitForNextTickAsync())
            {
                var now = DateTimeOffset.Now;
                foreach (var tile in _tiles.Values)
                    tile.Tick(now);
                // Elapsed minutes move on each tick, so the panel is re-sorted when
                // LookChoice.IsYeni is set.
                if (LookChoice.IsYeni)
                    RefreshOpenTables();
                if (ReservationRefreshDue(now))
                    _ = LoadAsync();
            }
        }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Inclusive: a reservation counts as due at exactly its NoShowAfter time.
    /// </summary>
    internal bool ReservationRefreshDue(DateTimeOffset now) =>
        _tiles.Values.Any(t => t.Reservation is { } r && now >= r.NoShowAfter);

    private void UpdateCounts()
    {
        OccupiedCount = _tiles.Values.Count(t => !t.IsFree);
        // With 12 tiles of which 5 are not free, FreeCount becomes 7.
        FreeCount = _tiles.Count - OccupiedCount;
        if (LookChoice.IsYeni)
            RefreshOpenTables();
    }

    /// <summary>
    /// These four chip counts are recomputed from the tiles on every read.
    /// </summary>
    public int EmptyCount => _tiles.Values.Count(t => t.Status == TableStatus.Empty);
    public int BusyCount => _tiles.Values.Count(t => t.Status == TableStatus.Occupied);
    public int BillCount => _tiles.Values.Count(t => t.Status == TableStatus.BillRequested);
    public int ReservedCount => _tiles.Values.Count(t => t.Status == TableStatus.Reserved);

    /// <summary>
    /// Panel listesi — en uzun bekleyenler önde, sonra ada göre; sayaçlar
    /// yalnız değiştiklerinde bildirilir.
    /// </summary>
    internal void RefreshOpenTables()
    {
        // Keeps ringed tiles, longest waiting first, with a missing elapsed time sorted as 0; ties
        // go by name in the current culture, so at equal minutes "A1" comes before "B2".
        var next = _tiles.Values
            .Where(t => t.HasRing)
            .OrderByDescending(t => t.ElapsedMinutes ?? 0)
            .ThenBy(t => t.Name, StringComparer.CurrentCulture)
            .ToList();
        // Compares tile references in order, so the list is announced only when its members or
        // their order change.
        if (!next.SequenceEqual(OpenTables))
        {
            OpenTables = next;
            OnPropertyChanged(nameof(OpenTables));
        }
        var chips = (EmptyCount, BusyCount, BillCount, ReservedCount);
        if (_chipCounts == chips)
            return;
        var previous = _chipCounts;
        _chipCounts = chips;
        // On the first call previous is null, so each comparison is unequal and all four counts
        // are announced.
        if (previous?.Item1 != chips.Item1) OnPropertyChanged(nameof(EmptyCount));
        if (previous?.Item2 != chips.Item2) OnPropertyChanged(nameof(BusyCount));
        if (previous?.Item3 != chips.Item3) OnPropertyChanged(nameof(BillCount));
        if (previous?.Item4 != chips.Item4) OnPropertyChanged(nameof(ReservedCount));
    }

    /// <summary>
    /// Bilinen masa yerinde güncellenir; masa yoksa salon yeniden okunur.
    /// </summary>
    private void OnTableStatusChanged(object? sender, TableStatusChangedEvent e)
    {
        // An id that is not in the dictionary triggers a full reload instead of an update.
        if (_tiles.TryGetValue(e.TableId, out var tile))
        {
            tile.Apply(e);
            UpdateCounts();
        }
        else
        {
            _ = LoadAsync();
        }
    }

    /// <summary>
    /// Masa adisyonunda mali fiş bekleme durumu güncellenir; masasız
    /// adisyonlar listesinde satır yenilenir ya da kaldırılır.
    /// </summary>
    private void OnOrderChanged(object? sender, OrderChangedEvent e)
    {
        if (e.Type == OrderType.DineIn)
        {
            // Every tile holding this order id gets its fiscal-receipt flag recomputed; the
            // "fiscal-recovery" change kind is passed as its own flag.
            foreach (var t in _tiles.Values.Where(t => t.OrderId == e.OrderId))
                t.AwaitingFiscalReceipt =
                    OrderFiscalState.AwaitingReceipt(e.Status, e.TotalAmount, e.PaidAmount, e.ChangeKind == "fiscal-recovery");
        }
        else
        {
            // The row is removed and re-added only while the order is Open or PartiallyPaid, so
            // closed orders drop out and updated ones move to the end of the list.
            var existing = OpenOrders.FirstOrDefault(o => o.Id == e.OrderId);
            var openNow = e.Status is OrderStatus.Open or OrderStatus.PartiallyPaid;
            if (existing is not null)
                OpenOrders.Remove(existing);
            if (openNow)
            {
                // Açık kalan adisyon güncel tutar ve durumla yeniden eklenir.
                ObservableCollection<OrderSummaryDto> target = OpenOrders;
                if (existing is not null)
                {
                    target.Add(existing with
                    {
                        TotalAmount = e.TotalAmount,
                        PaidAmount = e.PaidAmount,
                        Status = e.Status,
                    });
                }
                else
                {
                    // Orders not yet in the list are built from the event with today's date;
                    // fields the event does not carry are filled with null, empty text or fixed
                    // values.
                    target.Add(new OrderSummaryDto(
                        e.OrderId, e.OrderNo, DateOnly.FromDateTime(DateTime.Now),
                        e.Type, e.Status, null, null, "",
                        1, e.TotalAmount, e.PaidAmount, e.At, null));
                }
            }
        }
    }

    /// <summary>
    /// The returned task is discarded, so the handler returns before the reload finishes.
    /// </summary>
    private void OnResynced(object? sender, EventArgs e) => _ = LoadAsync();

    /// <summary>Masasız açık adisyonlar.</summary>
    public ObservableCollection<OrderSummaryDto> OpenOrders { get; } = [];

    [RelayCommand]
    private async Task OpenTableAsync(TableTileViewModel? tile)
    {
        if (tile is null)
            return;
        // The last-opened highlight moves before the permission check, so it changes even when
        // opening is refused.
        _lastTableId = tile.Id;
        foreach (var t in _tiles.Values) t.IsLastOpened = t.Id == tile.Id;
        // A table with no order needs OrderCreate; opening an existing order does not check it
        // here.
        if (!tile.OrderId.HasValue && !CanOrder)
            return;
        if (!tile.OrderId.HasValue && tile.Status == TableStatus.Reserved)
        {
            if (tile.Reservation is { } reservation)
            {
                // Yetkisi olmayan personel için yönetici onayı istenir.
                var when = reservation.ReservedFor.ToLocalTime();
                // Declining the confirmation stops here; past it, OverrideReservation and any
                // approval PIN go into the order context.
                if (!await Ctx.Dialogs.ConfirmAsync(
                        Strings.Floor_ReservedTitle,
                        $"Bu masa {ReservationTexts.FormatTime(TimeOnly.FromDateTime(when.DateTime))}'da {reservation.CustomerName} adına rezerve, yine de açılsın mı?"))
                    return;
                string? approvalPin = null;
                if (!Ctx.Session.Has(Permission.ManageSettings))
                {
                    approvalPin = await Ctx.Dialogs.RequestApprovalAsync(
                        Permission.ManageSettings,
                        "Rezervasyonlu masayı aç");
                    if (approvalPin is null)
                        return;
                }
                await Ctx.Navigator.ToOrderAsync(new OrderContext
                {
                    Type = OrderType.DineIn,
                    TableId = tile.Id,
                    TableName = tile.Name,
                    OverrideReservation = true,
                    ApprovalPin = approvalPin
                });
                return;
            }
            // A reservation without a record only asks for confirmation and then falls through to
            // a normal open without override.
            if (!await Ctx.Dialogs.ConfirmAsync(Strings.Floor_ReservedTitle, string.Format(Strings.Floor_ReservedOpen, tile.Name, tile.ReservationNote)))
                return;
        }
        // For a free table OrderId is null, so a new order is opened on this table.
        await Ctx.Navigator.ToOrderAsync(new OrderContext
        {
            OrderId = tile.OrderId,
            Type = OrderType.DineIn,
            TableId = tile.Id,
            TableName = tile.Name
        });
    }

    [RelayCommand]
    private async Task OpenReservationsAsync()
    {
        await Ctx.Dialogs.ShowReservationListAsync();
        // Yayın kesikse salon burada yeniden okunur.
        if (_realtime.State != RealtimeState.Connected)
            await LoadAsync();
    }

    /// <summary>Rezervasyon değiştiyse ve yayın kesikse salon yeniden okunur.</summary>
    private async Task AfterReservationChangeAsync(bool changed)
    {
        if (changed && _realtime.State != RealtimeState.Connected)
            await LoadAsync();
    }

    /// <summary>Masa durum menüsü — maddeler masanın durumuna ve yetkilere göre.</summary>
    public IReadOnlyList<TableMenuItem> TableMenuFor(TableTileViewModel tile) =>
        WithQrItems(TableMenu.For(tile.Status, Ctx.Session.CanAttempt), tile);

    /// <summary>
    /// _menuBusy is reset in finally, so an exception in the pick or the action does not leave the
    /// menu locked.
    /// </summary>
    [RelayCommand]
    private async Task OpenTableMenuAsync(TableTileViewModel? tile)
    {
        if (tile is null || _menuBusy)
            return;
        var items = TableMenuFor(tile);
        if (items.Count == 0)
            return;
        _menuBusy = true;
        try
        {
            // Dismissing the menu yields null, so no action runs.
            var picked = await Ctx.Dialogs.PickAsync(TableMenu.Title(tile.Name, tile.Status), items, i => i.Text);
            if (picked is not null)
                await RunTableMenuActionAsync(tile, picked.Action);
        }
        finally
        {
            _menuBusy = false;
        }
    }

    private Task GoToOrderAsync(TableTileViewModel tile) =>
        Ctx.Navigator.ToOrderAsync(new OrderContext
        {
            OrderId = tile.OrderId,
            Type = OrderType.DineIn,
            TableId = tile.Id,
            TableName = tile.Name
        });

    /// <summary>Menü maddesini çalıştırır.</summary>
    internal async Task RunTableMenuActionAsync(TableTileViewModel tile, TableMenuAction action)
    {
        // Several actions need an order id and do nothing without one.
        switch (action)
        {
            case TableMenuAction.Reserve:
                await AfterReservationChangeAsync(await Ctx.Dialogs.ShowReservationDialogAsync(tile.Id, null));
                break;
            case TableMenuAction.EditReservation:
                // Without a record id the reservation exists only as a note, so the note is shown
                // instead of an editor.
                if (tile.ReservationId is { } reservationId)
                {
                    await AfterReservationChangeAsync(await Ctx.Dialogs.ShowReservationDialogAsync(tile.Id, reservationId));
                }
                else
                {
                    await Ctx.Dialogs.ShowMessageAsync(
                        TableMenu.Title(tile.Name, tile.Status),
                        string.Format(Money.Turkish,
                            "Eski usul rezervasyon notu: {0}\n\nBu kayıt düzenlenemez. Değiştirmek için rezervasyonu kaldırıp \"Rezervasyonlar\" ekranından yenisini açın.",
                            tile.ReservationNote));
                }
                break;
            case TableMenuAction.RemoveReservation:
                if (!await Ctx.Dialogs.ConfirmAsync(
                        Strings.Floor_ReservedTitle,
                        string.Format(Strings.Floor_CancelReservation, tile.Name),
                        danger: true))
                    break;
                // With a record, deposit settlement runs first, and the cancel is sent only when
                // that step returns true; note-only reservations are cancelled by table id.
                if (tile.ReservationId is { } cancelId)
                {
                    await RunAsync(async ct =>
                    {
                        if (await ReservationFlows.SettleDepositBeforeCloseAsync(Ctx.Api, Ctx.Dialogs, cancelId, ct))
                            await Ctx.Api.CancelReservationRecordAsync(cancelId, ct);
                    });
                }
                else
                    await RunAsync(ct => Ctx.Api.CancelReservationAsync(tile.Id, ct));
                // Yayın kesikse rezervasyonun kalkması salon yeniden okunarak görünür.
                if (_realtime.State != RealtimeState.Connected)
                    await LoadAsync();
                break;
            case TableMenuAction.CustomerArrived:
                // When the arrival flow returns an order id, that order is fetched and opened; if
                // RunAsync fails the action stops, otherwise the tile's own order is opened.
                if (tile.ReservationId is { } arrivedId)
                {
                    OrderDto? target = null;
                    var arrived = await RunAsync(async ct =>
                    {
                        var reservation = await Ctx.Api.ArriveReservationAsync(arrivedId, ct);
                        if (await ReservationFlows.AfterArrivalAsync(Ctx.Api, Ctx.Dialogs, reservation, ct) is { } openOrderId)
                            target = await Ctx.Api.GetOrderAsync(openOrderId, ct);
                    });
                    if (!arrived)
                        break;
                    if (target is not null)
                    {
                        // Açılan adisyon başka bir masaya düşmüş olabilir.
                        await Ctx.Navigator.ToOrderAsync(new OrderContext
                        {
                            OrderId = target.Id,
                            Type = OrderType.DineIn,
                            TableId = target.TableId ?? tile.Id,
                            TableName = target.TableName ?? tile.Name,
                        });
                        break;
                    }
                }
                await GoToOrderAsync(tile);
                break;
            case TableMenuAction.RequestBill:
                if (tile.OrderId is { } billOrder)
                {
                    await RunAsync(ct => Ctx.Api.RequestBillAsync(billOrder, ct));
                    // Yayın kesikse masa rengi salon yeniden okunarak gelir.
                    if (_realtime.State != RealtimeState.Connected)
                        await LoadAsync();
                }
                break;
            case TableMenuAction.PrintBill:
                if (tile.OrderId is { } orderId)
                    await RunAsync(ct => Ctx.Api.PrintBillAsync(orderId, ct));
                break;
            case TableMenuAction.Pay:
                if (tile.OrderId is not { } payOrder)
                    break;
                await Ctx.Navigator.ToPaymentAsync(payOrder);
                break;
            case TableMenuAction.MoveTable:
                if (tile.OrderId is null)
                    break;
                await GoToOrderAsync(tile);
                // The command runs only if navigation ended on an order page; otherwise the user
                // stays on whatever page opened.
                if (Ctx.Navigator.CurrentPage is OrderViewModel movePage)
                    await movePage.MoveTableCommand.ExecuteAsync(null);
                break;
            case TableMenuAction.MergeTable:
                if (tile.OrderId is null)
                    break;
                await GoToOrderAsync(tile);
                if (Ctx.Navigator.CurrentPage is OrderViewModel mergePage)
                    await mergePage.MergeTableCommand.ExecuteAsync(null);
                break;
            case TableMenuAction.ShowRequests:
                await ShowRequestsForTableAsync(tile);
                break;
            case TableMenuAction.OpenOrder:
                await GoToOrderAsync(tile);
                break;
            case TableMenuAction.ChangeWaiter:
                if (tile.OrderId is null)
                    break;
                await GoToOrderAsync(tile);
                if (Ctx.Navigator.CurrentPage is OrderViewModel waiterPage)
                    await waiterPage.ChangeWaiterCommand.ExecuteAsync(null);
                break;
        }
    }

    /// <summary>
    /// Stores the selection statically so LoadAsync can reselect it; clearing the selection stores
    /// null.
    /// </summary>
    partial void OnSelectedAreaChanged(AreaTabViewModel? value) => _lastAreaId = value?.Id;

}
