/*
 * Closes an order by printing a receipt through the fiscal gateway, or, when a part payment is
 * pending, prints and settles only that part. CloseAsync tries its paths in a fixed order: a
 * pending part, then a zero total (closed without any receipt), then a closed fiscal link (closed
 * with an information slip), then a trial license, and finally the device call between the
 * BeforeDevice and AfterDevice hooks. Each device outcome becomes an order change and a save, and
 * every non-success outcome ends in a DomainException whose code IsFiscalError recognises. An
 * uncertain result does not retry: it locks the order, saves, and publishes a realtime event.
 * ClosedWithInformationSlip is set to true only on the information-slip path and is never reset
 * here.
 */
using System.Globalization;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Realtime;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Server.Integration.Fiscal;

/// <summary>
/// Fiş keserek siparişi kapatan akış. Bekleyen parça ödeme varsa yalnız o parça fişe
/// gönderilir. Fiş sonucu kesin değilse sipariş kurtarma kilidine alınır; otomatik
/// tekrar fiş üretilmez, operatöre uyarı verilir.
/// </summary>
public sealed class OrderFiscalizer
{
    /// <summary>
    /// Bu kapanışta garson bilgi fişi basıldı mı?
    /// </summary>
    public bool ClosedWithInformationSlip { get; private set; }

    private readonly PosDbContext _db;
    private readonly IFiscalGateway _fiscal;
    private readonly PosEventPublisher _events;
    private readonly ILogger<OrderFiscalizer> _logger;
    private readonly ServerLicense _license;
    /// <summary>
    /// May be null; every use goes through ?., so without it document-number scheduling is skipped.
    /// </summary>
    private readonly FiscalDocumentNoRefresher? _documentNumbers;

    /// <summary>
    /// Cihaza fiş isteği gönderilmeden hemen önce çağrılır.
    /// </summary>
    public System.Func<Task>? BeforeDevice { get; set; }

    /// <summary>
    /// Fiş denemesi tamamlandıktan sonra, denemenin sonucuyla çağrılır.
    /// </summary>
    public System.Action<FiscalReceiptOutcome>? AfterDevice { get; set; }

    public OrderFiscalizer(PosDbContext db, IFiscalGateway fiscal, PosEventPublisher events,
        ILogger<OrderFiscalizer> logger, ServerLicense license,
        FiscalDocumentNoRefresher? documentNumbers = null)
    {
        _documentNumbers = documentNumbers;
        _db = db;
        _fiscal = fiscal;
        _events = events;
        _logger = logger;
        _license = license;
    }

    /// <summary>
    /// Garson bilgi fişinin belge numarası: zaman damgası ve sipariş numarasından oluşur.
    /// </summary>
    public static string InformationSlipNumber(Order order, DateTimeOffset now)
        => "GBF-" + now.ToString("yyyyMMdd-HHmmss-", CultureInfo.InvariantCulture) + order.OrderNo.ToString();

    /// <summary>
    /// Hata kodu fiş/yazar kasa akışına mı ait?
    /// </summary>
    public static bool IsFiscalError(string? code)
        => code != null && (
            code == ErrorCodes.FiscalFailed ||
            code == ErrorCodes.FiscalCardDeclined ||
            code == ErrorCodes.FiscalBusy ||
            code == ErrorCodes.FiscalNotConfigured ||
            code == ErrorCodes.FiscalRecoveryRequired ||
            code == ErrorCodes.FiscalUnreachable ||
            code == ErrorCodes.FiscalOpenReceipt);

    // ---- Adisyon kapatma ----

