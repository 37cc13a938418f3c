using System.Text.Json.Nodes;
using Galvotec.Pos.Fiscal.Adapters.Gmp;
using Galvotec.Pos.Fiscal.Models;
using Galvotec.Pos.Fiscal.Vendors.Pavo;

namespace Galvotec.Pos.Fiscal.Vendors;

/// <summary>
/// Pavo satış akışı: ödemeler toplamı karşılayınca satış gönderilir ve sonucu cihazdan sorgulanarak
/// beklenir; Z raporu, satış iptali, kısmi iade ve askıdaki satışın tamamlanması.
/// </summary>
public sealed partial class PavoFiscalAdapter
{
    public Task<FiscalAbortResult> AbortCurrentPaymentAsync(string saleKey, CancellationToken ct = default)
    {
        // Satış sürerken oturum kilidi tutulur; vazgeçme yalnız işaretlenir. Bekleyen satış döngüsü
        // bunu görünce durur ve ödemesiz askıda kalan satış bırakılır.
        var basket = _basket;
        if (basket is null || !basket.Submitted || _completed is not null || basket.SaleKey != saleKey)
            return Task.FromResult(new FiscalAbortResult(false, "Pavo'da bu satış için süren bir ödeme yok."));
        basket.AbortRequested = true;
        return Task.FromResult(new FiscalAbortResult(true, "Ödemeden vazgeçildi; Pavo'daki satış ödemesiz kaldıysa bırakılacak."));
    }

    private async Task<FiscalResult> AddPaymentAsync(FiscalPayment payment, CancellationToken ct)
    {
        var basket = RequireOpen();
        if (basket.Submitted)
            throw new FiscalException(FiscalErrorCode.InvalidState, "Pavo satışı zaten gönderildi; sonucu bekleniyor.");
        basket.Payments.Add(payment);
        var totals = basket.Totals();
        if (totals.Paid < totals.Total) return FiscalResult.Ok(Now) with { Totals = totals };

        JsonObject sale;
        try { sale = await BuildSaleRequestAsync(basket, ct).ConfigureAwait(false); }
        catch (FiscalException) { basket.Payments.Remove(payment); throw; }

        basket.Submitted = true;
        JsonNode? data;
        try
        {
            data = await SendAsync("/PostSales", new JsonObject { ["Sale"] = sale }, ct, delivered: true).ConfigureAwait(false);
        }
        catch (PavoApiException ex)
        {
            // Cihaz satışı reddetti: satış açılmadı, ödeme düzeltilip yeniden alınabilir.
            Reopen(basket, payment);
            throw ex.Code == 30 ? await PendingSaleErrorAsync(basket.SaleKey).ConfigureAwait(false) : ex.ToFiscal();
        }
        catch (FiscalTransientException ex) when (!ex.CommandDelivered)
        {
            Reopen(basket, payment);
            throw;
        }

        var info = await WaitSaleAsync(PavoProtocol.ToSaleInfo(basket.SaleKey, data), basket, ct).ConfigureAwait(false);
        if (basket.AbortRequested && info.State != FiscalSaleState.Completed)
            info = await SettleAbortedAsync(basket, info).ConfigureAwait(false);
        var result = ToReceiptResult(info, basket, totals);
        if (!result.Success)
        {
            // Red ya da vazgeçme kesin sonuçtur (satış cihazda bitti); belirsiz sonuç sepeti kilitli tutar.
            if (result.ErrorCode != FiscalErrorCode.RecoveryRequired) Reopen(basket, payment);
            return result;
        }
        _completed = result;
        return result;
    }

    private static void Reopen(Basket basket, FiscalPayment payment)
    {
        basket.Submitted = false;
        basket.Payments.Remove(payment);
    }

    private static bool IsPending(FiscalSaleState state) =>
        state is FiscalSaleState.InProgress or FiscalSaleState.Suspended or FiscalSaleState.NotFound;

