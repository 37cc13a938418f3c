/*
 * Recovers sales left suspended on the fiscal device by reconciling them with the receipt on the
 * till. ResumePendingSaleAsync asks the device for the suspended sale and then does one of three
 * things: it reports an already settled state, it finalizes the sale, or it adds the receipt
 * payments the device has not yet taken. It throws RecoveryRequired instead whenever MatchPayments
 * finds the two sides disagreeing. Each outcome is journaled and passed through Settled, which
 * drops the in-memory basket for that sale once it is final. The remaining helpers list suspended
 * sales, either to build guidance errors for device error 30 or to abandon a sale whose card
 * payment was cancelled at the till.
 */
namespace Galvotec.Pos.Fiscal.Vendors;

using System.Globalization;
using System.Net.Http;
using System.Text.Json.Nodes;
using Galvotec.Pos.Fiscal.Models;
using Galvotec.Pos.Fiscal.Vendors.Pavo;

public sealed partial class PavoFiscalAdapter : GmpVendorAdapterBase, IFiscalSaleRegistry, IFiscalPendingSales,
    IFiscalBankEndOfDay, IFiscalSplitReceiptPolicy, IFiscalPaymentAbort,
    IFiscalDeviceEDocumentIssuer, IFiscalPartialReturn, IFiscalZBaseline
{
    /// <summary>
    /// Cihazda askıda kalan satışı adisyonla eşleştirir: ödemeler tamamsa satışı bitirir, eksik ödemeler
    /// adisyonla birebir örtüşüyorsa onları ekler; örtüşmüyorsa kullanıcıyı Pavo ekranına yönlendirir.
    /// </summary>
    public async Task<FiscalSaleInfo> ResumePendingSaleAsync(FiscalReceipt receipt,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        // The receipt's sale key is the order number used to find the sale on the device, so
        // without it nothing can be looked up.
        if (receipt.SaleKey is not { Length: > 0 } saleKey)
            throw new ArgumentException("Fişin satış anahtarı (OrderNo) yok.", nameof(receipt));

        // The session stays open for the whole method and is disposed on every exit path,
        // including the throws below.
        await using var session = await OpenSessionAsync(ct: ct).ConfigureAwait(false);
        JsonNode? pendingData;
        // The linked source cancels on either the caller's token or the command timeout, and it is
        // disposed before the slower follow-up calls, which use the caller's token alone.
        using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            cts.CancelAfter(Options.Timeouts.CommandTimeoutMs);
            pendingData = await CheckPendingCoreAsync(null, saleKey, cts.Token).ConfigureAwait(false);
        }

        // A null here means the device reported no suspended sale, so the sale's final state is
        // queried and returned instead of being resumed.
        if (pendingData is null)
        {
            var done = await QuerySaleAsync(saleKey, ct).ConfigureAwait(false);
            await WriteJournalAsync("ResumePendingSale", new { saleKey, paymentRetried = false, state = done.State, rawStatus = done.RawStatus }, FiscalResult.Ok(Now)).ConfigureAwait(false);
            return Settled(saleKey, done);
        }

        var pending = PendingOf(pendingData);
        // Without a remaining amount there is no way to tell whether to finalize or add payments,
        // so the method refuses rather than guess.
        if (pending.Remaining is not { } remaining)
            throw new FiscalException(FiscalErrorCode.RecoveryRequired,
                "Pavo askıdaki satışın kalan tutarını bildirmedi (sipariş no " + saleKey + "). Pavo ekranında tamamlayın ya da vazgeçin, sonra yeniden sorgulayın.", null);

        var target = new JsonObject();
        // The device's own sale number is preferred as the identifier, and the order number is
        // only the fallback when the device gave none.
        if (pending.SaleNumber is { } sn) target["SaleNumber"] = sn; else target["OrderNo"] = saleKey;

        // Matching runs before the finalize branch, so a sale with nothing remaining is still only
        // finalized when every receipt payment was found on the device.
        var match = MatchPayments(receipt, pendingData, pending, remaining);
        if (match.Stop is { } stop)
        {
            await WriteJournalAsync("ResumePendingSaleStopped", new { saleKey, pending.SaleNumber, remaining, stop, match.Detail }, FiscalResult.Ok(Now)).ConfigureAwait(false);
            throw new FiscalException(FiscalErrorCode.RecoveryRequired, "Pavo'daki askıdaki satış Pelrito'dan tamamlanamadı (sipariş no " + saleKey + "): " + stop, null);
        }

        // Reaching here with remaining at or below zero means MatchPayments left no open receipt
        // payments, so the sale only needs closing.
        if (remaining <= 0m)
        {
            var fin = await FinalizePendingCoreAsync(saleKey, target, ct).ConfigureAwait(false);
            await WriteJournalAsync("ResumePendingSale", new { saleKey, pending.SaleNumber, remaining, action = "FinalizeSale", state = fin.State }, FiscalResult.Ok(Now)).ConfigureAwait(false);
            return Settled(saleKey, fin);
        }

        var missing = match.Missing;
        // The gross price is taken from the pending data first, then from a sale-result query, and
        // finally falls back to the pending total when both are absent.
        var gross = PavoProtocol.Dec(pendingData["GrossPrice"]) ?? await GrossPriceAsync(saleKey, ct).ConfigureAwait(false) ?? pending.Total;
        var final = await AddPendingPaymentsCoreAsync(saleKey, target, gross, missing, ct).ConfigureAwait(false);
        await WriteJournalAsync("ResumePendingSale", new
        {
            saleKey, pending.SaleNumber, remaining,
            action = "AddPayment", missingCount = missing.Count, state = final.State
        }, FiscalResult.Ok(Now)).ConfigureAwait(false);
        return Settled(saleKey, final);
    }

    /// <summary>Satış sonuçlanmışsa (bulunamadı, tamamlandı, iptal, vazgeçildi) ve tamamlanmış bir sonuç
    /// beklemiyorsa bellekteki aynı satışa ait sepeti bırakır.</summary>
    private FiscalSaleInfo Settled(string saleKey, FiscalSaleInfo info)
    {
        // The basket is released only when no completed result is being held and the basket
        // belongs to this same sale key, so a basket for another sale survives.
        if (info.State is FiscalSaleState.NotFound or FiscalSaleState.Completed
            or FiscalSaleState.Cancelled or FiscalSaleState.Abandoned
            && _completed is null && _basket is { } basket && basket.SaleKey == saleKey)
            _basket = null;
        return info;
    }

    /// <summary>Satış numarası ya da sipariş no ile askıdaki satışı sorar; hata 1 ve 185 "askıda satış yok"
    /// sayılır ve null döner.</summary>
    private async Task<JsonNode?> CheckPendingCoreAsync(string? saleNumber, string orderNo, CancellationToken ct)
    {
        var sale = new JsonObject();
        // A non-blank sale number wins over the order number, and both are trimmed before being
        // sent.
        if (!string.IsNullOrWhiteSpace(saleNumber))
            sale["SaleNumber"] = saleNumber.Trim();
        else
            sale["OrderNo"] = orderNo.Trim();
        try
        {
            return await SendAsync("/CheckPendingSale", new JsonObject { ["Sale"] = sale }, ct, false).ConfigureAwait(false);
        }
        catch (PavoApiException ex) when (ex.Code is 1 or 185)
        {
            return null;
        }
        catch (PavoApiException ex)
        {
            // Any other device error is converted and rethrown, so only the two no-pending codes
            // become null.
            throw ex.ToFiscal();
        }
    }

    /// <summary>
    /// The single sale is wrapped in a one-element Sales array so the list parser can be reused,
    /// and element 0 is its result. DeepClone keeps the caller's node from being re-parented into
    /// the new array.
    /// </summary>
    private static FiscalPendingSale PendingOf(JsonNode data) =>
        PavoProtocol.ToPendingSales(new JsonObject { ["Sales"] = new JsonArray(data.DeepClone()) }, RefererApp)[0];

    /// <summary>Pavo'da alınmış ödemeleri adisyonun ödemeleriyle eşleştirir; eşleşmeyen ya da süren ödeme
    /// varsa durma sebebini, yoksa Pavo'ya eklenecek eksik ödemeleri döndürür.</summary>
    private PaymentMatch MatchPayments(FiscalReceipt receipt, JsonNode data, FiscalPendingSale pending, decimal remaining)
    {
        static string Tl(decimal v) => v.ToString("N2", CultureInfo.GetCultureInfo("tr-TR")) + " TL";

        // The receipt total is recomputed from its lines and receipt discount and compared
        // exactly, with no tolerance, against the device total.
        var receiptTotal = FiscalMath.ComputeTotals(receipt.Lines.Select(l => (l, (int?)null)), receipt.ReceiptDiscount, null).Total;
        if (receiptTotal != pending.Total)
            return new PaymentMatch(new List<MissingPayment>(),
                $"adisyon toplamı {Tl(receiptTotal)}, Pavo'daki satış {Tl(pending.Total)}." + " Pavo ekranında tamamlayın ya da vazgeçin, sonra yeniden sorgulayın.",
                new { receiptTotal, pavoTotal = pending.Total });

        // Receipt payments are split into device and other payments, and both are pooled into one
        // open list that device payments are ticked off against.
        var (devicePayments, otherPayments, _, _) = MapPayments(receipt.Payments, pending.Total);
        var open = devicePayments.Select(p => (Payment: (JsonObject)p!, IsOther: false))
            .Concat(otherPayments.Select(p => (Payment: (JsonObject)p!, IsOther: true)))
            .ToList();

        // A missing AddedPayments array counts as no payments taken yet.
        var added = data["AddedPayments"] as JsonArray ?? new JsonArray();
        foreach (var payment in added)
        {
            if (payment is null)
                continue;
            // Entries whose operation type maps to an operation are not payments and are skipped.
            if (PavoProtocol.MapOperation(PavoProtocol.Int(payment["OperationTypeId"])) is not null)
                continue;
            var status = PavoProtocol.Int(payment["StatusId"]);
            // Failed or reversed payments do not count, but any payment that is neither failed nor
            // completed stops the match, so nothing is sent while one is in progress.
            if (PavoProtocol.PaymentFailedOrReversed(status))
                continue;
            if (!PavoProtocol.IsPaymentCompleted(status))
                return new PaymentMatch(new List<MissingPayment>(),
                    "Pavo'da bir ödeme hâlâ sürüyor. Ödeme bitince (birkaç saniye sonra) yeniden sorgulayın; Pelrito bu sırada ödeme göndermedi.",
                    new { status, paymentId = PavoProtocol.Long(payment["Id"]) });

            var mediator = PavoProtocol.Int(payment["PaymentMediatorId"]);
            var amount = PavoProtocol.Dec(payment["PaymentAmount"]) ?? 0m;
            // Each device payment consumes the first open receipt payment with the same mediator
            // and exact amount. Two equal card payments of 30 on the device therefore need two
            // card payments of 30 on the receipt.
            var index = open.FindIndex(o => PavoProtocol.Int(o.Payment["Mediator"]) == mediator
                && PavoProtocol.Dec(o.Payment["Amount"]) == amount);
            if (index < 0)
                return new PaymentMatch(new List<MissingPayment>(),
                    "Pavo'da alınmış " + Tl(amount) + " ödeme bu adisyonun ödemeleriyle eşleşmedi (adisyonun ödemesi sonradan değişmiş olabilir). Pavo ekranında tamamlayın ya da vazgeçin, sonra yeniden sorgulayın.",
                    new { mediator, amount });
            open.RemoveAt(index);
        }

        // Example: the receipt has cash 50 and card 30, and the device took cash 50 with 30
        // remaining. Card 30 stays open, unpaid equals remaining at 30, and card 30 becomes the
        // only missing payment.
        var unpaid = open.Sum(o => PavoProtocol.Dec(o.Payment["Amount"]) ?? 0m);
        if (remaining <= 0m && open.Count > 0)
            return new PaymentMatch(new List<MissingPayment>(),
                "Pavo'da tüm ödemeler alınmış görünüyor ama adisyonda Pavo'da alınmamış " + Tl(unpaid) + " ödeme var. Pavo ekranında tamamlayın ya da vazgeçin, sonra yeniden sorgulayın.",
                new { remaining, unpaid });
        // Adding payments is allowed only when the open receipt payments sum exactly to the
        // device's remaining amount.
        if (remaining > 0m && (open.Count == 0 || unpaid != remaining))
            return new PaymentMatch(new List<MissingPayment>(),
                $"Pavo'da kalan tutar {Tl(remaining)}, adisyonda Pavo'da alınmamış ödeme {Tl(unpaid)}." + " Pavo ekranında tamamlayın ya da vazgeçin, sonra yeniden sorgulayın.",
                new { remaining, unpaid });

        // Mediators with a payment type id other than 1 that are not external are collected here.
        // An open device payment through one of them is flagged on its MissingPayment, and an
        // empty mediator cache flags none.
        var cardMediators = (_mediators ?? Array.Empty<Mediator>())
            .Where(m => m.PaymentTypeId != 1 && !m.IsExternal)
            .Select(m => m.Id).ToHashSet();
        return new PaymentMatch(open.Select(o => new MissingPayment(o.Payment, o.IsOther,
                PavoProtocol.Dec(o.Payment["Amount"]) ?? 0m,
                !o.IsOther && cardMediators.Contains(PavoProtocol.Int(o.Payment["Mediator"]) ?? 0))).ToList(),
            null, null);
    }

    private async Task<decimal?> GrossPriceAsync(string saleKey, CancellationToken ct)
    {
        try
        {
            // The linked token limits this lookup to the command timeout even when the caller's
            // token never cancels.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(Options.Timeouts.CommandTimeoutMs);
            var result = await SendAsync("/GetSaleResult", new JsonObject
            {
                ["Sale"] = new JsonObject { ["OrderNo"] = saleKey }
            }, cts.Token, false).ConfigureAwait(false);
            return PavoProtocol.Dec(result?["GrossPrice"]);
        }
        catch (PavoApiException)
        {
            // A device error returns null, so ResumePendingSaleAsync falls back to the pending
            // total.
            return null;
        }
    }

    private async Task<IReadOnlyList<FiscalPendingSale>> ListPendingCoreAsync(CancellationToken ct)
    {
        JsonNode? data;
        try
        {
            data = await SendAsync("/ListPendingSaleWithDetail", null, ct, false).ConfigureAwait(false);
        }
        catch (PavoApiException ex)
        {
            throw ex.ToFiscal();
        }
        return PavoProtocol.ToPendingSales(data, RefererApp);
    }

    /// <summary>Hata 30 (devam eden satış) için askıdaki satışlara bakarak kullanıcıya yol gösteren hatayı kurar.</summary>
    private async Task<FiscalException> PendingSaleErrorAsync(string saleKey)
    {
        IReadOnlyList<FiscalPendingSale> pending;
        try
        {
            // The method takes no caller token, so the listing is bounded only by its own
            // command-timeout token.
            using var cts = new CancellationTokenSource(Options.Timeouts.CommandTimeoutMs);
            pending = await ListPendingCoreAsync(cts.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is FiscalException or OperationCanceledException or HttpRequestException)
        {
            return new FiscalException(FiscalErrorCode.ReceiptAlreadyOpen,
                "Pavo cihazı devam eden bir satış olduğunu bildirdi (hata 30) ama askıdaki satışlar okunamadı. Pavo ekranında yarım kalan satışı tamamlayın ya da vazgeçin, sonra fişi yeniden deneyin. (Pavo hata 30)", null);
        }

        // An empty list with error 30 is reported as DeviceBusy, meaning a retry after a short
        // wait.
        if (pending.Count == 0)
            return new FiscalException(FiscalErrorCode.DeviceBusy,
                "Pavo cihazı önceki satışı bitirmedi (hata 30), askıda satış görünmüyor: Pavo'yu ana ekrana alıp birkaç saniye sonra fişi yeniden deneyin.", null);

        var own = pending.FirstOrDefault(p => p.OrderNo == saleKey);
        // Only this receipt's own sale with a payment already taken needs RecoveryRequired;
        // otherwise the error lists the suspended sales.
        if (own is not null && own.PaymentTaken)
            return new FiscalException(FiscalErrorCode.RecoveryRequired, PavoProtocol.PendingPaidText(own), null);
        return new FiscalException(FiscalErrorCode.ReceiptAlreadyOpen, PavoProtocol.PendingSalesText(pending, saleKey), null);
    }

    /// <summary>Kasada vazgeçilen kart ödemesinin satışı Pavo'da ödemesiz askıda kaldıysa onu bırakır ve
    /// güncel durumu döndürür; bir şey yapılamazsa verilen durumu döndürür.</summary>
    private async Task<FiscalSaleInfo> SettleAbortedAsync(Basket basket, FiscalSaleInfo sale)
    {
        try
        {
            // The budget is twice the command timeout with a 30-second floor. A 10000 ms timeout
            // gives 30000 ms, and a 20000 ms timeout gives 40000 ms.
            using var cts = new CancellationTokenSource(Math.Max(Options.Timeouts.CommandTimeoutMs * 2, 30000));
            var pending = (await ListPendingCoreAsync(cts.Token).ConfigureAwait(false))
                .FirstOrDefault(p => p.OrderNo == basket.SaleKey);
            // A sale that is gone or has taken payment is left alone, because abandoning it could
            // discard money already received.
            if (pending is null || pending.PaymentTaken)
                return sale;

            var target = new JsonObject
            {
                ["RefererApp"] = RefererApp,
                ["RefererAppVersion"] = AppVersion,
                ["CancelReason"] = "Kasada kart ödemesinden vazgeçildi"
            };
            if (pending.SaleNumber is { } saleNumber) target["SaleNumber"] = saleNumber; else target["OrderNo"] = pending.OrderNo;

            await SendAsync("/AbandonSuspendedSale", new JsonObject { ["Sale"] = target }, cts.Token, true).ConfigureAwait(false);
            // After abandoning, the sale is queried again so the caller sees the device's new
            // state rather than the stale one.
            return await QuerySaleAsync(basket.SaleKey, cts.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is FiscalException or HttpRequestException or OperationCanceledException)
        {
            return sale;
        }
    }

    /// <summary>
    /// Integer division truncates, so 2500 ms gives 2 seconds, while anything under 1000 ms is
    /// clamped up to 1 second.
    /// </summary>
    private int CardWaitSeconds => Math.Max(1, Options.Timeouts.CardPaymentTimeoutMs / 1000);

    /// <summary>
    /// An extra setting under RecoveryWindowKey, read as seconds, overrides the millisecond
    /// SaleResultWindowMs option when present.
    /// </summary>
    private TimeSpan ResultWindow => ExtraInt(RecoveryWindowKey) is { } seconds
        ? TimeSpan.FromSeconds(seconds)
        : TimeSpan.FromMilliseconds(Options.Timeouts.SaleResultWindowMs);
}