    /// <summary>
    /// Adisyonu kapatır ve fiş keser. Bekleyen parça ödeme varsa yalnız o parçanın fişi
    /// kesilir. Fiş alınamazsa sipariş AÇIK kalır.
    /// </summary>
    public async Task CloseAsync(Order order, OpContext ctx, CancellationToken ct)
    {
        // A pending part payment takes precedence over everything else, so EnsureCanClose below is
        // not called on this path; ReleasePendingPartAsync makes its own permission and lock
        // checks.
        var pending = order.PendingPartPayment;
        if (pending != null)
        {
            await ReleasePendingPartAsync(order, pending, ctx, ct);
            return;
        }

        // Runs before the zero-total check, so even orders that need no receipt must pass it.
        order.EnsureCanClose(ctx);

        // Sıfır tutarlı adisyon (örn. yalnız ikram kalemleri) fiş kesemez; fiş
        // atlanır, sadece sipariş kapatılır.
        if (order.TotalAmount <= 0)
        {
            // A total of zero or less closes the order without a device call, stamp or warning.
            order.Close(ctx);
            return;
        }

        // Fiş bağlantısı kapalı, sipariş bir cihaza bağlı değil ve lisans açık sipariş
        // kapatmaya izin veriyorsa adisyon garson bilgi fişiyle kapatılır.
        if (_license.FiscalLinkClosed && !order.IsBoundToFiscalDevice &&
            _license.Current.Capabilities.CanSettleOpenOrders)
        {
            // The stamp's number is "GBF-", then the invariant-culture timestamp as
            // yyyyMMdd-HHmmss-, then the order number; the other two stamp values are null and an
            // empty string.
            order.Close(ctx, new FiscalStamp(InformationSlipNumber(order, ctx.Now), null, string.Empty));
            order.SetDocumentWarning(
                "Fiş bağlantısı yapılmadan garson bilgi fişiyle kapatıldı");
            ClosedWithInformationSlip = true;
            _logger.LogInformation(
                "Adisyon {OrderNo} garson bilgi fişiyle kapatıldı (belge {DocumentNo}, fiş bağlantısı yok).",
                order.OrderNo, order.FiscalReceiptNo);
            return;
        }

        // Reached only when the information-slip condition failed; a trial license with the
        // capability closes without contacting the device.
        var lic = _license.Current;
        if (lic?.IsTrial == true && lic.Capabilities?.CanSettleOpenOrders == true)
        {
            order.CloseAsTrialSale(ctx);
            _logger.LogInformation(
                "Adisyon {OrderNo} deneme fiş yetkisiyle kapatıldı; ikame standart fatura dokümanı denemede yazılmaz.",
                order.OrderNo);
            return;
        }

        // BeforeDevice is awaited before printing, and AfterDevice sees the outcome before any
        // order state changes.
        if (BeforeDevice is not null)
            await BeforeDevice();
        var outcome = await _fiscal.PrintReceiptAsync(order, ct);
        AfterDevice?.Invoke(outcome);

        // Satış kimliği sayacı kullanan cihazlarda, başarısız ve kesinleşmemiş denemeler
        // dışındaki her deneme bir sonraki satış kimliğine ilerletilir.
        if (_fiscal.SupportsSaleRegistry &&
            outcome.Kind is not (FiscalOutcomeKind.Success or FiscalOutcomeKind.RecoveryRequired))
        {
            order.AdvanceFiscalSaleAttempt(ctx);
            if (outcome.Kind != FiscalOutcomeKind.CardDeclined)
                await _db.SaveChangesAsync(CancellationToken.None);
        }

        switch (outcome.Kind)
        {
            case FiscalOutcomeKind.Success:
                // Any device warnings are joined with " · "; with none, the previous warning is
                // cleared by passing null.
                order.CloseWithFiscal(outcome.Stamp!, ctx);
                order.SetDocumentWarning(
                    outcome.Warnings.Count > 0
                        ? string.Join(" · ", outcome.Warnings)
                        : null);
                // Gerçek fişe yazılanı sunucu sayacına yansıt.
                _documentNumbers?.Schedule(order);
                return;

            case FiscalOutcomeKind.CardDeclined:
                // Card payments made before the receipt are voided and saved, and the order stays
                // open. The rollback note is computed after the void, from the payments that are
                // still active.
                var released = order.VoidUnauthorizedCardPayments(
                    "Kart reddedildi: " + outcome.Error, ctx);
                await _db.SaveChangesAsync(CancellationToken.None);
                _logger.LogInformation(
                    "Kart reddedildi — adisyon {OrderNo} açık kaldı; fişten önce oluşturulan {Count} kart ödemesi iptal edildi.",
                    order.OrderNo, released.Count);
                throw new DomainException(ErrorCodes.FiscalCardDeclined,
                    (outcome.Error ?? "") + NormalFiscalRollbackNote(order));

            case FiscalOutcomeKind.RecoveryRequired:
                // Uses a default message when the device gave none. The lock is saved before the
                // event is published and before the exception is thrown.
                order.MarkFiscalRecoveryRequired(outcome.Error ?? "Fiş sonucu kesin değil",
                    outcome.Card, ctx, outcome.Cards);
                await _db.SaveChangesAsync(CancellationToken.None);
                _logger.LogError(
                    "Adisyon {OrderNo} fiş tekrarını önleyen kurtarma kilidine alındı; örtük yenileme ve otomatik fiş yok. YEKA {AuthCode}; uyarı {Warning}",
                    order.OrderNo, outcome.Card?.AuthCode, outcome.Error);
                await _events.FiscalRecoveryRequired(new FiscalRecoveryEvent(
                    order.Id, order.OrderNo, order.TableName,
                    outcome.Error ?? "",
                    outcome.Card?.AuthCode, outcome.Card?.MaskedPan, ctx.Now));
                throw new DomainException(ErrorCodes.FiscalRecoveryRequired,
                    outcome.Error ?? "");

            case FiscalOutcomeKind.OpenReceiptOnDevice:
                // Yazar kasanın üzerinde açık bir fiş var — başka satış başlatılamaz.
                var openSeenName = await _db.Orders.AsNoTracking()
                    .Where(o => o.Id != order.Id && o.FiscalRecoveryRequired &&
                        (o.Status == OrderStatus.Open || o.Status == OrderStatus.PartiallyPaid))
                    .Select(o => (int?)o.OrderNo)
                    .FirstOrDefaultAsync(CancellationToken.None);
                _logger.LogWarning(
                    "Adisyon {OrderNo} fiş denetiminde açık cihaz fişi gördü. Kurtarılmamış sipariş: {OpenOrderNo}",
                    order.OrderNo, openSeenName?.ToString() ?? "bilinmiyor");
                // && binds tighter than ||, so the condition reads (Error not null and starts with
                // the mismatch text) or (Error equals the parse-failure text). Either message is
                // passed through unchanged.
                if (outcome.Error is not null &&
                    outcome.Error.StartsWith("Açık cihaz fişi önceki denemede gönderilen kalemlerle eşleşmiyor",
                        StringComparison.Ordinal) ||
                    outcome.Error == "Fiş denetimi açık kalemleri ayıklayamadı")
                {
                    throw new DomainException(ErrorCodes.FiscalOpenReceipt,
                        outcome.Error);
                }

                // Otherwise the message names the locked order that was found, or says that none
                // was found.
                throw new DomainException(ErrorCodes.FiscalOpenReceipt,
                    openSeenName.HasValue
                        ? $"Yazarkasa üzerinde açık bir fiş var — kurtarılacak sipariş {openSeenName.Value}; " +
                          "otomatik iptal için gerçek cihazda yazılım fiş sınırı gerekir."
                        : "Yazarkasa üzerinde açık bir fiş var — kurtarılacak sipariş bulunamadı.");

            case FiscalOutcomeKind.Busy:
                throw new DomainException(ErrorCodes.FiscalBusy);

            case FiscalOutcomeKind.NotConfigured:
                throw new DomainException(ErrorCodes.FiscalNotConfigured,
                    outcome.Error ?? "");

            // Covers Failed and any other kind not matched above.
            default: // Failed
                throw new DomainException(ErrorCodes.FiscalFailed,
                    outcome.Error ?? "Fiş alınamadı");
        }
    }

