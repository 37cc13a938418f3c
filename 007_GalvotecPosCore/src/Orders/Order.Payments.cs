using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Security;

namespace Galvotec.Pos.Core.Orders;

/// <summary>Ödemeler ve mali belge durumu.</summary>
public sealed partial class Order
{
    // ---- Mali belge ----

    public string? FiscalReceiptNo { get; private set; }
    public int? FiscalZNo { get; private set; }
    public string? FiscalEkuNo { get; private set; }

    /// <summary>Fiş sonucu kesin değilse true; kurtarılana kadar ödeme ve kapanış kilitlidir.</summary>
    public bool FiscalRecoveryRequired { get; private set; }
    public string? FiscalRecoveryNote { get; private set; }
    public DateTimeOffset? FiscalRecoveryAt { get; private set; }

    /// <summary>Son kesilen mali satışın anahtarı.</summary>
    public string? FiscalSaleKey { get; private set; }
    public string? FiscalSaleKeyBase { get; private set; }
    public int FiscalSaleAttempt { get; private set; }

    /// <summary>Bu siparişe uygulanan mali damga sayısı.</summary>
    public int FiscalSaleSeq { get; private set; }

    /// <summary>Ödeme ÖKC'ye bağlandıysa fiş cihazdan kesilmeden kapanamaz.</summary>
    public bool FiscalDeviceRequired { get; private set; }

    public FiscalDocumentType DocumentType { get; private set; }
    public string? BuyerTaxId { get; private set; }
    public string? BuyerName { get; private set; }
    public string? BuyerTaxOffice { get; private set; }
    public string? BuyerAddress { get; private set; }
    public string? BuyerEmail { get; private set; }
    public string? DocumentWarning { get; private set; }

    /// <summary>Eğitim/deneme satışı: mali fiş kesilmeden kapanır.</summary>
    public bool IsTrialSale { get; private set; }

    /// <summary>Bir sonraki mali satışın anahtarı: sabit taban + deneme sayısı.</summary>
    public string CurrentFiscalSaleKey => $"{FiscalSaleKeyBase ?? Id.ToString("N")[..24]}-{FiscalSaleAttempt}";

    public bool IsBoundToFiscalDevice => FiscalDeviceRequired;

    public bool IsAwaitingFiscalReceipt => FiscalDeviceRequired && FiscalReceiptNo is null && !IsTrialSale;

    /// <summary>Kendi fişi kesilmiş parça ödeme var mı.</summary>
    public bool HasPartReceipts => ActivePayments.Any(p => p.OwnReceipt && p.FiscalReceiptNo is not null);

    /// <summary>Kendi fişini bekleyen parça ödeme; yoksa null.</summary>
    public Payment? PendingPartPayment => ActivePayments.FirstOrDefault(p => p.IsPartReceiptPending);

    public bool HasFiscalShares => ActivePayments.Any(p => p.FiscalShare is not null);

    // ---- Ödemeler ----

    /// <summary>
    /// Ödeme alır. Nakitte kalanı aşan tutar para üstü olur; diğer türler kalanı aşamaz. Satır
    /// seçimi verilirse tutar seçimin tutarına eşit olmalıdır ve seçilen satırlar (kısmi miktar
    /// bölünerek) bu ödemeyle kapanır.
    /// </summary>
    public Payment AddPayment(PaymentDraft draft, IReadOnlyList<LineSelection>? selectedLines, Guid? cashRegisterSessionId, OpContext ctx)
        => TakePayment(draft, selectedLines, draft.Amount, cashRegisterSessionId, ctx);

    /// <summary>
    /// Parça ödeme: <paramref name="partAmount"/> (yoksa taslak tutarı) kadar. Kendi fişini
    /// kesecekse satır payları (<see cref="Payment.ShareLines"/>) seçimden ya da kalan satır
    /// tutarlarından dağıtılır ve ödeme fiş numarası gelene kadar bekler.
    /// </summary>
    public Payment AddPartPayment(PaymentDraft draft, IReadOnlyList<LineSelection>? selectedLines, decimal? partAmount,
        Guid? cashRegisterSessionId, OpContext ctx, bool ownReceipt)
    {
        if (PendingPartPayment is not null) throw new DomainException(ErrorCodes.OrderAwaitingFiscalReceipt);
        var shares = ownReceipt && selectedLines is { Count: > 0 } ? SelectionShare(selectedLines) : null;
        var payment = TakePayment(draft, selectedLines, partAmount ?? draft.Amount, cashRegisterSessionId, ctx);
        if (ownReceipt)
        {
            payment.MarkOwnReceipt(shares ?? FiscalShareMath.Allocate(payment.Amount, SharePool(payment)));
        }

        return payment;
    }