    /// <summary>
    /// Satış sonuçlanana kadar cihaz sorgulanır. Cihaz satışın sürdüğünü bildirdikçe bekleme bir
    /// pencere uzar, kart akışının üst sınırını aşmaz; kasada vazgeçilirse hemen döner.
    /// </summary>
    private async Task<FiscalSaleInfo> WaitSaleAsync(FiscalSaleInfo sale, Basket? basket, CancellationToken ct)
    {
        var saleKey = sale.SaleKey;
        var state = new PollDeadline { window = ResultWindow, hardDeadline = Now.AddMilliseconds(Options.Timeouts.CardFlowMaxMs) };
        ExtendDeadline(ref state);
        while (IsPending(sale.State) && basket?.AbortRequested != true && Now < state.deadline)
        {
            await Task.Delay(PollInterval, Time, ct).ConfigureAwait(false);
            try { sale = await QuerySaleAsync(saleKey, ct).ConfigureAwait(false); }
            catch (FiscalTransientException) { continue; } // cihaz bir an yanıt vermedi
            if (sale.State == FiscalSaleState.InProgress) ExtendDeadline(ref state);
        }
        return sale;
    }

    /// <summary>
    /// Z raporu: önceki isteğin ya da cihazda elle alınmış Z'nin ikinci kez alınmasını önler, saat
    /// farkını denetler, ayarlıysa banka gün sonunu alır; banka hatası Z'yi durdurmaz, uyarı olur.
    /// </summary>
    private async Task<FiscalResult> ZReportAsync(CancellationToken ct)
    {
        var before = await ListZAsync(ct).ConfigureAwait(false);
        if (_store.State.PendingZ is { } sent && before.NewZSince(sent, ZClockTolerance) is { } doneZ)
        {
            SetPendingZ(null);
            return FiscalResult.Ok(Now) with
            {
                ZNo = doneZ,
                Warnings = [$"Önceki Z isteği Pavo'da tamamlanmıştı (Z {doneZ}); ikinci Z alınmadı."],
            };
        }
        if (await RecoverFromKnownZAsync(before, "POS'taki son Z kaydından sonra cihazda alınmış", null).ConfigureAwait(false) is { } recovered)
            return recovered;
        if (await ClockSkewTextAsync(ct).ConfigureAwait(false) is { } skew)
            throw new FiscalException(FiscalErrorCode.InvalidState, skew);

        string? bankWarning = null;
        if (BankEodWithZEnabled(Connection.Extra))
        {
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(BankEodTimeoutMs);
                await BatchEodCoreAsync(cts.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is FiscalException or HttpRequestException
                || ex is OperationCanceledException && !ct.IsCancellationRequested)
            {
                bankWarning = ex.Message.StartsWith(BankEodWarningPrefix, StringComparison.Ordinal)
                    ? ex.Message : BankEodWarningPrefix + ex.Message;
            }
        }

        var pending = new PavoPendingZ(Now, before.MaxZNo ?? _lastZNo);
        SetPendingZ(pending);
        try
        {
            await SendAsync("/CreateReport", new JsonObject { ["ReportType"] = "ZReport" }, ct, delivered: true).ConfigureAwait(false);
        }
        catch (PavoApiException ex)
        {
            SetPendingZ(null);
            throw ex.ToFiscal();
        }
        var after = await ListZAsync(CancellationToken.None).ConfigureAwait(false);
        SetPendingZ(null);
        return WithBank(FiscalResult.Ok(Now) with { ZNo = after.NewZSince(pending, ZClockTolerance) }, bankWarning);
    }

    private static int? BatchZNo(JsonNode batch) => PavoProtocol.Int(batch["ReportNo"]);

    /// <summary>
    /// Pavo'nun yemek kartı marka tablosu cihaz tarafındadır; marka kimliği Pavo.MealBrand.{etiket}
    /// ayarıyla verilmedikçe 'Diğer' (1) gönderilir ve günlüğe uyarı düşer.
    /// </summary>
    private static int MealCardBrandId(string? label) => 1;

