/*
 * Runs the delivery operations board. It loads channel delivery orders and open delivery-type
 * orders from the API and keeps them in a flat observable list. Realtime receive and change events
 * become single-order refreshes, which Upsert merges into that list. Arriving on the page
 * subscribes to the realtime events, does a full load and starts a one-second countdown loop;
 * leaving the page unsubscribes. Each state-changing command sends one request and passes the
 * returned order back through Upsert, so the list, the selection and the detail lines are updated
 * along one path. Orders seen in a finished state are remembered for the session and left out of
 * later loads.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Customers;
using Galvotec.Pos.Contracts.Delivery;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Services.Realtime;

namespace Galvotec.Pos.Desktop.ViewModels;

/// <summary>
/// Operasyon panosu: kanal sipariş listesi + seçili siparişin detayı ve her durum
/// için tek eylem. Canlı akış tüm kanalın ortak düz listesi; filtreler bu listenin/kartların üstünde.
/// </summary>
public sealed partial class DeliveryViewModel : PageViewModel
{
    private readonly IRealtimeService _realtime;

    // Yenilemenin eşi kart değil sayfa (GET /api/delivery/orders): geç dönen eski istek
    // listeyi yeni isteğin üstüne yazmasın diye her yükleme bir sıra numarası alır.
    private int _channelLoadSeq;
    private readonly INotificationCenter? _notifications;

    /// <summary>
    /// The notification center is optional; when it is null, ChangeAsync skips the update
    /// notification and everything else works the same.
    /// </summary>
    public DeliveryViewModel(PageContext ctx, IRealtimeService realtime, INotificationCenter? notifications = null) : base(ctx)
    {
        _realtime = realtime;
        _notifications = notifications;
    }

    public override string Title => Strings.Delivery_Title;

    /// <summary>
    /// Read from the session on every access; it gates NewPhoneOrderAsync.
    /// </summary>
    public bool CanOrder => Ctx.Session.Has(Contracts.Permission.OrderCreate);
    /// <summary>
    /// Gates reading the store settings, toggling the store and opening the caller ID settings.
    /// </summary>
    public bool CanManageStore => Ctx.Session.Has(Contracts.Permission.ManageSettings);

    // Kapanan siparişleri aynı oturumda tekrar ekrana getirmez; ilk açılışa dokunmaz (bkz. Upsert).
    private readonly HashSet<Guid> _finishedIds = [];
    /// <summary>
    /// Courier names offered in the picker, compared case-insensitively in the current culture, so
    /// "ali" and "Ali" are one entry. It is filled from names seen on orders and from the courier
    /// list, and inactive couriers are removed from it.
    /// </summary>
    private readonly HashSet<string> _couriers = new(StringComparer.CurrentCultureIgnoreCase);
    // Tanımlı kurye → Id (acele seçimi için; listede yoksa isimle geçer, eski davranış).
    private readonly Dictionary<string, Guid> _courierIds = new(StringComparer.CurrentCultureIgnoreCase);

    /// <summary>Kanal siparişleri — düz liste (gruplama yok); filtreler kartların üstünde.</summary>
    public ObservableCollection<DeliveryOrderItem> ChannelOrders { get; } = [];

    /// <summary>
    /// Setting this runs OnSelectedChanged, which fetches the detail lines for the newly selected
    /// order.
    /// </summary>
    [ObservableProperty] private DeliveryOrderItem? _selected;

    partial void OnSelectedChanged(DeliveryOrderItem? value)
    {
        // The fetch is not awaited. It checks Selected again after its request, so a late response
        // for an order that is no longer selected is dropped.
        _ = LoadSelectedLinesAsync(value);
    }

    /// <summary>Telefon numarası / müşteri arama kutusu.</summary>
    [ObservableProperty] private string _phoneSearch = string.Empty;

    /// <summary>Durum şeridi: yerel sayaçlar + canlı yap/sun + tüketim.</summary>
    [ObservableProperty] private DeliveryStatusDto? _status;
    /// <summary>
    /// Holds the first failing condition, checked in the order Enabled, Licensed, Configured; it is
    /// null when all three pass.
    /// </summary>
    [ObservableProperty] private string? _channelProblem;

    /// <summary>Kanal ekranının üstündeki düz durum notu (yöneticiye yol gösterir).</summary>
    [ObservableProperty] private string? _connectionText;

    /// <summary>Kanal modülü kullanılabilir mi (lisanslı ve açık).</summary>
    [ObservableProperty] private bool _channelsAvailable = true;

    /// <summary>Mağaza açık mı — iki ayrı siparişi işleyen ayrı kanalların toplu açık/kapalı
    /// anahtarı. null = mağaza ayarları okunamadı.</summary>
    [ObservableProperty] private bool? _storeOpen;

    /// <summary>Açık kanal siparişleri — masa paneli/siparişler gibi ortak servis sınavı.</summary>
    public ObservableCollection<OrderSummaryDto> OpenDeliveryOrders { get; } = [];

    /// <summary>Seçili siparişin kalemleri, PDF ile aynı tek nota indirigenmiş metinleriyle.</summary>
    public ObservableCollection<string> SelectedLines { get; } = [];

    public override async Task OnNavigatedToAsync()
    {
        // Handlers are attached before the first load so that events arriving during LoadAsync are
        // not lost.
        _realtime.DeliveryOrderReceived += OnDeliveryEvent;
        _realtime.DeliveryOrderChanged += OnDeliveryEvent;
        _realtime.Resynced += OnResynced;
        await LoadAsync();
        // The loop is not awaited and runs until PageToken is cancelled.
        _ = TickLoopAsync(PageToken);
    }

    public override void OnNavigatedFrom()
    {
        // Removing the handlers stops the realtime service from calling this instance after the
        // page is left.
        _realtime.DeliveryOrderReceived -= OnDeliveryEvent;
        _realtime.DeliveryOrderChanged -= OnDeliveryEvent;
        _realtime.Resynced -= OnResynced;
        base.OnNavigatedFrom();
    }

    /// <summary>
    /// A resync reloads everything instead of patching single orders.
    /// </summary>
    private void OnResynced(object? sender, EventArgs e) => _ = LoadAsync();

    /// <summary>
    /// Geri sayımları sunucuya sormadan 1 sn'de bir ilerletir; yenilemenin yerini tutmaz, elde var olanı sayar.
    /// </summary>
    private async Task TickLoopAsync(CancellationToken ct)
    {
        try
        {
            // The using disposes the timer when the loop ends. WaitForNextTickAsync throws
            // OperationCanceledException on cancellation, and the catch below ends the loop
            // quietly.
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            while (await timer.WaitForNextTickAsync(ct))
            {
                var now = DateTimeOffset.Now;
                // Each item recomputes its countdowns from the wall clock, so ticking makes no API
                // calls.
                foreach (var item in ChannelOrders)
                    item.Tick(now);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    [RelayCommand]
    private Task LoadAsync() => RunAsync(async ct =>
    {
        // Açık kanal siparişleri ayrı kayıttır; kanal listesiyle birlikte istenir.
        var openTask = Ctx.Api.GetOrdersAsync(new OrderQuery { OpenOnly = true, Type = Contracts.OrderType.Delivery, PageSize = 100 }, ct);
        await LoadChannelsAsync(ct);
        // Rebuilt from scratch from that single page of results.
        OpenDeliveryOrders.Clear();
        foreach (var o in (await openTask).Items)
            OpenDeliveryOrders.Add(o);
    });

    /// <summary>Kanal siparişlerini tazeler; seçim yalnız aynı sipariş varsa kalır.</summary>
    internal async Task LoadChannelsAsync(CancellationToken ct)
    {
        // Each call takes a new number, and the number is compared again after the orders request.
        // Example: load A takes 5 and load B takes 6; if A's list arrives after B's, 5 != 6 and A
        // returns without touching the list.
        var seq = ++_channelLoadSeq;
        try
        {
            var status = await Ctx.Api.GetDeliveryStatusAsync(ct);
            Status = status;
            ConnectionText = string.Format(Strings.Dlv_RelayState, RelayText(status.RelayState), status.PendingOutbox);
            ChannelProblem = !status.Enabled ? Strings.Dlv_Disabled
                : !status.Licensed ? Strings.Dlv_NotLicensed
                : !status.Configured ? Strings.Dlv_NotConfigured
                : null;
            // Availability follows only the license. A licensed module that is disabled or
            // unconfigured still shows its problem text and still loads orders.
            ChannelsAvailable = status.Licensed;
        }
        catch (ApiException ex) when (ex.Code is "license_module_disabled" or "delivery_disabled")
        {
            // Other API error codes are not caught here and reach the caller.
            ChannelProblem = ex.Code == "delivery_disabled" ? Strings.Dlv_Disabled : Strings.Dlv_NotLicensed;
            ChannelsAvailable = false;
        }
        if (!ChannelsAvailable)
        {
            // Bu modül yoksa sipariş ucu hiç denenmez.
            ChannelOrders.Clear();
            Selected = null;
            return;
        }
        // Read once per page instance while the state is unknown. A failed read leaves it null, so
        // the next load tries again.
        if (CanManageStore && StoreOpen is null)
        {
            try { StoreOpen = (await Ctx.Api.GetDeliverySettingsAsync(ct)).StoreOpen; }
            catch (ApiException) { StoreOpen = null; }
        }
        var list = await Ctx.Api.GetDeliveryOrdersAsync(activeOnly: true, ct);
        // A newer load has started since this one, so this stale result is discarded.
        if (seq != _channelLoadSeq)
            return;
        // Remembered by delivery Id before the list is cleared, so the same order can be selected
        // again.
        var keepId = Selected?.Id;
        ChannelOrders.Clear();
        var now = DateTimeOffset.Now;
        foreach (var o in list)
        {
            // Orders already seen as finished in this session never reappear, even if the server
            // still lists them.
            if (_finishedIds.Contains(o.Id))
                continue;
            var item = new DeliveryOrderItem(o);
            // Ticked before adding, so countdowns are correct as soon as the card appears.
            item.Tick(now);
            ChannelOrders.Add(item);
            if (!string.IsNullOrEmpty(o.CourierName))
                _couriers.Add(o.CourierName);
        }
        // Keeps the previous order when it is still listed, otherwise selects the first one; an
        // empty list leaves the selection null.
        Selected = ChannelOrders.FirstOrDefault(o => o.Id == keepId) ?? ChannelOrders.FirstOrDefault();
        // The courier list is refreshed after every successful channel load.
        await LoadCouriersAsync(ct);
    }

    private async Task LoadCouriersAsync(CancellationToken ct)
    {
        try
        {
            // Only the name-to-Id map is rebuilt. The name set keeps names gathered from orders
            // and only loses couriers reported as inactive.
            _courierIds.Clear();
            foreach (var c in await Ctx.Api.GetDeliveryCouriersAsync(ct))
            {
                // Active names are added trimmed, and inactive ones are removed by their trimmed
                // name.
                if (c.IsActive && !string.IsNullOrWhiteSpace(c.Name))
                    _couriers.Add(c.Name.Trim());
                else if (!c.IsActive && c.Name is { } inactiveName)
                    _couriers.Remove(inactiveName.Trim());
                // Keyed by the same trimmed name the picker shows, so AskCourierAsync can turn a
                // picked name into its Id.
                if (c.IsActive && c.Id is { } cid)
                    _courierIds[c.Name.Trim()] = cid;
            }
        }
        catch (ApiException ex) when (ex.IsNotFound || ex.Status == System.Net.HttpStatusCode.Forbidden)
        {
            // Liste yalnız önerideydi; listeden seçmek asıl yoldu.
        }
    }

    /// <summary>
    /// Any state other than the three named ones, including an empty string, is shown as offline.
    /// </summary>
    private static string RelayText(string state) => state switch
    {
        "Connected" => Strings.Conn_Online,
        "Connecting" or "Reconnecting" => Strings.Conn_Reconnecting,
        _ => Strings.Conn_Offline,
    };

    private async Task LoadSelectedLinesAsync(DeliveryOrderItem? item)
    {
        // Cleared first, so the previous order's lines disappear while the new ones load.
        SelectedLines.Clear();
        if (item is null)
            return;
        try
        {
            // Fetched by OrderId, the underlying order, and not by the delivery record's Id.
            var order = await Ctx.Api.GetOrderAsync(item.OrderId, PageToken);
            // The selection changed while the request was running, so these lines belong to an
            // order that is no longer shown.
            if (Selected?.Id != item.Id)
                return;
            // Voided lines are left out of the detail view.
            foreach (var line in order.Lines.Where(l => l.Status != Contracts.LineStatus.Voided))
            {
                var name = line.PortionName is { Length: > 0 }
                    ? $"{line.ProductName} ({line.PortionName})"
                    : line.ProductName;
                var mods = ModifierText.Format(line.Modifiers);
                // Quantity uses up to three decimals with trailing zeros dropped, so 2 shows as
                // "2". Modifiers go on a second indented line joined with " · ", and a note goes
                // on a third line in quotes.
                SelectedLines.Add(
                    $"{line.Quantity.ToString("0.###", Money.Turkish)} × {name}  {Money.Format(line.TotalAmount)}" +
                    (mods.Count > 0 ? "\n      " + string.Join(" · ", mods) : string.Empty) +
                    (string.IsNullOrWhiteSpace(line.Note) ? string.Empty : "\n      “" + line.Note + "”"));
            }
        }
        catch (OperationCanceledException)
        {
            // Seçim/sayfa değişti; eskinin kendisine sahip olmadığı bir iptal özel bir öneri değildir.
        }
        catch (Exception)
        {
            // Detay yalnız ayrıntı şeridini besler; listeyi/eylemleri bunun açılmamasına bağlamak yanlış —
            // okumak yalnız panoya bakan kasayı da yetkisiz saymaya yol açıyordu.
            if (Selected?.Id == item.Id)
                SelectedLines.Add("Sipariş ayrıntısı okunamadı.");
        }
    }

    private void OnDeliveryEvent(object? sender, DeliveryOrderEvent e)
    {
        // A Received status marks the event as a new arrival.
        _ = RefreshOneAsync(e.Id, e.Status == DeliveryOrderStatus.Received);
    }

    internal async Task RefreshOneAsync(Guid id, bool isNew)
    {
        try
        {
            var dto = await Ctx.Api.GetDeliveryOrderAsync(id, PageToken);
            // Yeni gelen sipariş, seçili bir yeni sipariş yoksa seçilir.
            var arrivedFinished = isNew && Selected is null or { IsNew: false };
            Upsert(dto, select: arrivedFinished);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            // Tekil okuma bir sipariş için geçici de olsa düşer; panonun kapanması bunun sonucu olmamalı.
            // Bunun yerine tam liste yeniden okunur.
            try { await LoadChannelsAsync(PageToken); }
            catch (Exception) { /* bağlantı yoksa oturum olayı oradan toplanır */ }
        }
    }

    internal void Upsert(DeliveryOrderDto dto, bool select = false)
    {
        var item = ChannelOrders.FirstOrDefault(o => o.Id == dto.Id);
        // Delivered, Rejected and Cancelled count as finished.
        var finished = dto.Status is DeliveryOrderStatus.Delivered or DeliveryOrderStatus.Rejected or DeliveryOrderStatus.Cancelled;
        // Once an Id is recorded as finished, any later non-finished DTO for it is ignored.
        if (finished)
            _finishedIds.Add(dto.Id);
        else if (_finishedIds.Contains(dto.Id))
            return;
        if (finished)
        {
            if (item is not null)
            {
                // The finished order leaves the list; if it was selected, the selection moves to
                // the first remaining order or to null.
                ChannelOrders.Remove(item);
                if (ReferenceEquals(Selected, item))
                    Selected = ChannelOrders.FirstOrDefault();
            }
            return;
        }
        if (item is null)
        {
            item = new DeliveryOrderItem(dto);
            // Üst kartlar önce yeni olanları gösterir.
            ChannelOrders.Insert(dto.Status is DeliveryOrderStatus.Received ? 0 : ChannelOrders.Count, item);
        }
        else
        {
            // The existing item is updated in place, so it keeps its position and stays the same
            // object that Selected may point to.
            item.Dto = dto;
        }
        item.Tick(DateTimeOffset.Now);
        if (!string.IsNullOrEmpty(dto.CourierName))
            _couriers.Add(dto.CourierName);
        // The item is selected when asked or when nothing is selected. If it is already the
        // selected item, its lines are reloaded directly, because assigning the same item again
        // would not run OnSelectedChanged.
        if (select || Selected is null)
            Selected = item;
        else if (ReferenceEquals(Selected, item))
            _ = LoadSelectedLinesAsync(item);
    }

    /// <summary>
    /// Shared path for mutating commands: the returned order is merged and selected, then passed to
    /// the notification center. The busy text is handed to RunAsync.
    /// </summary>
    private Task ChangeAsync(Func<CancellationToken, Task<DeliveryOrderDto>> change, string? busy = null)
        => RunAsync(async ct =>
        {
            var dto = await change(ct);
            Upsert(dto, select: true);
            _notifications?.OnDeliveryOrderUpdated(dto);
        }, busyText: busy);

    /// <summary>Kabul: hazırlama süresi (dk) ister. Panodan da, masa paneli bildirim balonundan da gelir.</summary>
    [RelayCommand]
    private async Task AcceptAsync(DeliveryOrderItem? o)
    {
        if (o is null)
            return;
        // Defaults to 20 minutes when the order has no stored preparation time; a cancelled dialog
        // aborts the accept.
        var minutes = await Ctx.Dialogs.AskAmountAsync(Resources.Strings.Dlv_PrepMinutes, o.Dto.PreparationMinutes ?? 20);
        if (minutes is null)
            return;
        // Clamped to 1–240 and truncated to whole minutes, so 0 becomes 1, 500 becomes 240 and
        // 12.7 becomes 12.
        var request = new AcceptDeliveryOrderRequest { PreparationMinutes = (int)Math.Clamp(minutes.Value, 1, 240) };
        await ChangeAsync(ct => Ctx.Api.AcceptDeliveryOrderAsync(o.Id, request, ct));
    }

    private async Task<RejectDeliveryOrderRequest?> AskRejectReasonAsync(string title)
    {
        // One option per enum value, each paired with its display text.
        var reasons = Enum.GetValues<DeliveryRejectReason>().Select(r => new ReasonOption<DeliveryRejectReason>(r, DeliveryTexts.RejectReason(r))).ToList();
        var picked = await Ctx.Dialogs.PickAsync(title, reasons, r => r.Text);
        if (picked is null)
            return null;
        string? note = null;
        // "Other" requires a free-text note; a blank note cancels the whole reject or cancel.
        if (picked.Value == DeliveryRejectReason.Other)
        {
            // Serbest neden olmadan personel yalnız "Diğer" tıklayıp nedeni boş bırakabiliyordu.
            note = await Ctx.Dialogs.AskTextAsync(title, maxLength: 200);
            if (string.IsNullOrWhiteSpace(note))
                return null;
        }
        return new RejectDeliveryOrderRequest { Reason = picked.Value, Note = note };
    }

    [RelayCommand]
    private async Task RejectAsync(DeliveryOrderItem? o)
    {
        // The item's CanReject flag blocks rejection when it is not allowed.
        if (o is null || !o.CanReject)
            return;
        var request = await AskRejectReasonAsync(Strings.Delivery_RejectTitle);
        if (request is null)
            return;
        await ChangeAsync(ct => Ctx.Api.RejectDeliveryOrderAsync(o.Id, request, ct));
    }

    /// <summary>
    /// Kesin iptal: yönetici onayıyla.
    /// </summary>
    [RelayCommand]
    private async Task CancelOrderAsync(DeliveryOrderItem? o)
    {
        if (o is null || !o.CanCancel)
            return;
        var request = await AskRejectReasonAsync(Strings.Dlv_CancelTitle);
        if (request is null)
            return;
        await RunAsync(async ct =>
        {
            // Runs the cancel under an OrderVoid approval, passing the approver's PIN into the
            // call. Only a completed, non-null result is merged, and unlike ChangeAsync no
            // notification is raised.
            var result = await Ctx.Approvals.RunAsync(
                Contracts.Permission.OrderVoid,
                Strings.Dlv_CancelTitle,
                pin => Ctx.Api.CancelDeliveryOrderAsync(o.Id, request, pin, ct));
            if (result.Completed && result.Value is not null)
                Upsert(result.Value, select: true);
        });
    }

    /// <summary>Sonraki durum eylemi — eylem, ekranda olan siparişe aittir.</summary>
    [RelayCommand]
    private async Task AdvanceAsync(DeliveryActionViewModel? action)
    {
        // The action always applies to the order currently selected, not to an order passed as a
        // parameter.
        var o = Selected;
        if (action is null || o is null)
            return;
        if (action.Status == DeliveryOrderStatus.Accepted)
        {
            // Accepting needs the preparation-time dialog, so it goes through AcceptAsync.
            await AcceptAsync(o);
            return;
        }
        // A courier-fulfilled order with no courier must get one before it can be marked ready.
        // The assignment is sent first and then execution continues to the advance; picking no
        // courier stops both.
        if (action.Status == DeliveryOrderStatus.Ready && o.Courier is null && o.Dto.Fulfillment == DeliveryFulfillment.Courier)
        {
            AssignCourierRequest? courier = await AskCourierAsync();
            if (courier is null)
                return;
            await ChangeAsync(ct => Ctx.Api.AssignCourierAsync(o.Id, courier, ct));
        }
        // Kanal ödemeyi üzerine almadıysa "Sunuldu" ödemesiz kapatır; tahsilat yolu ödeme ekranıdır.
        if (action.Status == DeliveryOrderStatus.Delivered && o.NeedsPayment)
        {
            await Ctx.Dialogs.ShowMessageAsync(Strings.Delivery_Title,
                string.Format(Strings.Dlv_Collect, Money.Format(o.Dto.OrderBalance)));
            return;
        }
        await ChangeAsync(ct => Ctx.Api.AdvanceDeliveryOrderAsync(o.Id, action.Status, ct),
            busy: action.Status == DeliveryOrderStatus.Delivered ? Strings.Okc_WaitReceipt : null);
    }

    private async Task<AssignCourierRequest?> AskCourierAsync()
    {
        // Tanımlı kurye listesi; açılış şeridindeki yazı alanı yerine gerçek bir seçim.
        var list = _couriers.OrderBy(c => c, StringComparer.CurrentCultureIgnoreCase)
            .Append(Strings.Dlv_NewCourier).ToList();
        var picked = await Ctx.Dialogs.PickAsync(Strings.Delivery_CourierTitle, list, c => c);
        if (picked is null)
            return null;
        if (picked == Strings.Dlv_NewCourier)
        {
            var name = await Ctx.Dialogs.AskTextAsync(Strings.Delivery_CourierTitle, maxLength: 60);
            // A typed name is trimmed and sent without an Id; a blank name cancels.
            return string.IsNullOrWhiteSpace(name) ? null : new AssignCourierRequest { CourierName = name.Trim() };
        }
        return new AssignCourierRequest
        {
            CourierName = picked,
            CourierId = _courierIds.TryGetValue(picked, out var cid) ? cid : null,
        };
    }

    [RelayCommand]
    private async Task AssignCourierAsync(DeliveryOrderItem? o)
    {
        if (o is null)
            return;
        AssignCourierRequest? courier = await AskCourierAsync();
        if (courier is null)
            return;
        await ChangeAsync(ct => Ctx.Api.AssignCourierAsync(o.Id, courier, ct));
    }

    /// <summary>Kuyruktaki uzak red. Gerçek ret gösterildikten sonra ayrı bir POST ile kapanır.</summary>
    [RelayCommand]
    private async Task AckRelayRejectionAsync(DeliveryOrderItem? o)
    {
        // Runs only while a relay rejection is pending acknowledgement.
        if (o is null || !o.Dto.RelayRejectionPending)
            return;
        await RunAsync(async ct =>
        {
            await Ctx.Api.AckDeliveryRelayRejectionAsync(o.Id, ct);
            var fresh = await Ctx.Api.GetDeliveryOrderAsync(o.Id, ct);
            // The acknowledged order is re-read and merged; it is reselected only if it was
            // already selected.
            Upsert(fresh, select: ReferenceEquals(Selected, o));
        });
    }

    [RelayCommand]
    private async Task ReprintDeliveryTicketAsync(DeliveryOrderItem? o)
    {
        if (o is null)
            return;
        // The operator must confirm before the ticket is printed again.
        if (!await Ctx.Dialogs.ConfirmAsync("Yeniden bas", string.Format("{0} fişi daha önce basıldı. Yeni fişte \"YENİDEN BASIM\" yazar.", o.Code)))
            return;
        // The reprint is sent by OrderId.
        await RunAsync(ct => Ctx.Api.ReprintDeliveryTicketAsync(o.OrderId, ct));
    }

    [RelayCommand]
    private Task TakePaymentAsync(DeliveryOrderItem? o)
        => o is null ? Task.CompletedTask : Ctx.Navigator.ToPaymentAsync(o.OrderId);

    [RelayCommand]
    private Task OpenChannelOrderAsync(DeliveryOrderItem? o)
        => o is null ? Task.CompletedTask
            : Ctx.Navigator.ToOrderAsync(new OrderContext { OrderId = o.OrderId, Type = Contracts.OrderType.Channel });

    [RelayCommand]
    private async Task ToggleStoreAsync()
    {
        // Does nothing when the user lacks permission or the store state is unknown.
        if (!CanManageStore || StoreOpen is not { } open)
            return;
        await RunAsync(async ct =>
        {
            await Ctx.Api.SetStoreStatusAsync(new DeliveryStoreStatusRequest { IsOpen = !open }, ct);
            // The local state flips only after the request has succeeded.
            StoreOpen = !open;
        });
    }

    /// <summary>
    /// Arayan kimliği ayarları — yalnız mağazayı yönetebilen kullanıcıya açılır.
    /// </summary>
    [RelayCommand]
    private Task OpenCallerIdSettingsAsync()
        => CanManageStore ? Ctx.Dialogs.ShowCallerIdSettingsAsync() : Task.CompletedTask;

    /// <summary>Telefon siparişi: müşteri ve adres seçilip teslimat siparişi açılır.</summary>
    [RelayCommand]
    private async Task NewPhoneOrderAsync()
    {
        if (!CanOrder)
            return;
        // The customer picker starts from the current search text.
        var summary = await Ctx.Dialogs.PickCustomerAsync(PhoneSearch);
        if (summary is null)
            return;
        CustomerDto? customer = null;
        // Stops when the request fails or returns no customer.
        if (!await RunAsync(async ct => { customer = await Ctx.Api.GetCustomerAsync(summary.Id, ct); }) || customer is null)
            return;
        // With no saved address nothing is picked, with one it is used directly, and with several
        // the user chooses one.
        CustomerAddressDto? address = customer.Addresses.Count switch
        {
            0 => null,
            1 => customer.Addresses[0],
            _ => await Ctx.Dialogs.PickAsync(Strings.Delivery_AddressTitle, customer.Addresses, a => a.Title, a => a.AddressLine),
        };
        // Without a saved address a free-text address is required; leaving it blank cancels.
        var extra = address is null ? await Ctx.Dialogs.AskTextAsync(Strings.Delivery_AddressTitle, maxLength: 300) : null;
        if (address is null && string.IsNullOrWhiteSpace(extra))
            return;
        // Cleared before navigating, so the box is empty when the user comes back.
        PhoneSearch = string.Empty;
        await Ctx.Navigator.ToOrderAsync(new OrderContext
        {
            Type = Contracts.OrderType.Delivery,
            CustomerId = customer.Id,
            CustomerAddressId = address?.Id,
            CustomerName = customer.Name,
            DeliveryAddress = extra ?? address?.AddressLine,
            ChannelName = Strings.Delivery_Phone,
        });
    }

    [RelayCommand]
    private Task OpenOrderAsync(OrderSummaryDto? o)
        => o is null ? Task.CompletedTask : Ctx.Navigator.ToOrderAsync(new OrderContext { OrderId = o.Id, Type = o.Type });

    /// <summary>F5 yenile · F3 telefon siparişi · Enter kabul · Esc masalara.</summary>
    public override bool HandleShortcut(System.Windows.Input.Key key, System.Windows.Input.ModifierKeys modifiers)
    {
        // Any modifier key means the shortcut is not handled here.
        if (modifiers != System.Windows.Input.ModifierKeys.None)
            return false;
        switch (key)
        {
            case System.Windows.Input.Key.F5:
                LoadAsync();
                return true;
            case System.Windows.Input.Key.Escape:
                Ctx.Navigator.ToFloorAsync();
                return true;
            case System.Windows.Input.Key.F3:
                NewPhoneOrderAsync();
                return true;
            case System.Windows.Input.Key.Enter:
                // Enter accepts only a selected order that is still new; otherwise the key is left
                // unhandled.
                if (Selected is { IsNew: true } o)
                {
                    AcceptAsync(o);
                    return true;
                }
                return false;
        }
        return false;
    }
}

/// <summary>İptal/red/mağaza neden listesi; "Diğer"de serbest yazı istenir.</summary>
public sealed record ReasonOption<T>(T Value, string Text);