    /// <summary>
    /// Ödemeyi iptal eder; bağladığı satırlar yeniden açılır. Mali fişli ödeme yalnız mali iptal
    /// akışında (<paramref name="fiscalCancel"/>) iptal edilebilir.
    /// </summary>
    public void VoidPayment(Guid paymentId, string reason, OpContext ctx, bool fiscalCancel = false)
    {
        ctx.Require(Permission.RefundPayment);
        var payment = _payments.FirstOrDefault(p => p.Id == paymentId)
                      ?? throw new DomainException(ErrorCodes.PaymentNotFound);
        var why = RequireText(reason, ErrorCodes.ReasonRequired, 200);
        if (!fiscalCancel)
        {
            RequireEditable();
            if (payment.FiscalReceiptNo is not null)
                throw new DomainException(ErrorCodes.FiscalCancelRequired);
        }

        payment.Void(why, ctx.UserId, ctx.Now);
        foreach (var line in _lines.Where(l => l.SettledByPaymentId == paymentId))
        {
            line.SettledByPaymentId = null;
        }

        Recalculate();
        Touch(ctx);
    }

    /// <summary>Fişten önce alınmış, onay kodu olmayan kart ödemelerini iptal eder (kart reddi).</summary>
    public IReadOnlyList<Payment> VoidUnauthorizedCardPayments(string reason, OpContext ctx)
    {
        var released = ActivePayments
            .Where(p => p.Type == PaymentType.CreditCard && !p.IsCardAuthorized && p.FiscalReceiptNo is null)
            .ToList();
        foreach (var p in released) VoidPayment(p.Id, reason, ctx);
        return released;
    }

    /// <summary>Fişi kesilemeyen parça ödemeyi iptal eder; yoksa null.</summary>
    public Payment? ReleasePendingPart(string reason, OpContext ctx)
    {
        var pending = PendingPartPayment;
        if (pending is null) return null;
        VoidPayment(pending.Id, reason, ctx);
        return pending;
    }

    /// <summary>Siparişin kendi fişine giren ödemeler (kendi fişi olan parça ödemeler hariç).</summary>
    public IReadOnlyList<Payment> ReceiptPayments() => ActivePayments.Where(p => !p.OwnReceipt).ToList();

    /// <summary>
    /// Kendi fişi olan parça ödemelerin paylarından sonra satırlarda kalan tutar ve miktar.
    /// </summary>
    public IReadOnlyList<FiscalShareLine> RemainderShare()
    {
        var shared = SharedSoFar(null);
        var effective = GetEffectiveLineAmounts();
        var result = new List<FiscalShareLine>();
        foreach (var line in ActiveLines)
        {
            var (amount, quantity) = shared.GetValueOrDefault(line.Id);
            var left = effective[line.Id] - amount;
            if (left <= 0m) continue;
            var qty = MoneyMath.RoundQuantity(line.Quantity - quantity);
            result.Add(new FiscalShareLine(line.Id, left, qty <= 0 ? 0.001m : qty));
        }

        return result;
    }

    /// <summary>Mali satış anahtarına göre gruplanmış fişli ödemeler.</summary>
    public IReadOnlyList<(string Key, IReadOnlyList<Payment> Payments)> FiscalDocuments() =>
        ActivePayments.Where(p => p.FiscalSaleKey is not null)
            .GroupBy(p => p.FiscalSaleKey!)
            .Select(g => (g.Key, (IReadOnlyList<Payment>)g.ToList()))
            .ToList();

    /// <summary>Fiş numarası yalnız satış numarası/anahtarı olan (gerçek numarası beklenen) belgeler.</summary>
    public IReadOnlyList<(string Key, IReadOnlyList<Payment> Payments)> FiscalDocumentsAwaitingNumber() =>
        FiscalDocuments().Where(d => d.Payments.Any(p => p.HasProvisionalFiscalNumber())).ToList();