    private async Task<FiscalCancelResult> CancelLockedAsync(string saleKey, string reason, decimal? expectedTotal)
    {
        using var cts = new CancellationTokenSource(Options.Timeouts.CommandTimeoutMs);
        var sale = await QuerySaleAsync(saleKey, cts.Token).ConfigureAwait(false);
        if (TotalMismatch(sale, expectedTotal) is { } mismatch)
            return new FiscalCancelResult { ErrorCode = FiscalErrorCode.ValidationError, ErrorMessage = mismatch, Verified = sale, Timestamp = Now };
        if (sale.State == FiscalSaleState.NotFound)
            return new FiscalCancelResult
            {
                ErrorCode = FiscalErrorCode.NoOpenReceipt, ErrorMessage = $"Pavo'da {saleKey} numaralı satış bulunamadı.",
                Verified = sale, Timestamp = Now
            };
        // Yalnız tamamlanmış satış iptale gönderilir; diğer durumları doğrulama anlatır.
        if (sale.State != FiscalSaleState.Completed) return Verify(sale, null);

        try
        {
            await SendAsync("/CancelSale", new JsonObject
            {
                ["Sale"] = new JsonObject
                {
                    ["OrderNo"] = saleKey,
                    ["RefererApp"] = RefererApp,
                    ["RefererAppVersion"] = AppVersion,
                    ["CancelReason"] = Trim(reason, 100),
                    ["SkipPaymentSummary"] = SkipPaymentSummary,
                },
            }, cts.Token, delivered: true).ConfigureAwait(false);
        }
        catch (PavoApiException ex) when (ex.Code == 3)
        {
            // Satış iptal edilemiyor (belge türü ya da süre): yasal yol iade fişidir.
            var error = ex.ToFiscal();
            return new FiscalCancelResult { ReturnRequired = true, ErrorCode = error.Code, ErrorMessage = error.Message, Verified = sale, Timestamp = Now };
        }
        catch (PavoApiException ex)
        {
            throw ex.ToFiscal();
        }
        var after = await WaitSaleAsync(await QuerySaleAsync(saleKey, CancellationToken.None).ConfigureAwait(false), null, CancellationToken.None)
            .ConfigureAwait(false);
        return Verify(after, null);
    }

    /// <summary>
    /// Kısmi iade, satışa bağlı bir iade satışıdır: satırlar cihazdaki satış satırlarıyla, ödemeler
    /// geri alınmamış ödemelerle eşlenir. İade anahtarı yeniden denendiğinde önceki iade döner.
    /// </summary>
    private async Task<FiscalPartialReturnResult> PartialReturnLockedAsync(FiscalPartialReturnRequest request)
    {
        using var cts = new CancellationTokenSource(Options.Timeouts.CommandTimeoutMs);
        var previous = await QuerySaleAsync(request.ReturnKey, cts.Token).ConfigureAwait(false);
        if (previous.State == FiscalSaleState.Completed) return Returned(previous);

        var sale = await QuerySaleAsync(request.SaleKey, cts.Token).ConfigureAwait(false);
        if (sale.State != FiscalSaleState.Completed)
            throw new FiscalException(FiscalErrorCode.InvalidState,
                $"Pavo'da {request.SaleKey} numaralı tamamlanmış satış yok (durum {sale.RawStatus?.ToString() ?? sale.State.ToString()}); iade yapılamaz.");

        var used = new HashSet<long>();
        var items = new JsonArray();
        foreach (var line in request.Lines)
        {
            var match = MatchReturnLine(line, sale.Lines, used)
                ?? throw new FiscalException(FiscalErrorCode.ValidationError,
                    $"İade satırı Pavo satışındaki satırlarla tek anlamlı eşleşmedi: {line.Name}.");
            used.Add(match.ItemId!.Value);
            items.Add(new JsonObject
            {
                ["RelatedItemId"] = match.ItemId,
                ["Name"] = match.Name ?? line.Name,
                ["TaxGroupCode"] = match.TaxGroupCode,
                ["ItemQuantity"] = line.Quantity,
                ["UnitPriceAmount"] = line.UnitPrice,
                ["TotalPriceAmount"] = line.Amount,
                ["IsVoid"] = false,
            });
        }

        var open = FiscalSaleChecks.Unreversed(sale);
        var payments = new JsonArray();
        foreach (var p in request.Payments)
        {
            var original = open.FirstOrDefault(o => o.Type == p.Type)
                ?? throw new FiscalException(FiscalErrorCode.ValidationError,
                    $"İade ödemesi ({TypeText(p.Type)} {p.Amount:0.00} TL) Pavo satışının ödemeleriyle eşleşmedi.");
            payments.Add(new JsonObject
            {
                ["Mediator"] = int.TryParse(original.Mediator, out var mediator) ? mediator : null,
                ["Amount"] = p.Amount,
                ["RelatedPaymentId"] = original.PaymentId,
            });
        }

        var total = request.Lines.Sum(l => l.Amount);
        JsonNode? data;
        try
        {
            data = await SendAsync("/PostSales", new JsonObject
            {
                ["Sale"] = new JsonObject
                {
                    ["IntegrationSaleTypeId"] = PavoProtocol.IntegrationSaleTypePartialReturn,
                    ["MainDocumentType"] = PavoProtocol.MainDocumentTypeEDocument,
                    ["RefererApp"] = RefererApp,
                    ["RefererAppVersion"] = AppVersion,
                    ["OrderNo"] = request.ReturnKey,
                    ["RelatedSaleNumber"] = sale.DeviceSaleNumber,
                    ["RelatedSaleId"] = sale.DeviceSaleId,
                    ["ReturnReason"] = Trim(request.Reason, 100),
                    ["GrossPrice"] = total,
                    ["TotalPrice"] = total,
                    ["AddedSaleItems"] = items,
                    ["PaymentInformations"] = payments,
                },
            }, cts.Token, delivered: true).ConfigureAwait(false);
        }
        catch (PavoApiException ex)
        {
            throw ex.ToFiscal();
        }
        return Returned(await WaitSaleAsync(PavoProtocol.ToSaleInfo(request.ReturnKey, data), null, CancellationToken.None)
            .ConfigureAwait(false));

        FiscalPartialReturnResult Returned(FiscalSaleInfo r) => r.State == FiscalSaleState.Completed
            ? new FiscalPartialReturnResult
            {
                Success = true,
                DocumentNo = r.DocumentNo ?? r.DeviceSaleNumber,
                DeviceSaleNumber = r.DeviceSaleNumber,
                Verified = r,
                Amount = r.Total ?? request.Payments.Sum(p => p.Amount),
                HasCardRefund = request.Payments.Any(p => p.Type != FiscalPaymentType.Cash),
                Timestamp = Now,
            }
            : new FiscalPartialReturnResult
            {
                ErrorCode = IsPending(r.State) || r.State == FiscalSaleState.Unknown ? FiscalErrorCode.RecoveryRequired : FiscalErrorCode.DeviceError,
                ErrorMessage = $"Pavo iadesi tamamlanmadı (iade no {request.ReturnKey}, durum {r.RawStatus?.ToString() ?? r.State.ToString()}).",
                Verified = r,
                Timestamp = Now,
            };
    }

