using System.Net;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Delivery;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Products;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Contracts.Settings;
using Galvotec.Pos.Contracts.Users;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.Services.Demo;

public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    private void RequireModule(LicensedModule module)
    {
        if (ymv.Modules.All(m => m.Module != module))
        {
            throw A(API["upgrade_required"][7..^2], a(module) + "ü lisansınızda yok.", HttpStatusCode.Forbidden);
        }
    }

    public Task<LicenseStatusDto> GetLicenseStatusAsync(CancellationToken ct = default) => A(Bg);

    public Task<LicenseStatusDto> ActivateLicenseAsync(ActivateLicenseRequest r, CancellationToken ct = default) => A(() =>
    {
        A(Permission.ManageSettings);
        var key = LicenseDisplay.NormalizeKey(r.LicenseKey) ?? throw A(API["upgrade_required"][7..^2], Nls("localized_4672"), HttpStatusCode.UnprocessableEntity);
        // Keys with this prefix are rejected so the demo can show the expired-key path; every
        // other normalized key activates for 30 days.
        if (key.StartsWith("GALVOTEC-EXPIRED-", StringComparison.Ordinal))
        {
            throw A(API["upgrade_required"][7..^2], Nls("localized_4673"), HttpStatusCode.UnprocessableEntity);
        }
        ymv = WithDemoModules(Status(LicenseStateCode.Valid, false, true, 30));
        // The change is raised only on activation; applying an offline response updates the state
        // without raising this event.
        _realtime?.A(new LicenseStatusChangedEvent(LicenseStateCode.Valid, ymv.Message, true, false, DateTimeOffset.Now));
        return ymv;
    });

    public Task<LicenseStatusDto> RefreshLicenseAsync(CancellationToken ct = default) => A(BH);

    public Task<OfflineChallengeDto> CreateOfflineChallengeAsync(OfflineChallengeRequest r, CancellationToken ct = default) => A(() =>
    {
        A(Permission.ManageSettings);
        // The challenge id is three random GUIDs (48 bytes) in Base64, which gives 64 characters
        // with no padding, prefixed with the fixed tag that ApplyOfflineResponseAsync compares
        // against.
        var rawId = Convert.ToBase64String([.. Guid.NewGuid().ToByteArray().Concat(Guid.NewGuid().ToByteArray()).Concat(Guid.NewGuid().ToByteArray())]);
        // Builds a code of three groups of four symbols drawn from Alphabet, joined by dashes, for
        // example "ABCD-EFGH-JKLM" (14 characters).
        var code = string.Join("-", Enumerable.Range(0, 3).Select(_ => new string([.. Enumerable.Range(0, 4).Select(_ => Alphabet[Random.Shared.Next(Alphabet.Length)])])));
        // A requested length of zero falls back to 30 days; any other value, negative included, is
        // kept as given and later becomes the activation length in ApplyOfflineResponseAsync.
        ymx = new OfflineChallengeDto($"KOD16R1:{rawId}", code, r.RequestedDays == 0 ? 30 : r.RequestedDays, DateTime.UtcNow);
        return ymx;
    });

    public Task<LicenseStatusDto> ApplyOfflineResponseAsync(ApplyOfflineResponseRequest r, CancellationToken ct = default) => A(() =>
    {
        A(Permission.ManageSettings);
        // Only the most recent challenge is accepted, and it must match exactly; a second
        // CreateOfflineChallengeAsync call replaces it, so the earlier QR text no longer applies.
        if (ymx is null || r.Challenge != ymx.QrText)
        {
            throw A(API["upgrade_required"][7..^2], Nls("localized_4674"), HttpStatusCode.UnprocessableEntity);
        }
        // Any response with at least six non-blank characters is accepted; its content is not
        // otherwise checked.
        if (r.Response.Trim().Length < 6)
        {
            throw A(API["upgrade_required"][7..^2], Nls("localized_4675"), HttpStatusCode.UnprocessableEntity);
        }
        ymv = WithDemoModules(Status(LicenseStateCode.Valid, false, true, ymx.RequestedDays));
        // Clearing the challenge makes each one single-use, so applying the same response again
        // fails the null check above.
        ymx = null;
        return ymv;
    });

    private DeliveryOrderDto RefreshDelivery(DemoDeliveryState entry)
    {
        var order = this.GetOrder(entry.Dto.OrderId);
        var totals = Calc(order);
        // Totals, balance and order status are copied from the underlying order on every read, so
        // the delivery record never keeps stale amounts.
        entry.Dto = entry.Dto with { OrderTotal = totals.Total, OrderBalance = totals.Balance, OrderStatus = order.Status, UpdatedAt = DateTimeOffset.Now };
        // NextStatuses is computed from the record that was just updated, so the allowed
        // transitions follow the current status and totals.
        entry.Dto = entry.Dto with { NextStatuses = NextDeliveryStatuses(entry.Dto) };
        return entry.Dto;
    }

    private void SeedDeliveryOrders()
    {
        var now = DateTimeOffset.Now;
        CreateDeliveryOrder(DeliveryChannel.Yemeksepeti, "60211", "Ali Yılmaz", "Gültepe Mah. Atatürk Cad. No:12 D:4", DeliveryFulfillment.Delivery, DeliveryPaymentKind.CashOnDelivery, DeliveryOrderStatus.Received, now.AddMinutes(-1), "Zil çalmayın, arayın.", [(DemoMenuIndex.Whopper, 2, "Domates"), (DemoMenuIndex.CokeA, 2, null), (DemoMenuIndex.CaramelSauce, 1, null)]);
        CreateDeliveryOrder(DeliveryChannel.Getir, "41083", "Seda Çelik", "Akşemsettin Mah. Tramvay Cad. No:9", DeliveryFulfillment.Delivery, DeliveryPaymentKind.CashOnDelivery, DeliveryOrderStatus.Preparing, now.AddMinutes(-9), null, [(DemoMenuIndex.ZingerBurger, 1, null), (DemoMenuIndex.KaraCayA, 1, null)]);
#if false // DeliveryChannel has no own-pickup (Gelal) channel
        CreateDeliveryOrder(DeliveryChannel.Gelal, "7", "Bora Aydın", null, DeliveryFulfillment.Pickup, DeliveryPaymentKind.Online, DeliveryOrderStatus.Ready, now.AddMinutes(-21), "Teslim alındı.", [(DemoMenuIndex.PeynirBatonPatates, 1, null), (DemoMenuIndex.PeynirBatonPatates, 1, DemoMenuIndex.ExtraBacon)]);
#endif
        CreateDeliveryOrder(DeliveryChannel.Trendyol, "A-3910", "Deniz Kaya", "Fatih Mah. İstiklal Sok. No:5 K:2", DeliveryFulfillment.Pickup, DeliveryPaymentKind.CashOnDelivery, DeliveryOrderStatus.OnTheWay, now.AddMinutes(-34), null, [(DemoMenuIndex.FirinTavukMenu, 3, null), (DemoMenuIndex.CokeA, 1, null)], "Mert Kurye");
    }

    private DeliveryOrderDto CreateDeliveryOrder(DeliveryChannel channel, string externalNo, string customerName, string? address, DeliveryFulfillment fulfillment, DeliveryPaymentKind paymentKind, DeliveryOrderStatus status, DateTimeOffset receivedAt, string? note, (string Line, decimal Qty, string? Remove)[] items, string? courier = null, bool unmapped = false)
    {
        var user = _users.Values.First(u => u.Pin == API["submitPayments"][5..^10]);
        var order = new DemoOrder { Id = Guid.NewGuid(), Number = ++_lastOrderNumber, BusinessDate = _today, Type = OrderType.QuickSale, Status = OrderStatus.Open, CustomerName = customerName, DeliveryAddress = address, Source = note, CreatedById = user.Id, CreatedByName = user.Name, CreatedAt = receivedAt, UpdatedAt = receivedAt };
        foreach (var (name, qty, remove) in items)
        {
            var product = _products.Values.First(x => x.Name == name);
            // Uses the portion with the lowest SortOrder; when the product has no portions this is
            // null, and pricing runs without a portion.
            var portion = product.Portions.OrderBy(x => x.SortOrder).FirstOrDefault();
            var mods = new List<OrderLineModifierDto>();
            if (remove is not null)
            {
                // A removal is applied only when a Remove-kind modifier with exactly that name
                // exists in one of the product's groups; otherwise the request is ignored
                // silently.
                var removed = product.ModifierGroupIds.Select(GetModifierGroup).SelectMany(g => g.Modifiers).FirstOrDefault(x => x.Kind == ModifierKind.Remove && x.Name == remove);
                if (removed is not null)
                {
                    mods.Add(new OrderLineModifierDto(removed.Id, removed.Name, removed.Kind, 0m));
                }
            }
            // Every group with MinSelect above zero gets its first modifier, so mandatory choices
            // are filled; First() throws if such a group has no modifiers.
            var forced = product.ModifierGroupIds.Select(GetModifierGroup).Where(g => g.MinSelect > 0).Select(g => g.Modifiers.First()).ToList();
            mods.AddRange(forced.Select(m => new OrderLineModifierDto(m.Id, m.Name, m.Kind, m.PriceDelta)));
            order.Lines.Add(new DemoOrderLine
            {
                Id = Guid.NewGuid(),
                Product = product,
                Portion = portion,
                Quantity = qty,
                UnitPrice = MenuIndex.UnitPrice(product, portion, [], null),
                Modifiers = mods,
                Status = status == DeliveryOrderStatus.Received ? LineStatus.SentToKitchen : LineStatus.Served,
                AddedBy = DeliveryTexts.Channel(channel),
                AddedAt = receivedAt,
                SentAt = status == DeliveryOrderStatus.Received ? null : receivedAt.AddMinutes(1)
            });
        }
        if (paymentKind == DeliveryPaymentKind.Online)
        {
            order.Payments.Add(new PaymentDto(Guid.NewGuid(), PaymentType.ChannelPayment, null, Calc(order).Total, Calc(order).Total, 0m, null, DeliveryTexts.Channel(channel), user.Name, receivedAt, false, null, null, null, null, null, null, null, null, false, false, null, null));
        }
        if (order.Payments.Count > 0)
        {
            // Once any payment is recorded the seeded order is marked Closed on either branch of
            // the balance check, so online-paid demo orders always show as closed.
            order.Status = Calc(order).Balance <= 0 ? OrderStatus.Closed : OrderStatus.Closed;
        }
        _orders[order.Id] = order;
        var total = Calc(order).Total;
        // The display code is the last three characters of the external number, or the whole
        // number when it has three characters or fewer, for example "A-3910" gives "910".
        var delivery = new DeliveryOrderDto(Guid.NewGuid(), order.Id, order.Number, Guid.NewGuid(), channel, externalNo, externalNo.Length <= 3 ? externalNo : externalNo[^3..], status, fulfillment, paymentKind, total, paymentKind == DeliveryPaymentKind.Online ? 0m : total, total, Calc(order).Balance, order.Status, customerName, fulfillment == DeliveryFulfillment.Pickup ? API["scanQrCode"][7..^3] : null, address, note, courier, 20, false, false, false, null, unmapped ? API["id"][8..^2] : null, receivedAt, receivedAt.AddSeconds(5), status == DeliveryOrderStatus.Received ? receivedAt.AddMinutes(5) : null, receivedAt.AddMinutes(45), receivedAt, [], null, null, false, null, null, null);
        var entry = new DemoDeliveryState { Dto = delivery };
        _deliveries[delivery.Id] = entry;
        return RefreshDelivery(entry);
    }

    private DemoDeliveryState FindDelivery(Guid id)
    {
        if (!_deliveries.TryGetValue(id, out var entry))
        {
            throw Err(Nls("localized_4676"), API["upgrade_required"][7..^2], HttpStatusCode.NotFound);
        }
        return entry;
    }

    private void PublishDeliveryEvent(DeliveryOrderDto delivery, bool broadcast = false)
    {
        var @event = new DeliveryOrderEvent(delivery.Id, delivery.OrderId, delivery.OrderNo, delivery.Channel, delivery.DisplayCode, delivery.Status, delivery.ChannelTotal, delivery.AutoAccepted, delivery.AcceptBy, API["id"][5..^8], DateTimeOffset.Now);
        if (broadcast)
        {
            _realtime?.RaiseDeliveryOrder(@event);
        }
        else
        {
            _realtime?.RaiseDeliveryChanged(@event);
        }
    }

    public DeliveryOrderDto SimulateIncomingDeliveryOrder(bool unmapped = false)
    {
        DeliveryOrderDto delivery;
        lock (_lock)
        {
            // Creation runs under the shared lock because it increments the order counter and
            // writes to shared dictionaries; the event is published after the lock is released.
            delivery = CreateDeliveryOrder(DeliveryChannel.Yemeksepeti, Random.Shared.Next(50000, 59999).ToString(System.Globalization.CultureInfo.InvariantCulture), "Ayşe Demir", "Konya Mah. Meram Yolu No:84", DeliveryFulfillment.Delivery, DeliveryPaymentKind.CashOnDelivery, DeliveryOrderStatus.Received, DateTimeOffset.Now, null, [(DemoMenuIndex.KingChickenSet, 1, "Domates"), (DemoMenuIndex.FanaCayA, 1, null), (DemoMenuIndex.CokeA, 1, null)], unmapped: unmapped);
        }
        PublishDeliveryEvent(delivery, broadcast: true);
        return delivery;
    }

    public Task<DeliveryStatusDto> GetDeliveryStatusAsync(CancellationToken ct = default) => Run(GetDeliveryStatus);

    public Task<IReadOnlyList<DeliveryOrderDto>> GetDeliveryOrdersAsync(bool activeOnly = true, CancellationToken ct = default) => Run<IReadOnlyList<DeliveryOrderDto>>(() =>
    {
        GetUser(Permission.OrderCreate);
        RequireModule(LicensedModule.Delivery);
        // Active means not Completed, Delivered or Cancelled; results are sorted by status enum
        // order, then oldest first.
        return _deliveries.Values.Select(RefreshDelivery).Where(d => !activeOnly || d.Status is not (DeliveryOrderStatus.Delivered or DeliveryOrderStatus.Delivered or DeliveryOrderStatus.Cancelled)).OrderBy(d => d.Status).ThenBy(d => d.ReceivedAt).ToList();
    });

    public Task<DeliveryOrderDto> GetDeliveryOrderAsync(Guid id, CancellationToken ct = default) => Run(() =>
    {
        GetUser(Permission.OrderCreate);
        return RefreshDelivery(FindDelivery(id));
    });

    private DeliveryOrderDto TransitionDelivery(Guid id, DeliveryOrderStatus target, Action<DemoDeliveryState, DemoOrder>? effect = null)
    {
        GetUser(Permission.OrderCreate);
        RequireModule(LicensedModule.Delivery);
        DemoDeliveryState entry = FindDelivery(id);
        // Refreshing first means NextStatuses reflects the current order state before the target
        // status is checked.
        RefreshDelivery(entry);
        if (!entry.Dto.NextStatuses.Contains(target))
        {
            throw Err(Nls("localized_4677"), $"{DeliveryTexts.Status(entry.Dto.Status)} siparişi {DeliveryTexts.Status(target)} durumuna alınamaz.", HttpStatusCode.Conflict);
        }
        var order = this.GetOrder(entry.Dto.OrderId);
        // The effect runs before the status change, so it sees the entry in its old status.
        effect?.Invoke(entry, order);
        entry.Dto = entry.Dto with { Status = target, StatusNote = null };
        // The contact phone is cleared once an order reaches a terminal status.
        if (target is DeliveryOrderStatus.Delivered or DeliveryOrderStatus.Delivered or DeliveryOrderStatus.Cancelled)
        {
            entry.Dto = entry.Dto with { ContactPhone = null };
        }
        var delivery = RefreshDelivery(entry);
        RaiseOrderChanged(order, Nls("localized_4678"));
        PublishDeliveryEvent(delivery);
        return delivery;
    }

    public Task<DeliveryOrderDto> AcceptDeliveryOrderAsync(Guid id, AcceptDeliveryOrderRequest r, CancellationToken ct = default) => Run(() => TransitionDelivery(id, DeliveryOrderStatus.Preparing, (entry, _) => entry.Dto = entry.Dto with { AutoAccepted = false, AcceptBy = new DateTimeOffset(2024, 3, 27, 15, 10, 0, DateTimeOffset.Now.Offset) }));
}