    /// <summary>
    /// Belgenin geçici fiş numarasını cihazdan gelen gerçek numarayla değiştirir; bir şey
    /// değiştiyse true.
    /// </summary>
    public bool ApplyFiscalDocumentNo(string saleKey, string receiptNo)
    {
        var number = receiptNo?.Trim();
        if (string.IsNullOrEmpty(number)) return false;
        var changed = false;
        foreach (var p in ActivePayments.Where(p => p.FiscalSaleKey == saleKey && p.HasProvisionalFiscalNumber()))
        {
            if (p.FiscalReceiptNo == number) continue;
            if (FiscalReceiptNo == p.FiscalReceiptNo && FiscalSaleKey == saleKey) FiscalReceiptNo = number;
            p.ReplaceFiscalReceiptNo(number);
            changed = true;
        }

        return changed;
    }

    // ---- Mali işlemler ----

    /// <summary>Siparişi ÖKC'ye bağlar; zaten bağlıysa false.</summary>
    public bool BindToFiscalDevice()
    {
        if (FiscalDeviceRequired) return false;
        FiscalDeviceRequired = true;
        return true;
    }

    /// <summary>
    /// Kesilen fişi ödemelere yazar: bekleyen parça ödeme varsa yalnız ona, yoksa sipariş fişine
    /// giren fişsiz ödemelere ve siparişe. Kart onayları ödeme kimliğiyle (yoksa sırayla) eşlenir;
    /// fiş kurtarma kilidi kalkar.
    /// </summary>
    public void ApplyFiscalStamp(FiscalStamp stamp, OpContext ctx)
    {
        ArgumentNullException.ThrowIfNull(stamp);
        var part = PendingPartPayment;
        var targets = part is not null
            ? new List<Payment> { part }
            : ReceiptPayments().Where(p => p.FiscalReceiptNo is null).ToList();
        var key = stamp.SaleKey ?? CurrentFiscalSaleKey;
        foreach (var p in targets)
        {
            p.AttachFiscal(stamp.ReceiptNo, stamp.ZNo, stamp.EkuNo);
            p.SetFiscalSaleKey(key);
            p.SetFiscalSaleNumber(stamp.SaleNumber);
        }

        AttachCards(targets, stamp.Cards ?? (stamp.Card is null ? [] : [stamp.Card]));

        if (part is null)
        {
            FiscalReceiptNo = stamp.ReceiptNo;
            FiscalZNo = stamp.ZNo;
            FiscalEkuNo = stamp.EkuNo;
            FiscalSaleKey = key;
        }

        FiscalSaleSeq++;
        FiscalRecoveryRequired = false;
        Touch(ctx);
    }

    /// <summary>
    /// Fiş sonucu kesin değil: sipariş kurtarma kilidine alınır; çekilen kartın onayı varsa kart
    /// ödemesine yazılır ki aynı kart ikinci kez çekilmesin.
    /// </summary>
    public void MarkFiscalRecoveryRequired(string message, CardStamp? card, OpContext ctx, IReadOnlyList<CardStamp>? cards = null)
    {
        FiscalRecoveryRequired = true;
        FiscalRecoveryNote = Cut(message, 500);
        FiscalRecoveryAt = ctx.Now;
        AttachCards(ActivePayments, cards ?? (card is null ? [] : [card]));
        Touch(ctx);
    }

    public void ClearFiscalRecovery(string note, OpContext ctx)
    {
        FiscalRecoveryRequired = false;
        FiscalRecoveryNote = OptionalText(note, 500);
        FiscalRecoveryAt = ctx.Now;
        Touch(ctx);
    }

    /// <summary>Bir sonraki mali satış yeni bir anahtar alır (aynı anahtar iki satışta kullanılmaz).</summary>
    public void AdvanceFiscalSaleAttempt(OpContext ctx)
    {
        FiscalSaleAttempt++;
        Touch(ctx);
    }

    public void SetDocumentWarning(string? warning) => DocumentWarning = OptionalText(warning, 500);

