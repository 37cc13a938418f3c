using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Security;

namespace Galvotec.Pos.Core.Orders;

/// <summary>
/// Sipariş (adisyon) aggregate'i — satırlar (<see cref="OrderLine"/>) ve ödemeler
/// (<see cref="Payment"/>) yalnız buradan değişir; her değişiklikten sonra tutarlar
/// <see cref="Recalculate"/> ile yeniden hesaplanır.
/// </summary>
/// <remarks>
/// Tutar sırası: satır toplamları → ara toplam; manuel sipariş indirimi, sonra sepet kampanyası
/// (manuel indirimin bıraktığıyla sınırlı); servis ücreti indirimli tutar üzerinden; ödenen
/// tutar aktif ödemelerin toplamı; kalan = toplam − ödenen.
/// </remarks>
public sealed partial class Order : Entity
{
    private readonly List<OrderLine> _lines = new();
    private readonly List<Payment> _payments = new();

    private Order()
    {
        Currency = MoneyMath.DefaultCurrency;
        WaiterName = string.Empty;
    }

    /// <summary>
    /// Yeni adisyon açar. Masada yemek masa, paket servis müşteri, kanal siparişi kanal adı ister.
    /// </summary>
    public static Order Open(OrderOpenSpec spec, OpContext ctx)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ctx.Require(Permission.OrderCreate);
        if (!Enum.IsDefined(spec.Type)) throw new DomainException(ErrorCodes.ValidationFailed);
        if (spec.Type == OrderType.DineIn && spec.TableId is null)
            throw new DomainException(ErrorCodes.OrderTableRequired);
        if (spec.Type == OrderType.Delivery && spec.CustomerId is null && string.IsNullOrWhiteSpace(spec.CustomerName))
            throw new DomainException(ErrorCodes.OrderCustomerRequired);
        if (spec.Type == OrderType.Channel && string.IsNullOrWhiteSpace(spec.ChannelName))
            throw new DomainException(ErrorCodes.OrderChannelRequired);
        if (spec.GuestCount < 1) throw new DomainException(ErrorCodes.GuestCountInvalid);
        ValidatePercent(spec.ServiceChargePercent);
        var currency = spec.Currency?.Trim().ToUpperInvariant();
        if (currency is not { Length: 3 } || !currency.All(char.IsAsciiLetterUpper))
            throw new DomainException(ErrorCodes.CurrencyInvalid);

