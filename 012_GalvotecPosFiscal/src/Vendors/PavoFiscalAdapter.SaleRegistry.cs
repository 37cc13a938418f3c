using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Galvotec.Pos.Fiscal.Models;
using Galvotec.Pos.Fiscal.Vendors.Pavo;

namespace Galvotec.Pos.Fiscal.Vendors;

/// <summary>
/// Pavo entegrasyonu: satış sorgusu, satış iptali, kısmi iade ve askıdaki satışlar.
/// </summary>
public sealed partial class PavoFiscalAdapter : GmpVendorAdapterBase, IFiscalSaleRegistry, IFiscalPendingSales,
    IFiscalBankEndOfDay, IFiscalSplitReceiptPolicy, IFiscalPaymentAbort, IFiscalDeviceEDocumentIssuer,
    IFiscalPartialReturn, IFiscalZBaseline
{
    /// <summary>
    /// Looks the sale up on the device while holding the session from OpenSessionAsync, writes the
    /// result to the journal, then may drop the local basket. A NotFound result is returned as a
    /// normal value, not thrown.
    /// </summary>
    public async Task<FiscalSaleInfo> GetSaleAsync(string saleKey, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(saleKey);
        await using var locked = await OpenSessionAsync(ct: ct).ConfigureAwait(false);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Caps the device query at Options.Timeouts.CommandTimeoutMs on top of the caller's token.
        // QuerySaleAsync links its own timer of the same length to this token.
        cts.CancelAfter(Options.Timeouts.CommandTimeoutMs);
        var info = await QuerySaleAsync(saleKey, cts.Token).ConfigureAwait(false);
        // The journal entry is written with an Ok result even when the state is NotFound, so the
        // lookup itself is recorded rather than its outcome.
        await WriteJournalAsync("GetSale", new { saleKey, info.State, info.RawStatus }, FiscalResult.Ok(Now)).ConfigureAwait(false);
        // _basket is read once into a local so that the checks and the clearing decision all work
        // on the same basket.
        var b = _basket;
        // Clears only a basket that was submitted, has no completed result and carries this sale
        // key, and only once the device reports a state other than InProgress or Suspended.
        // NotFound also counts here: a submitted basket for key "A1" with NotFound is dropped,
        // while Suspended keeps it.
        if (b != null && b.Submitted && _completed == null && b.SaleKey == saleKey && info.State is not (FiscalSaleState.InProgress or FiscalSaleState.Suspended))
            _basket = null;
        return info;
    }

    /// <summary>
    /// Argument checks throw to the caller. A FiscalException raised while opening the session or
    /// cancelling becomes a failed result instead. Either way the attempt is journaled before
    /// returning.
    /// </summary>
    public async Task<FiscalCancelResult> CancelSaleAsync(FiscalCancelRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.SaleKey);
        // A blank reason is replaced with the default Turkish text; any other reason is trimmed
        // before use.
        var reason = string.IsNullOrWhiteSpace(request.Reason) ? "Satıştan vazgeçildi" : request.Reason.Trim();
        FiscalCancelResult result;
        try
        {
            await using var locked = await OpenSessionAsync(ct: ct).ConfigureAwait(false);
            // The cancel runs while `locked` is held, so the session is released before the
            // journal write below.
            result = await CancelLockedAsync(request.SaleKey, reason, request.ExpectedTotal).ConfigureAwait(false);
        }
        catch (FiscalException e) { result = new FiscalCancelResult { ErrorCode = e.Code, ErrorMessage = e.Message, Timestamp = Now }; }
        // Failures are journaled with their error code, and "-" stands in when there is no error
        // message.
        await WriteJournalAsync("CancelSale", new { request.SaleKey, reason, result.Success, result.ReturnRequired, result.Verified?.State },
            result.Success ? FiscalResult.Ok(Now) : FiscalResult.Fail(result.ErrorCode, result.ErrorMessage ?? "-", Now)).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// A sale counts as documentless when its raw status is 8, 10 or 21, or when HasDocument is
    /// false.
    /// </summary>
    private static bool Documentless(FiscalSaleInfo sale) =>
        sale.RawStatus is 8 or 10 or 21 || !sale.HasDocument;

    /// <summary>
    /// Turns a queried sale into a cancel result by checking the success cases in order and falling
    /// back to an error. The documentless argument, when given, overrides Documentless(sale). The
    /// incoming note only survives in the Completed and default branches.
    /// </summary>
    private FiscalCancelResult Verify(FiscalSaleInfo sale, string? note, bool? documentless = null)
    {
        documentless ??= Documentless(sale);
        var collections = Galvotec.Pos.Fiscal.Models.FiscalSaleChecks.Collections(sale);
        var reversedPayments = sale.Payments.Where(p => p.IsReversal).ToList();
        var unreversed = Galvotec.Pos.Fiscal.Models.FiscalSaleChecks.Unreversed(sale);
        var coveredByAmounts = Galvotec.Pos.Fiscal.Models.FiscalSaleChecks.ReversedAmountsCover(sale);
        // Sum of the collected payments, rounded by FiscalMath.Round. It is compared with
        // ReturnedAmount in the next check.
        var total = FiscalMath.Round(collections.Sum(c => c.Amount));
        // Covers the case where no payment is listed as a reversal even though collections exist.
        // It is true when the returned amount reaches the collected total, or when the sale total
        // is exactly 0. Example: 100.00 collected, ReturnedAmount 100.00 and no reversals gives
        // true.
        var droppedReversals = reversedPayments.Count == 0 && collections.Count > 0
                               && (sale.ReturnedAmount is decimal returned && returned >= total
                                       || sale.Total is 0m);
        // Raw status 15 or 17 only adds a warning to a successful cancel. It does not change
        // whether the cancel succeeds.
        var documentlessOrder = sale.RawStatus is 15 or 17;
        // Cancelled counts as success when nothing is left unreversed, when reversed amounts cover
        // the collections, or when the reversal-less case above holds.
        if (sale.State == FiscalSaleState.Cancelled && (unreversed.Count == 0 || coveredByAmounts || droppedReversals))
            return new FiscalCancelResult { Success = true, Verified = sale, Reversals = reversedPayments, Timestamp = Now,
                Warning = documentlessOrder ? "E-belge iptali Pavo'da sıraya alındı; belge Pavo tarafından iptal edilecek." : null };
        // Raw status 16 on a documentless sale is also a success, once every payment is reversed
        // or covered.
        if (sale.RawStatus == 16 && documentless.Value && (unreversed.Count == 0 || coveredByAmounts))
            return new FiscalCancelResult { Success = true, Verified = sale, Reversals = reversedPayments, Timestamp = Now,
                Warning = "E-belge olmadığı için yalnız ödeme geri alındı (satışın e-belgesi oluşmamıştı)." };
        // Lists the payments that stay unreversed, for example "<type text> 25.00 TL". It is null
        // when every payment is reversed.
        var left = unreversed.Count > 0 ? "Geri alınamayan ödeme: " + string.Join(", ", unreversed.Select(u => $"{TypeText(u.Type)} {u.Amount:0.00} TL")) : null;
        // Replaces note with a message chosen by state. Suspended has no case of its own, so it
        // falls to the default text with the raw status.
        note = sale.State switch
        {
            FiscalSaleState.Cancelled => $"Pavo satışı iptal gösteriyor ancak ödemelerin geri alındığı doğrulanamadı. {left}",
            FiscalSaleState.CancelFailed => sale.RawStatus == 16
                ? "Pavo'da ödeme geri alındı ama e-belge iptal edilemedi. Pavo Satış Portalı'ndan kontrol edin; Lokmo kaydı değişmedi."
                : $"Pavo'da ödeme iptali başarısız (kart iadesi yapılamadı ya da kart okutulmadı). {left}",
            FiscalSaleState.InProgress => SkipPaymentSummary ? "Pavo iptali hâlâ sürüyor; cihazı kontrol edip yeniden sorgulayın."
                : "Pavo ekranında iptali onaylayın (ödeme özeti penceresi). Onaylanınca Lokmo'da \"Pavo'da sorgula\" ile sonuçlandırın; pencere kapanmadan cihaz başka istek almaz.",
            FiscalSaleState.Completed => $"Pavo satışı iptal edilmedi (cihazda onaylanmadı ya da vazgeçildi).{(note == null ? "" : $" ({note})")}",
            _ => $"Pavo iptal sonucu doğrulanamadı (durum {sale.RawStatus}).{(note == null ? "" : $" ({note})")}"
        };
        // InProgress and Suspended give RecoveryRequired, because the device may still finish the
        // cancel. Every other failure gives PaymentFailed. Trim removes the trailing space left
        // when `left` is null.
        return new FiscalCancelResult
        {
            ErrorCode = sale.State is FiscalSaleState.InProgress or FiscalSaleState.Suspended ? FiscalErrorCode.RecoveryRequired : FiscalErrorCode.PaymentFailed,
            ErrorMessage = note.Trim(), Verified = sale, Reversals = reversedPayments, Timestamp = Now
        };
    }

    /// <summary>
    /// Pavo'daki satış tutarı beklenen tutarla uyuşmuyorsa (aynı numara başka bir satışa ait olabilir) yetkiliye
    /// gösterilecek metni döndürür; uyuşuyorsa ya da karşılaştırılamıyorsa null.
    /// </summary>
    public static string? TotalMismatch(FiscalSaleInfo info, decimal? expected) =>
        info.State != FiscalSaleState.NotFound && expected is decimal e && info.Total is decimal t && t != e
            ? $"Pavo'da {info.SaleKey} numaralı satış bu adisyona ait görünmüyor: Pavo'daki tutar {t.ToString("N2", CultureInfo.GetCultureInfo("tr-TR"))} TL, " +
              $"Lokmo'daki {e.ToString("N2", CultureInfo.GetCultureInfo("tr-TR"))} TL. Aynı numara başka bir satışa ait olabilir (kurulum değişimi ya da yedek " +
              "geri yükleme). İşlem yapılmadı: Pavo ekranında satışı kontrol edin, yetkiliye bildirin."
            : null;

    /// <summary>
    /// The three argument checks throw to the caller. Empty Lines or Payments instead become a
    /// ValidationError result, and both are checked before the session is opened.
    /// </summary>
    public async Task<FiscalPartialReturnResult> PartialReturnAsync(FiscalPartialReturnRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.SaleKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.ReturnKey);
        FiscalPartialReturnResult result;
        try
        {
            // This check is inside the try, so the catch below turns it into a result and it is
            // still journaled.
            if (request.Lines.Count == 0) throw new FiscalException(FiscalErrorCode.ValidationError, "İade edilecek satır seçilmedi.");
            if (request.Payments.Count == 0) throw new FiscalException(FiscalErrorCode.ValidationError, "İade edilecek ödeme yok.");
            await using var locked = await OpenSessionAsync(ct: ct).ConfigureAwait(false);
            result = await PartialReturnLockedAsync(request).ConfigureAwait(false);
        }
        catch (FiscalException e) { result = new FiscalPartialReturnResult { ErrorCode = e.Code, ErrorMessage = e.Message, Timestamp = Now }; }
        // The journal also records the document number and the verified state and raw status, so a
        // partial success can be traced.
        await WriteJournalAsync("PartialReturn", new { request.SaleKey, request.ReturnKey, result.Success, result.Amount, result.DocumentNo, result.Verified?.State, result.Verified?.RawStatus },
            result.Success ? FiscalResult.Ok(Now) : FiscalResult.Fail(result.ErrorCode, result.ErrorMessage ?? "-", Now)).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Pavo satış belgesindeki satırlardan iade kalemine karşılık geleni bulur: önce kalemin konumu, sonra tam eşleşme,
    /// yoksa benzersiz ad+birim eşleşmesi. Kullanılmış satırlar yeniden seçilmez.
    /// </summary>
    public static FiscalSaleLine? MatchReturnLine(FiscalReturnLine line, IReadOnlyList<FiscalSaleLine> deviceLines, IReadOnlySet<long> used)
    {
        // Name and Unit must both match exactly, with ordinal string equality.
        bool SameProduct(FiscalSaleLine d) => d.Name == line.Name && d.Unit == line.Unit;
        // Only device lines that have an ItemId not already in used can be picked. A line without
        // an ItemId is never returned.
        var candidates = deviceLines.Where(d => d.ItemId is long id && !used.Contains(id)).ToList();
        // The first try is the line at ItemIndex. It is taken only if the index is in range, its
        // ItemId is unused and name and unit agree.
        if (line.ItemIndex is int i && i >= 0 && i < deviceLines.Count
            && deviceLines[i] is { ItemId: long atId } at && !used.Contains(atId) && SameProduct(at)) return at;
        // Next comes a StockId match. A null StockId on the device line never matches, even if the
        // return line's StockId is also null.
        var exact = candidates.FirstOrDefault(c => c.StockId.HasValue && c.StockId == line.StockId);
        if (exact != null) return exact;
        // The name+unit fallback must be unique. Two unused "Çay"/"Adet" lines make the result
        // null rather than a guess.
        if (candidates.Count(SameProduct) != 1) return null;
        return candidates.First(SameProduct);
    }

    /// <summary>
    /// Asks the device for the sale by order number. Pavo error code 1 maps to NotFound and code
    /// 130 to InProgress, and any other error is passed on.
    /// </summary>
    private async Task<FiscalSaleInfo> QuerySaleAsync(string saleKey, CancellationToken ct)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(Options.Timeouts.CommandTimeoutMs);
            var data = await SendAsync("/GetSaleResult", new JsonObject { ["Sale"] = new JsonObject { ["OrderNo"] = saleKey } }, cts.Token).ConfigureAwait(false);
            // PavoProtocol.ToSaleInfo turns the response data into a FiscalSaleInfo for this key.
            return PavoProtocol.ToSaleInfo(saleKey, data);
        }
        catch (PavoApiException e) when (e.Code == 1)
        { return new FiscalSaleInfo { SaleKey = saleKey, State = FiscalSaleState.NotFound }; }
        catch (PavoApiException e) when (e.Code == 130)
        { return new FiscalSaleInfo { SaleKey = saleKey, State = FiscalSaleState.InProgress }; }
    }

    /// <summary>
    /// Discards only a basket that was never submitted and has no completed result, and reports
    /// whether anything was cleared.
    /// </summary>
    protected override bool DiscardUnsentReceipt()
    {
        var b = _basket;
        if (b == null || b.Submitted || _completed != null) return false;
        _basket = null;
        return true;
    }

    public async Task<IReadOnlyList<FiscalPendingSale>> ListPendingSalesAsync(CancellationToken ct = default)
    {
        // The listing runs inside the session, with the same command timeout as GetSaleAsync.
        await using var locked = await OpenSessionAsync(ct: ct).ConfigureAwait(false);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(Options.Timeouts.CommandTimeoutMs);
        var list = await ListPendingCoreAsync(cts.Token).ConfigureAwait(false);
        // The journal entry records only how many pending sales were found.
        await WriteJournalAsync("ListPendingSales", new { count = list.Count }, FiscalResult.Ok(Now)).ConfigureAwait(false);
        return list;
    }

    /// <summary>
    /// Finds the suspended sale on the device and abandons it. A sale that already took payment is
    /// refused with RecoveryRequired instead.
    /// </summary>
    public async Task<FiscalPendingSale> AbandonPendingSaleAsync(string? saleNumber, string? orderNo, string? reason, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(saleNumber) && string.IsNullOrWhiteSpace(orderNo))
            throw new ArgumentException("Satış numarası ya da sipariş numarası gerekli.", nameof(saleNumber));
        await using var locked = await OpenSessionAsync(ct: ct).ConfigureAwait(false);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One timer covers both the listing and the abandon call. It is twice the command timeout
        // with a 30 s floor: 10000 ms gives 30000 ms and 20000 ms gives 40000 ms.
        cts.CancelAfter(Math.Max(Options.Timeouts.CommandTimeoutMs * 2, 30_000));
        var pending = await ListPendingCoreAsync(cts.Token).ConfigureAwait(false);
        // A sale matches on either given number, and the first pending sale that matches is used.
        var target = pending.FirstOrDefault(p => (!string.IsNullOrWhiteSpace(saleNumber) && p.SaleNumber == saleNumber)
            || (!string.IsNullOrWhiteSpace(orderNo) && p.OrderNo == orderNo))
            ?? throw new FiscalException(FiscalErrorCode.NoOpenReceipt, "Bu satış Pavo cihazında artık askıda değil.");
        if (target.PaymentTaken) throw new FiscalException(FiscalErrorCode.RecoveryRequired, PavoProtocol.PendingPaidText(target));
        var sale = new JsonObject
        {
            ["RefererApp"] = RefererApp,
            ["RefererAppVersion"] = AppVersion,
            ["CancelReason"] = Trim(string.IsNullOrWhiteSpace(reason) ? "Askıdaki satıştan vazgeçildi" : reason.Trim(), 100),
        };
        // SaleNumber is sent when known; otherwise OrderNo is sent.
        if (target.SaleNumber != null) sale["SaleNumber"] = target.SaleNumber; else sale["OrderNo"] = target.OrderNo;
        // Pavo API errors are converted to FiscalException through ToFiscal.
        try { await SendAsync("/AbandonSuspendedSale", new JsonObject { ["Sale"] = sale }, cts.Token, delivered: true).ConfigureAwait(false); }
        catch (PavoApiException e) { throw e.ToFiscal(); }
        // This journal entry is reached only after the device accepted the abandon.
        await WriteJournalAsync("AbandonPendingSale", new { target.SaleNumber, target.OrderNo, target.Total, reason }, FiscalResult.Ok(Now)).ConfigureAwait(false);
        var b = _basket;
        // Unlike GetSaleAsync, this clears the basket without checking Submitted, matching on the
        // target's OrderNo.
        if (b != null && _completed == null && b.SaleKey == target.OrderNo) _basket = null;
        return target;
    }

    /// <summary>
    /// Returns null when the device has no pending sale for the given numbers; a match is converted
    /// through PendingOf. The journal logs Remaining under the name "mixed".
    /// </summary>
    public async Task<FiscalPendingSale?> CheckPendingSaleAsync(string? saleNumber, string? orderNo, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(saleNumber) && string.IsNullOrWhiteSpace(orderNo))
            throw new ArgumentException("Satış numarası ya da sipariş numarası gerekli.", nameof(saleNumber));
        await using var locked = await OpenSessionAsync(ct: ct).ConfigureAwait(false);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(Options.Timeouts.CommandTimeoutMs);
        var node = await CheckPendingCoreAsync(saleNumber, orderNo, cts.Token).ConfigureAwait(false);
        var sale = node == null ? null : PendingOf(node);
        await WriteJournalAsync("CheckPendingSale", new { saleNumber, orderNo, found = sale != null, total = sale?.Total, mixed = sale?.Remaining }, FiscalResult.Ok(Now)).ConfigureAwait(false);
        return sale;
    }
}