    /// <summary>
    /// Belge türü ve alıcı bilgisi. Fiş dışındaki belgeler (fatura) alıcının vergi no ve adını ister.
    /// </summary>
    public void SetFiscalDocument(FiscalDocumentType type, string? buyerTaxId, string? buyerName, string? buyerTaxOffice,
        string? buyerAddress, string? buyerEmail, OpContext ctx)
    {
        RequireEditable();
        if (!Enum.IsDefined(type)) throw new DomainException(ErrorCodes.ValidationFailed);
        var isReceipt = type == FiscalDocumentType.Receipt;
        DocumentType = type;
        BuyerTaxId = isReceipt ? null : RequireText(buyerTaxId, ErrorCodes.ValidationFailed, 200);
        BuyerName = isReceipt ? null : RequireText(buyerName, ErrorCodes.NameRequired, 150);
        BuyerTaxOffice = isReceipt ? null : OptionalText(buyerTaxOffice, 60);
        BuyerAddress = isReceipt ? null : OptionalText(buyerAddress, 1500);
        BuyerEmail = isReceipt ? null : OptionalText(buyerEmail, 500);
        DocumentWarning = null;
        Touch(ctx);
    }

    /// <summary>Eğitim satışı olarak kapatır: mali fiş beklenmez.</summary>
    public void CloseAsTrialSale(OpContext ctx)
    {
        EnsureCanClose(ctx);
        IsTrialSale = true;
        Close(ctx);
    }

    /// <summary>
    /// Mali iptal için kapalı satışı yeniden açar: sipariş fişi bilgisi silinir, bir sonraki satış
    /// yeni anahtar alır.
    /// </summary>
    public void ReopenForFiscalCancel(string reason, OpContext ctx)
    {
        if (Status != OrderStatus.Closed) throw new DomainException(ErrorCodes.OrderNotClosed);
        FiscalReceiptNo = null;
        FiscalZNo = null;
        FiscalEkuNo = null;
        FiscalSaleAttempt++;
        ClosedAt = null;
        ClosedByUserId = null;
        ClosedByName = null;
        Status = OrderStatus.Open;
        FiscalRecoveryNote = OptionalText(reason, 500);
        Recalculate();
        Touch(ctx);
    }

    /// <summary>
    /// Bir mali belgeyi iptal eder: belgenin ödemeleri (her biri kendi sebebiyle) iptal edilir;
    /// kapalı satış yeniden açılır.
    /// </summary>
    public void CancelFiscalDocument(string saleKey, string reason, Func<Payment, string> voidReason, OpContext ctx)
    {
        var payments = ActivePayments.Where(p => p.FiscalSaleKey == saleKey).ToList();
        if (payments.Count == 0) throw new DomainException(ErrorCodes.PaymentNotFound);
        if (Status == OrderStatus.Closed) ReopenForFiscalCancel(reason, ctx);
        foreach (var p in payments) VoidPayment(p.Id, voidReason(p), ctx, fiscalCancel: true);
        if (FiscalSaleKey == saleKey)
        {
            FiscalReceiptNo = null;
            FiscalZNo = null;
            FiscalEkuNo = null;
            FiscalSaleKey = null;
        }
    }

    // ---- İç yardımcılar ----