        var order = new Order
        {
            OrderNo = spec.OrderNo,
            BusinessDate = spec.BusinessDate,
            Type = spec.Type,
            Status = OrderStatus.Open,
            Currency = currency,
            TableId = spec.TableId,
            TableName = OptionalText(spec.TableName, 30),
            GuestCount = spec.GuestCount,
            CustomerId = spec.CustomerId,
            CustomerName = OptionalText(spec.CustomerName, 100),
            DeliveryAddress = OptionalText(spec.DeliveryAddress, 1500),
            ChannelName = OptionalText(spec.ChannelName, 50),
            ExternalReference = OptionalText(spec.ExternalReference, 100),
            Note = OptionalText(spec.Note, 500),
            ServiceChargePercent = spec.ServiceChargePercent,
            WaiterUserId = ctx.UserId,
            WaiterName = Cut(ctx.UserName, 60),
            OpenedByUserId = ctx.UserId,
            OpenedAt = ctx.Now,
            UpdatedAt = ctx.Now,
            DocumentType = FiscalDocumentType.Receipt,
        };
        // The sale key base is fixed at open, so every fiscal attempt of this order shares it.
        order.FiscalSaleKeyBase = order.Id.ToString("N")[..24];
        order.Recalculate();
        return order;
    }

    // ---- Kimlik ve bağlam ----

    /// <summary>İş günü içindeki sipariş numarası.</summary>
    public int OrderNo { get; private set; }
    public DateOnly BusinessDate { get; private set; }
    public OrderType Type { get; private set; }
    public OrderStatus Status { get; private set; }
    public string Currency { get; private set; }

    public Guid? TableId { get; private set; }
    public string? TableName { get; private set; }
    public int GuestCount { get; private set; }

    public Guid? CustomerId { get; private set; }
    public string? CustomerName { get; private set; }
    public string? DeliveryAddress { get; private set; }
    public string? ChannelName { get; private set; }
    public string? ExternalReference { get; private set; }
    public string? Note { get; private set; }

    /// <summary>Adisyonda görünen müşteri etiketi (kimlik/iletişim bilgisi taşımaz).</summary>
    public string? CustomerLabelName { get; private set; }

    public Guid WaiterUserId { get; private set; }
    public string WaiterName { get; private set; }
    public Guid OpenedByUserId { get; private set; }
    public DateTimeOffset OpenedAt { get; private set; }
    public DateTimeOffset UpdatedAt { get; private set; }
    public DateTimeOffset? ClosedAt { get; private set; }
    public Guid? ClosedByUserId { get; private set; }
    public string? ClosedByName { get; private set; }

    public string? CancelReason { get; private set; }

    /// <summary>Bu adisyon başka bir adisyona birleştirildiyse hedefin kimliği.</summary>
    public Guid? MergedIntoOrderId { get; private set; }

    // ---- Tutarlar ----

    public DiscountKind? DiscountKind { get; private set; }
    public decimal DiscountValue { get; private set; }
    public string? DiscountReason { get; private set; }
    public Guid? DiscountByUserId { get; private set; }

    /// <summary>Sipariş indirimi: manuel indirim + sepet kampanyası.</summary>
    public decimal DiscountAmount { get; private set; }

    public decimal? ServiceChargePercent { get; private set; }
    public decimal ServiceChargeAmount { get; private set; }

    /// <summary>Aktif satırların toplamı (satır indirimleri ve kampanyaları düşülmüş).</summary>
    public decimal Subtotal { get; private set; }
    public decimal TotalAmount { get; private set; }
    public decimal PaidAmount { get; private set; }

    public decimal Balance => TotalAmount - PaidAmount;

    /// <summary>Sepet kampanyası hariç manuel sipariş indirimi.</summary>
    public decimal ManualDiscountAmount => DiscountAmount - PromotionDiscountAmount;

    public IReadOnlyList<OrderLine> Lines => _lines;
    public IReadOnlyList<Payment> Payments => _payments;

    public IReadOnlyList<OrderLine> ActiveLines => _lines.Where(l => !l.IsVoided).ToList();
    public IReadOnlyList<Payment> ActivePayments => _payments.Where(p => !p.IsVoided).ToList();

    public bool IsEditable => Status is OrderStatus.Open or OrderStatus.PartiallyPaid;

    /// <summary>Satırı olan ve hepsi iptal edilmiş adisyon.</summary>
    public bool IsFullyVoided => _lines.Count > 0 && _lines.All(l => l.IsVoided);

    /// <summary>
    /// Satır tutarlarını, sipariş indirimi ve servis ücreti satırlara tutar ağırlığıyla dağıtılmış
    /// olarak verir; toplamları her zaman <see cref="TotalAmount"/>'a eşittir.
    /// </summary>
    public IReadOnlyDictionary<Guid, decimal> GetEffectiveLineAmounts()
    {
        var active = ActiveLines;
        var parts = MoneyMath.AllocateByWeights(TotalAmount, active.Select(l => l.TotalAmount).ToList());
        var result = new Dictionary<Guid, decimal>(active.Count);
        for (var i = 0; i < active.Count; i++) result[active[i].Id] = parts[i];
        return result;
    }

    /// <summary>
    /// Seçilen satır miktarlarının tutarı. <paramref name="effective"/> true ise sipariş indirimi
    /// ve servis ücreti dahil (<see cref="GetEffectiveLineAmounts"/>), değilse satır toplamları.
    /// Quantity null ise satırın tamamı seçilir.
    /// </summary>
    public decimal CalculateSelectionAmount(IReadOnlyList<LineSelection> selection, bool effective)
    {
        var amounts = effective ? GetEffectiveLineAmounts() : ActiveLines.ToDictionary(l => l.Id, l => l.TotalAmount);
        decimal total = 0m;
        foreach (var sel in selection)
        {
            var line = SelectableLine(sel);
            var quantity = sel.Quantity ?? line.Quantity;
            total += quantity == line.Quantity ? amounts[line.Id] : amounts[line.Id] * quantity / line.Quantity;
        }

        return MoneyMath.Round(total);
    }

    /// <summary>
    /// KDV kırılımı, oran bazında. PerRate her oranın etkin tutar toplamını bir kez böler (fişteki
    /// gibi); PerLine her satırı ayrı böler ve yuvarlanmış parçaları toplar.
    /// </summary>
    public IReadOnlyList<TaxLine> GetTaxBreakdown(TaxRounding rounding = TaxRounding.PerRate)
    {
        var effective = GetEffectiveLineAmounts();
        var byRate = ActiveLines.GroupBy(l => l.TaxRatePercent).OrderBy(g => g.Key);
        var result = new List<TaxLine>();
        foreach (var g in byRate)
        {
            var gross = g.Sum(l => effective[l.Id]);
            decimal net = rounding == TaxRounding.PerLine
                ? g.Sum(l => MoneyMath.SplitGross(effective[l.Id], g.Key).Net)
                : MoneyMath.SplitGross(gross, g.Key).Net;
            result.Add(new TaxLine(g.Key, gross, net, gross - net));
        }

        return result;
    }

    // ---- Bağlam değişiklikleri ----

    public void SetNote(string? note, OpContext ctx)
    {
        RequireEditable();
        Note = OptionalText(note, 500);
        Touch(ctx);
    }

    public void SetGuestCount(int guestCount, OpContext ctx)
    {
        RequireEditable();
        if (guestCount < 1) throw new DomainException(ErrorCodes.GuestCountInvalid);
        GuestCount = guestCount;
        Touch(ctx);
    }

    /// <summary>Müşteriyi (ve teslimat adresi anlık kopyasını) değiştirir; null müşteriyi kaldırır.</summary>
    public void SetCustomer(Guid? customerId, string? customerName, string? deliveryAddress, OpContext ctx)
    {
        RequireEditable();
        if (Type == OrderType.Delivery && customerId is null && string.IsNullOrWhiteSpace(customerName))
            throw new DomainException(ErrorCodes.OrderCustomerRequired);
        CustomerId = customerId;
        CustomerName = OptionalText(customerName, 100);
        DeliveryAddress = OptionalText(deliveryAddress, 1500);
        Touch(ctx);
    }

    public void SetCustomerLabelName(string? name, OpContext ctx)
    {
        RequireEditable();
        CustomerLabelName = OptionalText(name, 30);
        Touch(ctx);
    }

    public void ChangeWaiter(Guid waiterUserId, string waiterName, OpContext ctx)
    {
        RequireEditable();
        ctx.Require(Permission.OrderTransfer);
        WaiterName = RequireText(waiterName, ErrorCodes.NameRequired, 60);
        WaiterUserId = waiterUserId;
        Touch(ctx);
    }

    /// <summary>Masayı değiştirir (<see cref="TableOperations.Move"/>); masasız sipariş masaya alınınca masada yemek olur.</summary>
    public void MoveToTable(Guid tableId, string tableName, OpContext ctx)
    {
        RequireEditable();
        ctx.Require(Permission.OrderTransfer);
        if (TableId == tableId) throw new DomainException(ErrorCodes.TableSame);
        TableId = tableId;
        TableName = OptionalText(tableName, 30);
        if (Type == OrderType.TakeAway) Type = OrderType.DineIn;
        Touch(ctx);
    }

    /// <summary>
    /// Düzenlemeden önce mali kilitleri denetler: kurtarma bekleyen sipariş düzenlenemez; kendi
    /// fişi kesilmiş (ya da beklenen) parça ödeme varsa mevcut satırlara dokunulamaz — paylar o
    /// satırlardan fişe basılmıştır. Yeni satır eklemek ve sipariş indirimi (false) serbesttir.
    /// </summary>
    public void RequireUnlockedOrderEdit(bool existingLines = true)
    {
        RequireEditable();
        if (FiscalRecoveryRequired) throw new DomainException(ErrorCodes.FiscalRecoveryRequired);
        if (existingLines && (HasPartReceipts || PendingPartPayment is not null))
            throw new DomainException(ErrorCodes.OrderHasPartReceipts);
    }

    // ---- Satırlar ----

    public OrderLine AddLine(OrderLineDraft draft, OpContext ctx)
    {
        ArgumentNullException.ThrowIfNull(draft);
        RequireEditable();
        ctx.Require(Permission.OrderCreate);
        if (draft.Quantity <= 0) throw new DomainException(ErrorCodes.QuantityInvalid);
        var line = new OrderLine(Id, draft, ctx.UserId, ctx.UserName, ctx.Now)
        {
            LineNo = _lines.Count == 0 ? 1 : _lines.Max(l => l.LineNo) + 1,
        };
        _lines.Add(line);
        line.Recalculate();
        Recalculate();
        Touch(ctx);
        return line;
    }

    /// <summary>Kampanyanın hediye ettiği ürünü ekler; satır kampanyadan gelmiş olarak işaretlenir.</summary>
    public OrderLine AddPromotionGiftLine(OrderLineDraft draft, OpContext ctx)
    {
        var line = AddLine(draft, ctx);
        line.MarkAddedByPromotion();
        return line;
    }

    /// <summary>Mutfağa gönderilmemiş satırın miktarını değiştirir.</summary>
    public void ChangeLineQuantity(Guid lineId, decimal quantity, OpContext ctx)
    {
        RequireEditable();
        var line = EditableLine(lineId);
        // A metered line's quantity follows its clock, so it is locked before the kitchen check.
        if (line.IsTimeCharge) throw new DomainException(ErrorCodes.TimeChargeLocked);
        if (line.IsSent) throw new DomainException(ErrorCodes.OrderLineAlreadySent);
        if (quantity <= 0) throw new DomainException(ErrorCodes.QuantityInvalid);
        var before = line.Quantity;
        line.Quantity = MoneyMath.RoundQuantity(quantity);
        GuardTotalNotBelowPaid(() => line.Quantity = before);
        Touch(ctx);
    }

    public void UpdateLineDetails(Guid lineId, string? note, int? guestNo, OpContext ctx)
    {
        RequireEditable();
        var line = FindLine(lineId);
        if (line.IsVoided) throw new DomainException(ErrorCodes.OrderLineVoided);
        if (guestNo is < 1) throw new DomainException(ErrorCodes.GuestCountInvalid);
        line.Note = OptionalText(note, 200);
        line.GuestNo = guestNo;
        Touch(ctx);
    }

    /// <summary>
    /// Satırı iptal eder; gönderilmiş satırın iptali sipariş iptal yetkisi ister. İptal satırı
    /// raporda brütüyle kalır, toplamı sıfırlanır.
    /// </summary>
    public void VoidLine(Guid lineId, string reason, OpContext ctx)
    {
        RequireEditable();
        var line = EditableLine(lineId);
        var why = RequireText(reason, ErrorCodes.ReasonRequired, 200);
        if (line.IsSent) ctx.Require(Permission.OrderVoid);
        var before = line.Status;
        line.Status = LineStatus.Voided;
        GuardTotalNotBelowPaid(() => line.Status = before);
        line.VoidReason = why;
        line.VoidedByUserId = ctx.UserId;
        line.VoidedByName = Cut(ctx.UserName, 60);
        line.VoidedAt = ctx.Now;
        line.VoidApprovedByUserId = ctx.Approver?.UserId;
        Touch(ctx);
    }

    /// <summary>
    /// Satırı ikram eder. Günlük ikram limiti (onaycının, yoksa yapanın) bugün verilenle birlikte
    /// aşılamaz.
    /// </summary>
    public void CompLine(Guid lineId, string reason, OpContext ctx)
    {
        RequireEditable();
        ctx.Require(Permission.Comp);
        var line = EditableLine(lineId);
        var why = RequireText(reason, ErrorCodes.ReasonRequired, 200);
        if (line.IsComplimentary) return;
        if (ctx.EffectiveLimits.DailyCompLimit is { } limit && ctx.CompUsedToday + line.GrossAmount > limit)
            throw new DomainException(ErrorCodes.CompLimitExceeded, limit);
        line.IsComplimentary = true;
        GuardTotalNotBelowPaid(() => line.IsComplimentary = false);
        line.CompReason = why;
        line.CompByUserId = ctx.EffectiveApproverId;
        Touch(ctx);
    }

    public void UncompLine(Guid lineId, OpContext ctx)
    {
        RequireEditable();
        ctx.Require(Permission.Comp);
        var line = EditableLine(lineId);
        if (!line.IsComplimentary) return;
        line.IsComplimentary = false;
        line.CompReason = null;
        line.CompByUserId = null;
        Recalculate();
        Touch(ctx);
    }

    /// <summary>
    /// Satır indirimi: yüzde 0–100 ya da tutar (brütü aşamaz). Rol limiti yüzde karşılığı üzerinden
    /// uygulanır; ikram satırına indirim yapılamaz.
    /// </summary>
    public void ApplyLineDiscount(Guid lineId, DiscountKind kind, decimal value, string reason, OpContext ctx)
    {
        RequireEditable();
        ctx.Require(Permission.ApplyDiscount);
        var line = EditableLine(lineId);
        if (line.IsComplimentary) throw new DomainException(ErrorCodes.DiscountNotAllowedOnComp);
        var why = RequireText(reason, ErrorCodes.ReasonRequired, 200);
        CheckDiscount(kind, value, line.GrossAmount, ctx);
        var before = (line.DiscountKind, line.DiscountValue, line.DiscountReason, line.DiscountByUserId);
        line.DiscountKind = kind;
        line.DiscountValue = value;
        line.DiscountReason = why;
        line.DiscountByUserId = ctx.EffectiveApproverId;
        GuardTotalNotBelowPaid(() =>
            (line.DiscountKind, line.DiscountValue, line.DiscountReason, line.DiscountByUserId) = before);
        Touch(ctx);
    }

    public void RemoveLineDiscount(Guid lineId, OpContext ctx)
    {
        RequireEditable();
        var line = EditableLine(lineId);
        line.DiscountKind = null;
        line.DiscountValue = 0;
        line.DiscountReason = null;
        line.DiscountByUserId = null;
        Recalculate();
        Touch(ctx);
    }

    /// <summary>Sipariş indirimi: yüzde ara toplam üzerinden, tutar ara toplamı aşamaz.</summary>
    public void ApplyDiscount(DiscountKind kind, decimal value, string reason, OpContext ctx)
    {
        RequireEditable();
        ctx.Require(Permission.ApplyDiscount);
        var why = RequireText(reason, ErrorCodes.ReasonRequired, 200);
        CheckDiscount(kind, value, Subtotal, ctx);
        var before = (DiscountKind, DiscountValue, DiscountReason, DiscountByUserId);
        DiscountKind = kind;
        DiscountValue = MoneyMath.Round(value);
        DiscountReason = why;
        DiscountByUserId = ctx.EffectiveApproverId;
        GuardTotalNotBelowPaid(() => (DiscountKind, DiscountValue, DiscountReason, DiscountByUserId) = before);
        Touch(ctx);
    }

    public void RemoveDiscount(OpContext ctx)
    {
        RequireEditable();
        DiscountKind = null;
        DiscountValue = 0;
        DiscountReason = null;
        DiscountByUserId = null;
        Recalculate();
        Touch(ctx);
    }

    /// <summary>Servis ücreti yüzdesi (0–100); null servis ücretini kaldırır.</summary>
    public void SetServiceCharge(decimal? percent, OpContext ctx)
    {
        RequireEditable();
        ValidatePercent(percent);
        var before = ServiceChargePercent;
        ServiceChargePercent = percent;
        GuardTotalNotBelowPaid(() => ServiceChargePercent = before);
        Touch(ctx);
    }

    /// <summary>Eklenmiş (gönderilmemiş) satırları mutfağa gönderir; gönderilenleri döndürür.</summary>
    public IReadOnlyList<OrderLine> SendToKitchen(OpContext ctx) => SendToKitchen(_lines, ctx);

    /// <summary>Verilen satırlardan bu siparişe ait, eklenmiş durumdakileri mutfağa gönderir.</summary>
    public IReadOnlyList<OrderLine> SendToKitchen(IEnumerable<OrderLine> lines, OpContext ctx)
    {
        RequireEditable();
        var sent = lines.Where(l => l.OrderId == Id && l.Status == LineStatus.Added).ToList();
        foreach (var line in sent)
        {
            line.Status = LineStatus.SentToKitchen;
            line.SentAt = ctx.Now;
        }

        if (sent.Count > 0) Touch(ctx);
        return sent;
    }

    /// <summary>Mutfak ekranının satır durumu (hazırlanıyor/hazır/servis edildi).</summary>
    public void SetLineKitchenStatus(Guid lineId, LineStatus status, OpContext ctx)
    {
        var line = FindLine(lineId);
        if (line.IsVoided) throw new DomainException(ErrorCodes.OrderLineVoided);
        if (!line.IsSent) throw new DomainException(ErrorCodes.OrderLineNotSent);
        if (status is not (LineStatus.SentToKitchen or LineStatus.Preparing or LineStatus.Ready or LineStatus.Served))
            throw new DomainException(ErrorCodes.ValidationFailed);
        line.Status = status;
        Touch(ctx);
    }

    // ---- Yaşam döngüsü ----

    /// <summary>
    /// Kapatılabilirlik: düzenlenebilir, en az bir aktif satır, açık süre sayacı yok, kalan sıfır,
    /// mali kurtarma yok, fişi beklenen parça ödeme yok.
    /// </summary>
    public void EnsureCanClose(OpContext ctx)
    {
        RequireEditable();
        if (FiscalRecoveryRequired) throw new DomainException(ErrorCodes.FiscalRecoveryRequired);
        if (ActiveLines.Count == 0) throw new DomainException(ErrorCodes.OrderHasNoLines);
        if (_lines.Any(l => l.HasOpenTimeCharge)) throw new DomainException(ErrorCodes.TimeChargeRunning);
        if (Balance != 0m) throw new DomainException(ErrorCodes.OrderBalanceNotZero, Balance);
        if (PendingPartPayment is not null) throw new DomainException(ErrorCodes.OrderAwaitingFiscalReceipt);
    }

    /// <summary>Adisyonu kapatır; verilen mali damga önce uygulanır.</summary>
    public void Close(OpContext ctx, FiscalStamp? stamp = null)
    {
        EnsureCanClose(ctx);
        if (stamp is not null) ApplyFiscalStamp(stamp, ctx);
        FinishAs(OrderStatus.Closed, ctx);
        PromotionsFrozenAt ??= ctx.Now;
    }

    public void CloseWithFiscal(FiscalStamp stamp, OpContext ctx)
    {
        ArgumentNullException.ThrowIfNull(stamp);
        Close(ctx, stamp);
    }

    /// <summary>Tüm satırları iptal edilmiş, ödemesiz adisyonu iptal olarak kapatır.</summary>
    public void CloseFullyVoided(OpContext ctx)
    {
        RequireEditable();
        if (!IsFullyVoided) throw new DomainException(ErrorCodes.OrderNotEditable);
        if (ActivePayments.Count > 0) throw new DomainException(ErrorCodes.OrderHasPayments);
        CancelReason ??= "Tüm satırlar iptal";
        FinishAs(OrderStatus.Cancelled, ctx);
    }

    /// <summary>
    /// Ödemesi olmayan adisyonu iptal eder; aktif satırlar aynı sebeple iptal edilir (stok
    /// tüketimi gönderilmişse fire olur).
    /// </summary>
    public void Cancel(string reason, OpContext ctx)
    {
        RequireEditable();
        var why = RequireText(reason, ErrorCodes.ReasonRequired, 200);
        if (ActivePayments.Count > 0) throw new DomainException(ErrorCodes.OrderHasPayments);
        if (ActiveLines.Any(l => l.IsSent)) ctx.Require(Permission.OrderVoid);
        StopAllTimeCharges(ctx);
        foreach (var line in ActiveLines)
        {
            line.Status = LineStatus.Voided;
            line.VoidReason = why;
            line.VoidedByUserId = ctx.UserId;
            line.VoidedByName = Cut(ctx.UserName, 60);
            line.VoidedAt = ctx.Now;
            line.VoidApprovedByUserId = ctx.Approver?.UserId;
        }

        CancelReason = why;
        Recalculate();
        FinishAs(OrderStatus.Cancelled, ctx);
    }

    /// <summary>
    /// Kapalı adisyonu yeniden açar. Mali fişi kesilmiş satış önce mali iptal ister.
    /// </summary>
    public void Reopen(OpContext ctx)
    {
        ctx.Require(Permission.ReopenOrder);
        if (Status != OrderStatus.Closed) throw new DomainException(ErrorCodes.OrderNotClosed);
        if (FiscalReceiptNo is not null || ActivePayments.Any(p => p.FiscalReceiptNo is not null))
            throw new DomainException(ErrorCodes.FiscalCancelRequired);
        ClosedAt = null;
        ClosedByUserId = null;
        ClosedByName = null;
        Status = OrderStatus.Open;
        Recalculate();
        Touch(ctx);
    }

    /// <summary>
    /// Kaynak adisyonun satırlarını bu adisyona taşır; kaynak birleştirildi olarak iptal edilir
    /// (<see cref="MergedIntoOrderId"/>) ve gün sonunda iptal sayılmaz.
    /// </summary>
    public void MergeFrom(Order source, OpContext ctx)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (source.Id == Id) throw new DomainException(ErrorCodes.OrderSame);
        ctx.Require(Permission.OrderTransfer);
        RequireEditable();
        source.RequireEditable();
        if (source.ActivePayments.Count > 0) throw new DomainException(ErrorCodes.OrderHasPayments);
        if (source.Currency != Currency) throw new DomainException(ErrorCodes.CurrencyInvalid);

        foreach (var line in source._lines.OrderBy(l => l.LineNo).ToList())
        {
            source._lines.Remove(line);
            AdoptLine(line);
        }

        GuestCount += source.GuestCount;
        source.MergedIntoOrderId = Id;
        source.CancelReason = $"#{OrderNo} ile birleştirildi";
        source.Recalculate();
        source.FinishAs(OrderStatus.Cancelled, ctx);
        Recalculate();
        Touch(ctx);
    }

    /// <summary>
    /// Seçilen satır miktarlarını başka bir adisyona taşır; kısmi miktar satırı böler. Taşınan
    /// satır ödenmiş olamaz ve kalan tutar ödenenin altına inemez.
    /// </summary>
    public void MoveLinesTo(Order target, IReadOnlyList<LineSelection> selections, OpContext ctx)
    {
        ArgumentNullException.ThrowIfNull(target);
        if (target.Id == Id) throw new DomainException(ErrorCodes.OrderSame);
        ctx.Require(Permission.OrderTransfer);
        RequireEditable();
        target.RequireEditable();
        if (selections.Count == 0) throw new DomainException(ErrorCodes.SelectionInvalid);
        if (selections.GroupBy(s => s.LineId).Any(g => g.Count() > 1)) throw new DomainException(ErrorCodes.SelectionInvalid);
        foreach (var sel in selections) SelectableLine(sel);
        var totalAfter = TotalAmount - CalculateSelectionAmount(selections, true);
        if (totalAfter < PaidAmount) throw new DomainException(ErrorCodes.OrderTotalBelowPaid);

        foreach (var sel in selections)
        {
            var line = FindLine(sel.LineId);
            var moving = sel.Quantity is { } q && q < line.Quantity ? line.SplitOff(q) : line;
            if (ReferenceEquals(moving, line)) _lines.Remove(line);
            target.AdoptLine(moving);
        }

        Recalculate();
        target.Recalculate();
        Touch(ctx);
        target.Touch(ctx);
    }

    // ---- İç yardımcılar ----

    /// <summary>Satırları, ödemeleri ve sipariş tutarlarını yeniden hesaplar; durumu ödemeye göre günceller.</summary>
    internal void Recalculate()
    {
        foreach (var line in _lines) line.Recalculate();
        var active = ActiveLines;
        Subtotal = active.Sum(l => l.TotalAmount);

        decimal manual = DiscountKind switch
        {
            Contracts.DiscountKind.Percent => MoneyMath.Percent(Subtotal, DiscountValue),
            Contracts.DiscountKind.Amount => Math.Min(MoneyMath.Round(DiscountValue), Subtotal),
            _ => 0m,
        };
        manual = Math.Max(0m, manual);
        // The basket promotion may only take what the manual discount left.
        PromotionDiscountAmount = Math.Clamp(MoneyMath.Round(PromotionDiscountAmount), 0m, Subtotal - manual);
        DiscountAmount = manual + PromotionDiscountAmount;
        ServiceChargeAmount = ServiceChargePercent is { } pct ? MoneyMath.Percent(Subtotal - DiscountAmount, pct) : 0m;
        TotalAmount = Subtotal - DiscountAmount + ServiceChargeAmount;
        PaidAmount = ActivePayments.Sum(p => p.Amount);

        if (Status == OrderStatus.Open && PaidAmount > 0m) Status = OrderStatus.PartiallyPaid;
        else if (Status == OrderStatus.PartiallyPaid && PaidAmount == 0m) Status = OrderStatus.Open;
    }

    private void AdoptLine(OrderLine line)
    {
        line.OrderId = Id;
        line.LineNo = _lines.Count == 0 ? 1 : _lines.Max(l => l.LineNo) + 1;
        _lines.Add(line);
    }

    /// <summary>Değişikliği uygular ve toplam ödenenin altına inerse geri alıp hata verir.</summary>
    private void GuardTotalNotBelowPaid(Action revert)
    {
        Recalculate();
        if (TotalAmount >= PaidAmount) return;
        revert();
        Recalculate();
        throw new DomainException(ErrorCodes.OrderTotalBelowPaid);
    }

    private void CheckDiscount(DiscountKind kind, decimal value, decimal baseAmount, OpContext ctx)
    {
        decimal percent;
        switch (kind)
        {
            case Contracts.DiscountKind.Percent:
                if (value <= 0m || value > 100m) throw new DomainException(ErrorCodes.PercentInvalid);
                percent = value;
                break;
            case Contracts.DiscountKind.Amount:
                if (value <= 0m) throw new DomainException(ErrorCodes.AmountInvalid);
                percent = baseAmount > 0m ? value / baseAmount * 100m : 100m;
                break;
            default:
                throw new DomainException(ErrorCodes.ValidationFailed);
        }

        // The role limit of the approver, else of the user, caps the discount as a percentage.
        if (ctx.EffectiveLimits.MaxDiscountPercent is { } max && percent > max)
            throw new DomainException(ErrorCodes.DiscountLimitExceeded, max);
    }

    private static void ValidatePercent(decimal? percent)
    {
        if (percent is < 0m or > 100m) throw new DomainException(ErrorCodes.PercentInvalid);
    }

    private void FinishAs(OrderStatus status, OpContext ctx)
    {
        Status = status;
        ClosedAt = ctx.Now;
        ClosedByUserId = ctx.UserId;
        ClosedByName = Cut(ctx.UserName, 60);
        Touch(ctx);
    }

    private void RequireEditable()
    {
        if (!IsEditable) throw new DomainException(ErrorCodes.OrderNotEditable);
    }

    private void Touch(OpContext ctx) => UpdatedAt = ctx.Now;

    private OrderLine FindLine(Guid lineId) =>
        _lines.FirstOrDefault(l => l.Id == lineId) ?? throw new DomainException(ErrorCodes.OrderLineNotFound);

    /// <summary>İptal edilmemiş ve ödemeyle kapanmamış satır.</summary>
    private OrderLine EditableLine(Guid lineId)
    {
        var line = FindLine(lineId);
        if (line.IsVoided) throw new DomainException(ErrorCodes.OrderLineVoided);
        if (line.IsSettled) throw new DomainException(ErrorCodes.OrderLineSettled);
        return line;
    }

    /// <summary>Seçilebilir satır: aktif, ödenmemiş, miktarı 0 &lt; q ≤ satır miktarı.</summary>
    private OrderLine SelectableLine(LineSelection sel)
    {
        var line = _lines.FirstOrDefault(l => l.Id == sel.LineId);
        if (line is null || line.IsVoided || line.IsSettled) throw new DomainException(ErrorCodes.SelectionInvalid);
        if (sel.Quantity is { } q && (q <= 0 || q > line.Quantity)) throw new DomainException(ErrorCodes.SelectionInvalid);
        return line;
    }

    private static string Cut(string? text, int max) =>
        string.IsNullOrEmpty(text) ? string.Empty : text.Length <= max ? text : text[..max];
}
