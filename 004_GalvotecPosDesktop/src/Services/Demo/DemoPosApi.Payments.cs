using System.Globalization;
using System.Net;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Contracts.Settings;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.Services.Demo;

public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    public async Task<PaymentResponse> AddPaymentAsync(
        Guid orderId, AddPaymentRequest r, string? approvalPin,
        IdempotencyToken? idem = null, CancellationToken ct = default)
    {
        // The simulated card wait runs before the lock, so other calls are not held up by it. If
        // it is cancelled, nothing about the order has changed yet.
        if (r.Type is PaymentType.CreditCard or PaymentType.MealCard && CardDelay > TimeSpan.Zero)
            await Task.Delay(CardDelay, ct);
        // All checks and changes run under the lock and the idempotency key for this order. A
        // repeated token for the same order returns the stored result instead of taking a second
        // payment.
        return await LockedAsync(() => Idem(idem, $"POST/orders/{orderId}", () =>
        {
            Authorize(Permission.TakePayment, approvalPin, false);     // ödeme alma
            if (r.Type == PaymentType.ChannelPayment)
                throw Api(
                    "Galvotec_Pos_DemoBanka_transferi_odemesi_kabul_edilmiyor",
                    "EFT/banka talimatı ödeme almaz — Demo modda işlenmez.",
                    HttpStatusCode.UnprocessableEntity);         // EFT ödeme alamaz
            var ses = CardPilotState();
            var o = RawOrder(orderId);
            AssertActive(o);
            AssertEditable(o);
            if (_settings.RequireOpenCashSessionForPayment) EnsureOpenSession();
            if (_settings.RequireOpenCashSessionForPayment && _activeCashSession is not { Status: CashSessionStatus.Open })
                throw Api(
                    "Galvotec_Pos_Kasa_oturumu_acik_degil",
                    "Ödeme almak için açık kasa oturumu gerekli.",
                    HttpStatusCode.UnprocessableEntity);
            var depR = OrderDepo(o);
            if (depR is { Item3: > 0 })
            {
                var depre = Depozito(o);
                if (depre.Balance <= 0 && r.Type != PaymentType.Cash)
                    throw Api(
                        "Galvotec_Pos_PreOrder_depozito_tahsilat_gerektirir",
                        $"Ön sipariş depozitosu ({Money.Format(depR.Value.Item3, "TL")}) tahsilatı gerekli. Ödeme alma iznin varsa PreOrderDepositService yolunu kullan.",
                        HttpStatusCode.Conflict);
            }
            var dep = Depozito(o);
            if (dep.Balance <= 0)
                throw Api(
                    "Galvotec_Pos_Fazla_odeme",
                    "Ödenecek tutar kalmamış.", HttpStatusCode.UnprocessableEntity);
            if (!Enum.IsDefined(r.Type))
                throw Api(
                    "Galvotec_Pos_Odeme_tipi_gecersiz", "Ödeme tipi geçersiz.", HttpStatusCode.BadRequest);
            // This is the amount this payment may cover. With selected lines it is their sum,
            // otherwise the whole remaining balance.
            decimal sonrasi = r.Lines is { Count: > 0 }
                ? LinesSum(o, r.Lines)                // çek sipariş satırından
                : dep.Balance;
            if (r.PartReceipt)
            {
                if (r.Lines is not { Count: > 0 })
                {
                    if (r.PartAmount is { } pt)
                    {
                        if (pt > dep.Balance)
                            throw Api("Galvotec_Pos_Fazla_odeme",
                                "Ödenen tutar kalan hesabı geçiyor.",
                                HttpStatusCode.UnprocessableEntity);
                        // In a part receipt, cash may exceed the part amount because the excess
                        // becomes change, while other types must match it exactly. For example,
                        // with a part of 100, cash of 150 passes, but a card payment of 150 is
                        // rejected.
                        if (r.Type == PaymentType.Cash ? r.Amount < pt : r.Amount != pt)
                            throw Api("Galvotec_Pos_Odenen_duzenlenen_uyusmuyor",
                                "Kısmi hesapta düzenlenen fiş ödenen ile aynı olmalı (nakit üstü hariç).",
                                HttpStatusCode.UnprocessableEntity);
                        sonrasi = pt;
                    }
                }
            }
            // Only cash may go over what is due. Any other type that overpays is rejected here
            // rather than producing change.
            if (r.Type != PaymentType.Cash && r.Amount > sonrasi)
                throw Api("Galvotec_Pos_Fazla_odeme",
                    "Ödenen tutar kalan hesabı geçiyor.",
                    HttpStatusCode.UnprocessableEntity);
            if (r.Lines is { Count: > 0 } && r.Type != PaymentType.Cash && r.Amount != sonrasi)
                throw Api("Galvotec_Pos_Odenen_duzenlenen_uyusmuyor",
                    "Seçili kalemlerin tutarı ödenen ile aynı olmalı.",
                    HttpStatusCode.UnprocessableEntity);
            if (r.Type == PaymentType.MealCard && r.MealCardType is null)
                throw Api("Galvotec_Pos_Kart_tipi_gerekli", "Kart tipi gerekli.", HttpStatusCode.UnprocessableEntity);
            if (r.Type == PaymentType.OnAccount && o.Type != OrderType.Delivery)
                throw Api("Galvotec_Pos_Kredili_satis_paket_gerektirir",
                    "Kredili satış yalnız Paket (telefon/online) siparişlerde.",
                    HttpStatusCode.UnprocessableEntity);
            if (r.Type == PaymentType.OnAccount)                // Veresiye
            {
                var musteri = r.CustomerId is { } mid
                    ? _customers.GetValueOrDefault(mid) : null;
                if (musteri is null)
                    throw Api("Galvotec_Pos_Veresiye_musteri_secili_degil",
                        "Veresiye için müşteri seçilmelidir.", HttpStatusCode.UnprocessableEntity);
                if (!musteri.IsAccountEnabled)
                    throw Api("Galvotec_Pos_Hesap_acik_degil", "Bu müşterinin cari hesabı açık değil.",
                        HttpStatusCode.UnprocessableEntity);
                // The limit is checked against the balance after this payment. For example, a
                // balance of 800 plus 300 against a limit of 1000 gives 1100, which is rejected. A
                // null limit means no cap.
                if (musteri.CreditLimit is { } limit && musteri.AccountBalance + r.Amount > limit)
                    throw Api("Galvotec_Pos_Kredi_limiti_asiliyor",
                        "Kredi limiti aşılıyor.",
                        HttpStatusCode.UnprocessableEntity);
                // The customer balance is written before the payment itself is recorded below.
                _customers[musteri.Id]
                    = musteri with { AccountBalance = musteri.AccountBalance + r.Amount };
            }
            if (r.Document is { } docFromPayment) Document(o, docFromPayment);
            // bagli is the part applied to the order and ustu is the change given back. For
            // example, 250 due paid with 300 cash gives bagli 250 and ustu 50. For non-cash types
            // the checks above keep ustu at 0.
            decimal bagli = Math.Min(r.Amount, sonrasi);
            decimal ustu = r.Type == PaymentType.Cash
                ? Money.Round(Math.Max(0, r.Amount - sonrasi)) : 0;
            var saleKey = r.Type == PaymentType.CreditCard
                ? Random.Shared.Next(100000, 999999).ToString(CultureInfo.InvariantCulture)
                : null;                                                // sahte EMVCo auth kodu
            var cardMask = r.Type == PaymentType.CreditCard ? $"4242 42** **** {Random.Shared.Next(1000, 9999)}" : null;  // sahte kart maskesi
            var reference = r.Type == PaymentType.CreditCard ? "Onay " + saleKey + " / " + cardMask : r.Reference;
            var serverSaleKey = saleKey is not null ? "DG-DEMO" : null;
            var pay = new PaymentDto(
                Guid.NewGuid(), r.Type, r.MealCardType, bagli, r.Amount, ustu,
                r.CustomerId, reference,
                ses.UserName, DateTimeOffset.Now, false, null,
                CardAuthCode: saleKey, CardMaskedPan: cardMask,
                ExternalTransactionId: serverSaleKey);
            // The payment is added before the balance is recalculated, so the Depozito calls below
            // already include it.
            o.Payments.Add(pay);

            // ── Part-receipt + CloseWhenPaid: kalan varsa kısmi fiş kesilir ───────────
            if (r.PartReceipt && r.CloseWhenPaid)
            {
                // If nothing is left after this payment, no separate part receipt is cut and the
                // normal closing path runs instead.
                var kalanAfter = Depozito(o).Balance;
                if (kalanAfter > 0)
                {
                    // Pavo'da kısmi ödeme fişle değil, yalnız ödeme olarak kaydedilir.
                    if (DemoPavo && string.Equals(_fiscalExtra.GetValueOrDefault("partial_payment_type"),
                        "fis", StringComparison.OrdinalIgnoreCase))
                    {
                        o.Status = OrderStatus.PartiallyPaid;
                        Snap(o, "payment");
                        // In this branch the partial payment is recorded only as a payment, with
                        // no receipt of its own.
                        return new PaymentResponse(Dto(o), pay, null, null);
                    }
                    return IssuePartReceipt(o, r, pay);
                }
            }

            if (AsyncFiscalJobs)
            {
                var kalanAsync = Depozito(o).Balance;
                if (kalanAsync <= 0 && r.CloseWhenPaid)
                {
                    if (r.Document is { } docFromPaymentAsync) Document(o, docFromPaymentAsync);
                    // On the async path a fiscal job is returned and the order is not closed here.
                    var kind = FiscalJobKind.Closure;
                    var job = FiscalJob(o, kind, pay,
                        idem is null ? null : $"POST/orders/{orderId}/{idem.Key}");
                    return new PaymentResponse(Dto(o), pay, null, null, FiscalJob: job.ToDto());
                }
            }

            // ── Legacy yol: kapanınca satış fiscal akışı
            var kalan = Depozito(o).Balance;
            var (fisSonuc, fisNot) = kalan <= 0 && r.CloseWhenPaid
                ? FiscalOutcomeFor(r.Type)
                : ((string?)null, (string?)null);

            // Ödeme başarısız olursa adisyon mutlaka açık kalmalı.
            if (fisSonuc == "Failed")
            {
                var failedPayment = pay with { IsVoided = true, VoidReason = "Ödeme nakite geri alındı" };
                // This replaces the last entry, which is always the payment added just above.
                o.Payments[o.Payments.Count - 1] = failedPayment;
                UndoOnAccount(r);
                // The status falls back to Open only when no payment stays active.
                o.Status = o.Payments.Any(p => !p.IsVoided) ? OrderStatus.PartiallyPaid : OrderStatus.Open;
                Snap(o, "payment");
                return new PaymentResponse(Dto(o), failedPayment, fisSonuc, fisNot);
            }

            // Kısmi ödemede düzenlenen satırlar kilitlenir (PartPriced)
            if (r.Lines is { Count: > 0 })
                foreach (var sel in r.Lines)
                {
                    var line = o.Lines.First(l => l.Id == sel.LineId);
                    // A line selected for only part of its quantity stays unlocked. Only fully
                    // covered lines become PartPriced.
                    if (sel.Quantity is { } q && q < line.Quantity) continue;
                    line.PartPriced = true;
                }

            var kalanSonra = Depozito(o).Balance;
            // The order closes only when nothing is left, closing was requested, no failure is
            // simulated and the fiscal step returned no outcome. Otherwise it stays PartPaid.
            if (kalanSonra <= 0 && r.CloseWhenPaid && !SimulateFiscalFailure && fisSonuc is null)
            {
                CloseWithRefs(o, o.Lines.Where(l => l.Status == LineStatus.Added), KitchenTicketKind.New);
                Bildir(o, null);
                Snap(o, "closed");
            }
            else
            {
                o.Status = OrderStatus.PartiallyPaid;
                if (fisSonuc == "Pending")
                {
                    o.FiscalPending = true;
                    o.FiscalPendingReason = fisNot;
                    o.FiscalPendingDate = DateTimeOffset.Now;
                    _realtime?.Publish(new FiscalRecoveryEvent(
                        o.Id, o.DisplayNo, o.TableNo, fisNot ?? "-",
                        pay.CardAuthCode, pay.CardMaskedPan, DateTimeOffset.Now));
                    Snap(o, "cashier_hmm");
                }
                else Snap(o, "payment");
                // The simulated fiscal error is reported only after the order has been saved as
                // PartPaid, so the order stays open.
                if (fisSonuc is null && SimulateFiscalFailure && kalanSonra <= 0)
                {
                    fisSonuc = "FiscalError";
                    fisNot = "Yazarkasa yanıt vermedi (simülasyon).";
                }
            }

            return new PaymentResponse(Dto(o), pay, fisSonuc, fisNot);
        }));
    }

    /// <summary>
    /// Kısmi hesapta kalan tutar varken ödemeye ayrı fiş keser; adisyon açık kalır.
    /// </summary>
    private PaymentResponse IssuePartReceipt(DemoOrder o, AddPaymentRequest r, PaymentDto pay)
    {
        // A part receipt always asks for a fiscal outcome, whether or not the order would close.
        var (fisSonuc, fisNot) = FiscalOutcomeFor(r.Type);

        if (fisSonuc is null && SimulateFiscalFailure)
        {
            fisSonuc = "FiscalError";
            fisNot = "Yazarkasa yanıt vermedi (simülasyon).";
        }

        if (fisSonuc == "Pending")
        {
            // This relies on the caller having just appended pay as the last payment.
            o.Payments[o.Payments.Count - 1] = pay with { OwnReceipt = true };
            o.Status = OrderStatus.PartiallyPaid;
            o.FiscalPending = true;
            o.FiscalPendingReason = fisNot;
            o.FiscalPendingDate = DateTimeOffset.Now;
            Snap(o, "cashier_hmm");
            return new PaymentResponse(Dto(o), o.Payments[o.Payments.Count - 1], fisSonuc, fisNot);
        }

        // Ödeme başarısız olursa adisyon mutlaka açık kalmalı.
        if (fisSonuc is not null)
        {
            var failedPayment = pay with
            {
                IsVoided = true,
                OwnReceipt = true,
                VoidReason = fisSonuc == "Failed" ? "Ödeme nakite geri alındı" : "Fiş kesilemedi",
            };
            o.Payments[o.Payments.Count - 1] = failedPayment;
            UndoOnAccount(r);
            // Voiding this payment may leave earlier active payments, which keeps the order
            // PartPaid.
            o.Status = o.Payments.Any(p => !p.IsVoided) ? OrderStatus.PartiallyPaid : OrderStatus.Open;
            Snap(o, "payment");
            return new PaymentResponse(Dto(o), failedPayment, fisSonuc, fisNot);
        }

        if (r.Lines is { Count: > 0 })
            foreach (var sel in r.Lines)
            {
                var line = o.Lines.First(l => l.Id == sel.LineId);
                if (sel.Quantity is { } q && q < line.Quantity) continue;
                line.PartPriced = true;
            }

        // The sale key is the first 12 hex digits of the order id, then the sale sequence, then
        // the payment count. For example, the third payment gives a key ending in "-P3".
        var saleKey = DemoPavo
            ? string.Concat(
                o.Id.ToString("N").Substring(0, 12), "-",
                o.SaleSequence.ToString(), "-P", o.Payments.Count.ToString())
            : null;
        // The receipt counter _receiptCounter advances on both branches. The Z number is always one above _zReportCount
        // and does not advance here.
        var receiptNo = !DemoPavo
            ? $"Z{_zReportCount + 1:0000}/F{_receiptCounter++:0000}"
            : $"PAVO-F-{DateTime.Now:yyyyMMdd}{_receiptCounter++:0000}";
        var issued = pay with
        {
            OwnReceipt = true,
            FiscalReceiptNo = receiptNo,
            FiscalZNo = !DemoPavo ? _zReportCount + 1 : null,
            FiscalSaleKey = saleKey,
            FiscalSaleNumber = !DemoPavo ? null : "SN" + receiptNo.Substring(receiptNo.Length - 6),
        };
        o.Payments[o.Payments.Count - 1] = issued;
        o.Status = OrderStatus.PartiallyPaid;
        Snap(o, "payment");
        return new PaymentResponse(Dto(o), issued, null, null);
    }

    private void UndoOnAccount(AddPaymentRequest r)
    {
        if (r.Type == PaymentType.OnAccount && r.CustomerId is { } mid && _customers.GetValueOrDefault(mid) is { } m)
            _customers[mid] = m with { AccountBalance = m.AccountBalance - r.Amount };
    }

    private void UndoOnAccount(PaymentDto p)
    {
        if (p is { Type: PaymentType.OnAccount, CustomerId: { } mid } && _customers.GetValueOrDefault(mid) is { } m)
            _customers[mid] = m with { AccountBalance = m.AccountBalance - p.Amount };
    }

    public Task<OrderDto> VoidPaymentAsync(
        Guid orderId, Guid paymentId, VoidPaymentRequest r, string? approvalPin,
        IdempotencyToken? idem = null, CancellationToken ct = default) =>
        LockedAsync(() => Idem(idem, $"DELETE/orders/{orderId}/{paymentId}", () =>
        {
            var o = RawOrder(orderId);
            // A paid order is rejected before any approval is requested.
            if (o.Status == OrderStatus.Closed)
                throw Api("Galvotec_Pos_Adisyon_zaten_kapali", "Bu adisyon kapalı (Indirimsiz).", HttpStatusCode.UnprocessableEntity);
            Authorize(Permission.RefundPayment, approvalPin, true);               // ödeme iptali
            var i = o.Payments.FindIndex(p => p.Id == paymentId);
            if (i < 0)
                throw Api("Galvotec_Pos_Odeme_bulunamadi", "Ödeme bulunamadı.", HttpStatusCode.NotFound);
            // Voiding twice is refused, so the reason text of the first void is kept.
            if (o.Payments[i].IsVoided)
                throw Api("Galvotec_Pos_Odeme_zaten_iptal", "Bu ödeme zaten iptal edilmiş.", HttpStatusCode.UnprocessableEntity);
            // A payment with its own receipt, receipt number and sale key cannot be voided. It has
            // to go through the refund flow.
            if (o.Payments[i] is { OwnReceipt: true, FiscalReceiptNo: not null, FiscalSaleKey: not null })
                throw Api("Galvotec_Pos_Fisli_odeme_iptal_edilemez",
                    "Fişi kesilmiş ödeme iptal edilemez (Yargıtay kuralı). İade akışı kullanılmalı.",
                    HttpStatusCode.Conflict);
            o.Payments[i] = o.Payments[i] with { IsVoided = true, VoidReason = r.Reason };
            UndoOnAccount(o.Payments[i]);
            // Voiding unlocks every line, not just the ones this payment covered.
            foreach (var l in o.Lines) l.PartPriced = false;
            o.Status = o.Payments.Any(p => !p.IsVoided)
                ? OrderStatus.PartiallyPaid
                : OrderStatus.Open;
            Snap(o, "payment_void");
            return Dto(o);
        }));
}