    // ---- Parça (bölünmüş) ödeme ----

    /// <summary>
    /// Fişe girmemiş aktif ödemelerin tutarını bildiren ek açıklama; böyle bir ödeme
    /// yoksa boş metin döner.
    /// </summary>
    internal static string NormalFiscalRollbackNote(Order order)
    {
        // Sums active payments that have no receipt number. For example, active payments of 50 and
        // 30 without a receipt and 20 with one give 80, formatted in the order's currency. A sum
        // of zero or less yields an empty string.
        var reversible = order.ActivePayments
            .Where(p => p.FiscalReceiptNo == null)
            .Sum(p => p.Amount);

        return reversible > 0
            ? " — fişe girmeyen " + MoneyMath.Format(reversible, order.Currency) + " iptal edildi"
            : string.Empty;
    }

    /// <summary>
    /// Bekleyen parça ödemeyi geri alır ve geri alınan ödemeyi döndürür. Cari hesap
    /// ödemesiyse müşteriye yazılan tutar da geri çevrilir.
    /// </summary>
    internal async Task<Payment?> ReleasePendingPartForRollback(Order order, string reason, OpContext ctx)
    {
        // The reason is cut to its first 200 characters; a 250-character reason keeps only 200.
        var released = order.ReleasePendingPart(
            reason.Length > 200 ? reason.Substring(0, 200) : reason, ctx);

        // Only an on-account payment that carries a customer id reverses the customer's charge. A
        // customer that is not found is skipped. Nothing is saved here; callers save.
        if (released != null && released.Type == PaymentType.OnAccount &&
            released.CustomerId is Guid customerId)
        {
            var customer = await _db.Customers
                .FirstOrDefaultAsync(c => c.Id == customerId, CancellationToken.None);
            customer?.ReverseCharge(released.Amount);
        }

        // Null when ReleasePendingPart released nothing.
        return released;
    }