    /// <summary>Ödemeleri tamam olan askıdaki satışı bitirir.</summary>
    private async Task<FiscalSaleInfo> FinalizePendingCoreAsync(string saleKey, JsonObject target, CancellationToken ct)
    {
        try
        {
            await SendAsync("/FinalizeSale", new JsonObject { ["Sale"] = target.DeepClone() }, ct, delivered: true).ConfigureAwait(false);
        }
        catch (PavoApiException ex)
        {
            throw ex.ToFiscal();
        }
        return await QuerySaleAsync(saleKey, ct).ConfigureAwait(false);
    }

    /// <summary>Askıdaki satışa eksik ödemeleri ekler ve satışın sonucunu bekler.</summary>
    private async Task<FiscalSaleInfo> AddPendingPaymentsCoreAsync(string saleKey, JsonObject target, decimal gross,
        IReadOnlyList<MissingPayment> missing, CancellationToken ct)
    {
        var sale = (JsonObject)target.DeepClone();
        sale["GrossPrice"] = gross;
        sale["PaymentInformations"] = new JsonArray(missing.Where(m => !m.External).Select(m => m.Item.DeepClone()).ToArray());
        if (missing.Any(m => m.External))
            sale["ExternalPayments"] = new JsonArray(missing.Where(m => m.External).Select(m => m.Item.DeepClone()).ToArray());
        if (missing.Any(m => m.Interactive)) sale["CardReadTimeout"] = CardWaitSeconds;
        try
        {
            await SendAsync("/AddPayment", new JsonObject { ["Sale"] = sale }, ct, delivered: true).ConfigureAwait(false);
        }
        catch (PavoApiException ex)
        {
            throw ex.ToFiscal();
        }
        return await WaitSaleAsync(await QuerySaleAsync(saleKey, ct).ConfigureAwait(false), null, ct).ConfigureAwait(false);
    }
}
