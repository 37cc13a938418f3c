using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Delivery;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.Loyalty;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Desktop.Services.Api;
using System.Net;
using OrderDemo = Galvotec.Pos.Desktop.Services.Demo.DemoPosApi.DemoOrder;

namespace Galvotec.Pos.Desktop.Services.Demo;

public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    #region Kurye

    public Task<DeliveryOrderDto> RejectDeliveryOrderAsync(Guid id, RejectDeliveryOrderRequest r, CancellationToken ct = default) =>
        Run(() => Advance(id, DeliveryOrderStatus.Rejected, (d, o) =>
            VoidOpen(o, Domain.DeliveryTexts.RejectReason(r.Reason) + (r.Note is null ? null : " — " + r.Note))));

    public Task<DeliveryOrderDto> CancelDeliveryOrderAsync(Guid id, RejectDeliveryOrderRequest r, string? approvalPin, CancellationToken ct = default) =>
        Run(() => Advance(id, DeliveryOrderStatus.Cancelled, (d, o) =>
        {
            if (o.Lines.Any(l => l.Status is LineStatus.Preparing or LineStatus.Ready or LineStatus.Served))
                Require(Permission.OrderCreate, approvalPin, true);
            VoidOpen(o, Domain.DeliveryTexts.RejectReason(r.Reason));
        }));

    /// <summary>İptal edilmemiş satırları ve ödemeleri gerekçeyle iptal eder, siparişi iptal olarak kapatır.</summary>
    private void VoidOpen(OrderDemo o, string reason)
    {
        for (var i = 0; i < o.Payments.Count; i++)
            if (!o.Payments[i].IsVoided)
            {
                o.Payments[i] = o.Payments[i] with { IsVoided = true, VoidReason = "Sipariş iptali" };
                UndoOnAccount(o.Payments[i]);
            }
        foreach (var l in o.Lines.Where(l => l.Status != LineStatus.Voided))
        {
            var onlyStarted = l.Status != LineStatus.Served;
            l.Status = LineStatus.Voided;
            l.CancelReason = reason;
            l.CancelledBy = Me().Name;
            l.CancelledAt = DateTimeOffset.Now;
            l.CancelledAfterStart = onlyStarted;
        }
        o.Status = OrderStatus.Cancelled;
        o.CancelReason = reason;
        o.ClosedAt = DateTimeOffset.Now;
    }

    public Task<DeliveryOrderDto> AdvanceDeliveryOrderAsync(Guid id, DeliveryOrderStatus status, CancellationToken ct = default) =>
        Run(() => Advance(id, status, (d, o) => { }));

    public Task<DeliveryOrderDto> AssignCourierAsync(Guid id, AssignCourierRequest r, CancellationToken ct = default) =>
        Run(() =>
        {
            Require(Permission.OrderCreate);
            var d = Meta(id);
            LastAssignedCourierId = r.CourierId;
            var name = r.CourierName.Trim();
            if (r.CourierId is { } cid)
            {
                LoadCouriers();
                name = _couriers.FirstOrDefault(c => c.Id == cid && c.IsActive)?.Name
                    ?? throw Fail("Kurye bulunamadı.", "Geçerli bir kurye seçmelisiniz.", HttpStatusCode.UnprocessableEntity);
            }
            d.Meta = d.Meta with { CourierName = name, CourierId = r.CourierId };
            var dto = ToDeliveryDto(d);
            Audit(dto, false);
            return dto;
        });

    #endregion

    #region Otomasyon

    public Task<DeliveryAutoAcceptDto> GetDeliverySettingsAsync(CancellationToken ct = default) =>
        Run(() => _deliverySettings);

    public Task<DeliveryAutoAcceptDto> SaveDeliverySettingsAsync(DeliveryAutoAcceptDto s, CancellationToken ct = default) =>
        Run(() =>
        {
            Require(Permission.OrderCreate);
            Lic();
            _deliverySettings = s;
            return _deliverySettings;
        });

    public Task<IReadOnlyList<ChannelMenuMappingDto>> GetMenuMappingsAsync(DeliveryChannel? channel = default, CancellationToken ct = default) =>
        Run(() =>
        {
            Require(Permission.ManageMenu);
            return (IReadOnlyList<ChannelMenuMappingDto>)_menuMappings
                .Where(m => channel is null || m.Channel == channel).ToList();
        });

    public Task<IReadOnlyList<ChannelMenuMappingDto>> UpsertMenuMappingsAsync(
        UpsertChannelMenuMappingsRequest r, CancellationToken ct = default) =>
        Run(() =>
        {
            Require(Permission.ManageMenu);
            Lic();
            var result = new List<ChannelMenuMappingDto>();
            foreach (var item in r.Items)
            {
                var store = string.IsNullOrWhiteSpace(item.ChannelStoreId) ? "demo" : item.ChannelStoreId.Trim();
                _menuMappings.RemoveAll(m => m.Channel == item.Channel && m.ChannelStoreId == store
                                   && m.ChannelItemId == item.ChannelItemId && m.Kind == item.Kind);
                var product = item.ProductId is { } pid ? _products.GetValueOrDefault(pid) : null;
                var mapping = new ChannelMenuMappingDto(
                    Guid.NewGuid(), item.Channel, store, item.ChannelItemId.Trim(), item.Kind,
                    product?.Id, product?.Name, item.PortionId, item.ModifierId, null, item.Note);
                _menuMappings.Add(mapping);
                result.Add(mapping);
            }
            return (IReadOnlyList<ChannelMenuMappingDto>)result;
        });

    public Task DeleteMenuMappingAsync(Guid id, CancellationToken ct = default) =>
        Run(() =>
        {
            Require(Permission.ManageMenu);
            Lic();
            if (_menuMappings.RemoveAll(m => m.Id == id) == 0)
                throw Fail("Eşleştirme bulunamadı.", null, HttpStatusCode.NotFound);
        });

    public Task SyncDeliveryMenuAsync(CancellationToken ct = default) =>
        Run(() => { });

    public Task SetStoreStatusAsync(DeliveryStoreStatusRequest r, CancellationToken ct = default) =>
        Run(() =>
        {
            Require(Permission.OrderCreate);
            _deliverySettings = _deliverySettings with { StoreOpen = r.IsOpen };
        });

    #endregion

    #region Müşteri Kulübü

    public bool LoyaltyOnline { get => _loyaltyOnline; set => _loyaltyOnline = value; }
    public int LoyaltyOfflineCount { get => _loyaltyOfflineCount; set => _loyaltyOfflineCount = value; }
    public TimeSpan LoyaltyApprovalDelay { get => _loyaltyApprovalDelay; set => _loyaltyApprovalDelay = value; }

    public int LoyaltyCloudCalls { get => _loyaltyCloudCalls; private set => _loyaltyCloudCalls = value; }

    private static (string Card, string Name, decimal Balance) DemoCard(string raw)
    {
        var n = raw.ToUpperInvariant();
        if (n.Contains("ENGEL", StringComparison.Ordinal))
            throw Fail("Üye kartı aktif değil.", "CARD_BLOCKED", HttpStatusCode.UnprocessableEntity);
        if (n.Contains("LIMIT", StringComparison.Ordinal))
            throw Fail("Çok fazla başarısız deneme.", "RATE_LIMIT", HttpStatusCode.Conflict);
        if (n.Length == 8 && n.All(char.IsAsciiDigit))
            return ("890100 0421837", "Ayşe Demir", 750m);
        if (n.Length < 8 || !n.StartsWith("GALVOTEC-", StringComparison.Ordinal))
            throw Fail("Üye kartı bulunamadı.", "MEMBER_NOT_FOUND", HttpStatusCode.UnprocessableEntity);
        return n.Contains("YENI", StringComparison.Ordinal)
            ? ("POS-7A9X-2K8", "Demo Müşteri", 20m)
            : ("890100 0421837", "Ayşe Demir", 750m);
    }

    public Task<LoyaltyStatusDto> GetLoyaltyStatusAsync(CancellationToken ct = default) =>
        Run(() => new LoyaltyStatusDto(true, HasModule(LicensedModule.Loyalty), true, LoyaltyOnline && LoyaltyOfflineCount == 0,
            LoyaltyOnline ? DateTimeOffset.Now : null, DateTimeOffset.Now));

    public Task<LoyaltyMemberDto> LookupLoyaltyMemberAsync(LoyaltyMemberLookupRequest r, CancellationToken ct = default) =>
        Run(() =>
        {
            Require(Permission.ManageCustomers);
            Lic(LicensedModule.Loyalty);
            if (!LoyaltyOnline)
                throw Fail("Bulut bağlantısı yok.", "OFFLINE", HttpStatusCode.ServiceUnavailable);
            var (card, name, balance) = DemoCard(r.QrToken);
            return new LoyaltyMemberDto(
                card, name, balance, 1240m, 500m,
                [new LoyaltyStampDto("Avantaj kartı", 7, 10)], 1,
                DateTimeOffset.Now.AddMinutes(4));
        });

    public Task<LoyaltyChargeResponse> ChargeLoyaltyAsync(Guid orderId, LoyaltyChargeRequest r, CancellationToken ct = default) =>
        Run(() =>
        {
            Require(Permission.TakePayment);
            Lic(LicensedModule.Loyalty);
            var o = FindOrder(orderId);
            EnsureOpen(o);
            // A retried attempt returns the transaction it already settled instead of charging twice.
            var attemptId = r.AttemptId ?? Guid.NewGuid();
            if (_loyaltyTransactionByAttempt.TryGetValue(attemptId, out var priorId) && _loyaltyTransactions[priorId].Status != LoyaltyTransactionStatus.Pending)
                return new LoyaltyChargeResponse(_loyaltyTransactions[priorId], ToDto(o));
            // No amount charges the whole balance; an amount must be positive and within it.
            var balance = Balance(o).Balance;
            var amount = r.Amount ?? balance;
            if (amount <= 0 || amount > balance)
                throw Fail("Puan tutarı geçersiz.", "INVALID_AMOUNT", HttpStatusCode.UnprocessableEntity);
            if (LoyaltyOfflineCount > 0 || !LoyaltyOnline)
            {
                if (LoyaltyOfflineCount > 0) LoyaltyOfflineCount--;
                throw Fail("Bulut bağlantısı yok.", "OFFLINE", HttpStatusCode.ServiceUnavailable);
            }
            LoyaltyCloudCalls++;
            var (_, name, points) = DemoCard(r.QrToken);
            // Points pay one to one: 30 points cannot cover 40.
            if (points < amount)
                throw Fail("Puan yetersiz.", "INSUFFICIENT_POINTS", HttpStatusCode.UnprocessableEntity);
            var now = DateTimeOffset.Now;
            var txId = Guid.NewGuid();
            _loyaltyTransactionByAttempt[attemptId] = txId;
            _loyaltyTransactions[txId] = new LoyaltyTransactionDto(txId, o.Id, LoyaltyTransactionKind.Charge, LoyaltyTransactionStatus.Pending,
                amount, null, name, 0, 0, null, null, null, now, now);
            return new LoyaltyChargeResponse(ApproveLoyalty(txId, name, r.CloseWhenPaid), ToDto(o));
        });