    private async Task ReleasePendingPartAsync(Order order, Payment pending, OpContext ctx, CancellationToken ct)
    {
        // The permission check comes before the lock check and before any device contact.
        ctx.Require(Permission.TakePayment);
        // A locked order refuses every further device attempt for its parts.
        if (order.FiscalRecoveryRequired)
            throw new DomainException(ErrorCodes.FiscalRecoveryRequired,
                order.FiscalRecoveryNote ?? "");

        if (BeforeDevice is not null)
            await BeforeDevice();

        var outcome = await _fiscal.PrintReceiptAsync(order, ct);
        AfterDevice?.Invoke(outcome);

        if (outcome.Kind == FiscalOutcomeKind.Success)
        {
            // The `with` copy fills SaleKey from the outcome when the stamp has none, and keeps
            // the stamp's own SaleKey otherwise.
            order.ApplyFiscalStamp(outcome.Stamp! with { SaleKey = outcome.Stamp!.SaleKey ?? outcome.SaleKey }, ctx);
            order.SetDocumentWarning(
                outcome.Warnings.Count > 0
                    ? string.Join(" · ", outcome.Warnings)
                    : null);
            // Unlike a full close, a successful part print also advances the sale attempt.
            if (_fiscal.SupportsSaleRegistry)
                order.AdvanceFiscalSaleAttempt(ctx);
            _documentNumbers?.Schedule(order);
            _logger.LogInformation(
                "Adisyon {OrderNo} parça ödemeyle kapatıldı: tür={Type}, tutar={Amount}, fiş={Receipt}.",
                order.OrderNo, pending.Type, pending.Amount, outcome.Stamp.ReceiptNo);
            return;
        }

        if (outcome.Kind == FiscalOutcomeKind.RecoveryRequired)
        {
            // Same lock handling as a full close: no sale-attempt advance, then save, log, publish
            // the event and throw.
            order.MarkFiscalRecoveryRequired(
                outcome.Error ?? "Parça ödeme fiş sonucu kesin değil", outcome.Card, ctx, outcome.Cards);
            await _db.SaveChangesAsync(CancellationToken.None);
            _logger.LogError(
                "Adisyon {OrderNo} fiş tekrarını önleyen kurtarma kilidine alındı; örtük yenileme ve otomatik fiş yok. YEKA {AuthCode}; uyarı {Warning}",
                order.OrderNo, outcome.Card?.AuthCode, outcome.Error);
            await _events.FiscalRecoveryRequired(new FiscalRecoveryEvent(
                order.Id, order.OrderNo, order.TableName,
                outcome.Error ?? "",
                outcome.Card?.AuthCode, outcome.Card?.MaskedPan, ctx.Now));
            throw new DomainException(ErrorCodes.FiscalRecoveryRequired,
                outcome.Error ?? "");
        }

        // Every remaining outcome, CardDeclined included, advances the sale attempt before the
        // part is rolled back.
        if (_fiscal.SupportsSaleRegistry)
            order.AdvanceFiscalSaleAttempt(ctx);

        // The reason is prefixed by the kind. A single save afterwards stores the advance, the
        // released part and any customer reversal together.
        var reversal = await ReleasePendingPartForRollback(order,
            outcome.Kind == FiscalOutcomeKind.CardDeclined
                ? "Kart reddedildi: " + outcome.Error
                : "Fiş onaylanmadı: " + outcome.Error,
            ctx);
        await _db.SaveChangesAsync(CancellationToken.None);
        _logger.LogInformation(
            "Parça fiş kararı {Kind}: adisyon {OrderNo} açık kaldı; parça ödeme {PaymentId} geri alındı.",
            outcome.Kind, order.OrderNo, reversal?.Id);

        // Success has already returned and RecoveryRequired has already thrown, so the discard arm
        // covers Failed and any other unlisted kind.
        throw outcome.Kind switch
        {
            FiscalOutcomeKind.CardDeclined => new DomainException(ErrorCodes.FiscalCardDeclined, outcome.Error ?? ""),
            FiscalOutcomeKind.Busy => new DomainException(ErrorCodes.FiscalBusy),
            FiscalOutcomeKind.NotConfigured => new DomainException(ErrorCodes.FiscalNotConfigured, outcome.Error ?? ""),
            FiscalOutcomeKind.OpenReceiptOnDevice => new DomainException(ErrorCodes.FiscalOpenReceipt,
                outcome.Error ?? ""),
            _ => new DomainException(ErrorCodes.FiscalFailed, outcome.Error ?? "Fiş alınamadı"),
        };
    }
}