    private Payment TakePayment(PaymentDraft draft, IReadOnlyList<LineSelection>? selectedLines, decimal amount,
        Guid? cashRegisterSessionId, OpContext ctx)
    {
        ArgumentNullException.ThrowIfNull(draft);
        RequireEditable();
        ctx.Require(Permission.TakePayment);
        if (FiscalRecoveryRequired) throw new DomainException(ErrorCodes.FiscalRecoveryRequired);
        if (!Enum.IsDefined(draft.Type)) throw new DomainException(ErrorCodes.ValidationFailed);
        amount = MoneyMath.Round(amount);
        if (amount <= 0m) throw new DomainException(ErrorCodes.AmountInvalid);
        if (draft.Type == PaymentType.MealCard && draft.MealCardType is null)
            throw new DomainException(ErrorCodes.MealCardTypeRequired);
        var customerId = draft.CustomerId ?? CustomerId;
        if (draft.Type == PaymentType.OnAccount && customerId is null)
            throw new DomainException(ErrorCodes.PaymentCustomerRequired);
        if (draft.Type == PaymentType.ChannelPayment && ChannelName is null)
            throw new DomainException(ErrorCodes.PaymentChannelOnly);

        var tendered = amount;
        if (amount > Balance)
        {
            // Cash above the balance is change; any other tender must fit the balance.
            if (draft.Type != PaymentType.Cash || Balance <= 0m) throw new DomainException(ErrorCodes.PaymentExceedsBalance);
            amount = Balance;
        }

        var settled = new List<OrderLine>();
        if (selectedLines is { Count: > 0 })
        {
            if (selectedLines.GroupBy(s => s.LineId).Any(g => g.Count() > 1))
                throw new DomainException(ErrorCodes.SelectionInvalid);
            if (CalculateSelectionAmount(selectedLines, true) != amount)
                throw new DomainException(ErrorCodes.PaymentSelectionMismatch);
            foreach (var sel in selectedLines)
            {
                var line = FindLine(sel.LineId);
                if (sel.Quantity is { } q && q < line.Quantity)
                {
                    var part = line.SplitOff(q);
                    AdoptLine(part);
                    settled.Add(part);
                }
                else
                {
                    settled.Add(line);
                }
            }
        }

        var payment = new Payment(Id, draft.Type, amount, tendered, draft.MealCardType,
            draft.Type == PaymentType.OnAccount ? customerId : draft.CustomerId, draft.Reference,
            cashRegisterSessionId, ctx.UserId, ctx.UserName, ctx.Now);
        payment.SetExternalTransaction(draft.ExternalTransactionId);
        if (draft.DepositPreOrderId is { } preOrderId) payment.MarkDeposit(preOrderId);
        _payments.Add(payment);
        foreach (var line in settled) line.SettledByPaymentId = payment.Id;

        Recalculate();
        // Once money is taken the promotions stop moving under it.
        PromotionsFrozenAt ??= ctx.Now;
        Touch(ctx);
        return payment;
    }

    /// <summary>Kart onaylarını onaysız kart ödemelerine yazar: ödeme kimliğiyle, yoksa sırayla.</summary>
    private static void AttachCards(IEnumerable<Payment> payments, IEnumerable<CardStamp> stamps)
    {
        var left = stamps.ToList();
        foreach (var p in payments.Where(p => p.Type == PaymentType.CreditCard && !p.IsCardAuthorized))
        {
            var card = left.FirstOrDefault(c => c.PaymentId == p.Id) ?? left.FirstOrDefault(c => c.PaymentId is null);
            if (card is null) continue;
            left.Remove(card);
            p.AttachCardAuthorization(card.AuthCode, card.MaskedPan, card.BankName);
        }
    }

    /// <summary>Seçimin satır payları (etkin tutar ve miktar).</summary>
    private List<FiscalShareLine> SelectionShare(IReadOnlyList<LineSelection> selection)
    {
        var effective = GetEffectiveLineAmounts();
        return selection.Select(sel =>
        {
            var line = SelectableLine(sel);
            var quantity = sel.Quantity ?? line.Quantity;
            var amount = MoneyMath.Round(effective[line.Id] * quantity / line.Quantity);
            return new FiscalShareLine(line.Id, amount, quantity);
        }).ToList();
    }

    /// <summary>Pay havuzu: her satırın henüz paylaştırılmamış tutarı ve etkin tutarı (ağırlık).</summary>
    private List<(OrderLine Line, decimal Refunded, decimal Weight)> SharePool(Payment except)
    {
        var shared = SharedSoFar(except.Id);
        var effective = GetEffectiveLineAmounts();
        return ActiveLines
            .Select(l => (l, Math.Max(0m, effective[l.Id] - shared.GetValueOrDefault(l.Id).Amount), effective[l.Id]))
            .ToList();
    }

    private Dictionary<Guid, (decimal Amount, decimal Quantity)> SharedSoFar(Guid? except)
    {
        var shared = new Dictionary<Guid, (decimal Amount, decimal Quantity)>();
        foreach (var share in ActivePayments.Where(p => p.OwnReceipt && p.Id != except).SelectMany(p => p.ShareLines))
        {
            var (a, q) = shared.GetValueOrDefault(share.LineId);
            shared[share.LineId] = (a + share.Amount, q + share.Quantity);
        }

        return shared;
    }
}