#if false // written against another LoyaltyChargeRequest (TransactionId, ConsumeReward); the charge above takes the real one
        Run(() =>
        {
            var tx = _loyaltyTransactions[r.TransactionId];
            if (tx.Status != LoyaltyTransactionStatus.Pending)
                throw Fail("Bu işlem zaten sonuçlanmış.", "ALREADY_COMPLETED", HttpStatusCode.Conflict);
            if (r.Amount <= 0 || r.Amount > tx.Amount)
                throw Fail("Puan tutarı geçersiz.", "INVALID_AMOUNT", HttpStatusCode.UnprocessableEntity);
            var d = Meta(orderId);
            var s = tx.Kind == LoyaltyTransactionKind.Earn ? OrderStatus.Closed : d.Meta.Status;
            _loyaltyTransactions[r.TransactionId] = tx with { Amount = r.Amount };
            var result = ApproveLoyalty(r.TransactionId, tx.MemberDisplayName ?? "Sadakat üyesi", true);
            if (r.ConsumeReward) _pendingRewards.Remove(r.TransactionId);
            ReloadOrder(d); d.Meta = d.Meta with { Status = s }; d.Touch();
            return new LoyaltyChargeResponse(result, Detail(d));
        });
#endif
    #endregion

    private LoyaltyTransactionDto ApproveLoyalty(Guid txId, string memberName, bool closeWhenPaid)
    {
        var cur = _loyaltyTransactions[txId];
        var o = FindOrder(cur.OrderId);
        var cashier = _session.User?.Name ?? "Kasa";

        var payment = new PaymentDto(
            Guid.NewGuid(), PaymentType.AppBalance, null, cur.Amount, cur.Amount, 0m, null,
            "Sadakat · " + memberName,
            cashier, DateTimeOffset.Now, false, null, null, null, null, null, null, null,
            (cur.CloudTransactionId ?? Guid.NewGuid()).ToString("N")[..12], false, false, null, null);
        o.Payments.Add(payment);
        var tx = cur with
        {
            Status = LoyaltyTransactionStatus.Paid,
            MemberDisplayName = memberName,
            PaymentId = payment.Id,
            CloudTransactionId = cur.CloudTransactionId ?? Guid.NewGuid(),
            UpdatedAt = DateTimeOffset.Now,
        };
        _loyaltyTransactions[txId] = tx;
        if (_pendingRewards.Remove(txId)) tx = tx with { RewardsUnlocked = 1 };

        if (Balance(o).Balance <= 0 && closeWhenPaid)
            CloseOrder(o, null);
        else
            o.Status = OrderStatus.Open;

        Audit(o, "Sadakat ödemesi uygulandı");
        _realtime?.Publish(new LoyaltyTransactionEvent(txId, o.Id, LoyaltyTransactionKind.Redeem, tx.Status,
            tx.Amount, payment.Id, null, DateTimeOffset.Now));
        return tx;
    }

    public void CompletePendingLoyalty(Guid txId, bool approve = true, bool closeWhenPaid = true)
    {
        lock (_lock)
        {
            if (!_loyaltyTransactions.TryGetValue(txId, out var tx) || tx.Status != LoyaltyTransactionStatus.Pending)
                return;
            if (approve)
            {
                ApproveLoyalty(txId, tx.MemberDisplayName ?? "Sadakat üyesi", closeWhenPaid);
                return;
            }
            var failed = tx with { Status = LoyaltyTransactionStatus.Failed, ErrorCode = "REJECTED", UpdatedAt = DateTimeOffset.Now };
            _loyaltyTransactions[txId] = failed;
            _realtime?.Publish(new LoyaltyTransactionEvent(txId, tx.OrderId, tx.Kind, failed.Status, tx.Amount,
                null, "REJECTED", DateTimeOffset.Now));
        }
    }

    public Task<LoyaltyTransactionDto> EarnLoyaltyAsync(Guid orderId, LoyaltyEarnRequest r, CancellationToken ct = default) =>
        Run(() =>
        {
            Require(Permission.ManageCustomers);
            Lic(LicensedModule.Loyalty);
            var o = FindOrder(orderId);
            if (o.Status == OrderStatus.Cancelled)
                throw Fail("İptal edilmiş siparişe puan kazandırılamaz.", "ORDER_CANCELLED", HttpStatusCode.UnprocessableEntity);
            var money = o.Payments.Where(p => !p.IsVoided && p.Type != PaymentType.AppBalance).Sum(p => p.Amount);
            if (money <= 0)
                throw Fail("Sipariş kapanmadan puan uygulanamaz.", null, HttpStatusCode.UnprocessableEntity);
            var existing = _loyaltyTransactions.Values.FirstOrDefault(t => t.OrderId == orderId
                                                          && t.Kind == LoyaltyTransactionKind.Earn
                                                          && t.Status == LoyaltyTransactionStatus.Paid);
            if (existing is not null)
                return existing;
            var (card, _, _) = DemoCard(r.QrToken);
            var rewardUnlocked = o.Lines.Any(l => l.Product.Name is "Filtre Kahve" or "Latte" or "Cheesecake");
            var tx = new LoyaltyTransactionDto(
                Guid.NewGuid(), orderId, LoyaltyTransactionKind.Earn, LoyaltyTransactionStatus.Paid, money,
                Guid.NewGuid(), card, Math.Floor(money / 10m), rewardUnlocked ? 1 : 0,
                null, null, null, DateTimeOffset.Now, DateTimeOffset.Now, 0);
            _loyaltyTransactions[tx.Id] = tx;
            return tx;
        });

    public Task<IReadOnlyList<LoyaltyTransactionDto>> GetLoyaltyTransactionsAsync(Guid orderId, CancellationToken ct = default) =>
        Run(() =>
        {
            Me();
            return (IReadOnlyList<LoyaltyTransactionDto>)_loyaltyTransactions.Values
                .Where(t => t.OrderId == orderId)
                .OrderBy(t => t.CreatedAt)
                .ToList();
        });

    public Task<LoyaltyTransactionDto> GetLoyaltyTransactionAsync(Guid orderId, Guid transactionId, CancellationToken ct = default) =>
        Run(() =>
        {
            Me();
            if (!_loyaltyTransactions.TryGetValue(transactionId, out var tx) || tx.OrderId != orderId)
                throw Fail("Eşleştirme bulunamadı.", "TRANSACTION_NOT_FOUND", HttpStatusCode.NotFound);
            return tx;
        });
}
