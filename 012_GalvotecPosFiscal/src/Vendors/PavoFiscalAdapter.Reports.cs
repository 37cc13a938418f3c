/*
 * Turns Pavo device replies into fiscal results for sales, Z-report bookkeeping and the bank
 * end-of-day close. ToReceiptResult maps a device sale state plus the POS basket to a success or
 * failure result, pairing card payments by position. ListReportsAsync reads the report list for a
 * date window and raises _lastZNo; RecoverFromKnownZAsync compares that list with the baseline
 * stored by SetLastKnownZ and, when a newer Z already exists, reports it instead of taking a
 * second one. ClockSkewTextAsync pings the device and returns blocking text when the clocks differ
 * too much. BankEndOfDayAsync opens a session and runs BatchEodCoreAsync, turning its exceptions
 * into failed results.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Galvotec.Pos.Fiscal.Models;
using Galvotec.Pos.Fiscal.Vendors.Pavo;

namespace Galvotec.Pos.Fiscal.Vendors;

public sealed partial class PavoFiscalAdapter : GmpVendorAdapterBase,
    IFiscalSaleRegistry, IFiscalPendingSales, IFiscalBankEndOfDay, IFiscalSplitReceiptPolicy,
    IFiscalPaymentAbort, IFiscalDeviceEDocumentIssuer, IFiscalPartialReturn, IFiscalZBaseline
{
    private FiscalResult ToReceiptResult(FiscalSaleInfo sale, Basket basket, FiscalTotals totals)
    {
        // An interactive sale whose cancel failed or whose state is unknown is reported as a card
        // failure, not a recovery case, when every payment was declined; an abort request picks
        // CardCancelled over CardDeclined.
        var unresolved = basket.Interactive && sale.State is FiscalSaleState.CancelFailed or FiscalSaleState.Unknown;
        if (unresolved && PavoProtocol.AllPaymentsDeclined(sale))
            return FiscalResult.Fail(
                basket.AbortRequested ? FiscalErrorCode.CardCancelled : FiscalErrorCode.CardDeclined,
                basket.AbortRequested ? CardAbortedText : "Kart reddedildi, başka ödeme seçin.",
                Now) with { SaleKey = sale.SaleKey };

        switch (sale.State)
        {
            case FiscalSaleState.Completed:
                // Basket card positions are paired in order with completed, non-reversal device
                // card payments, up to the shorter list. Example: basket [cash, card, card] with
                // two paid device cards gives results at indexes 1 and 2; with one paid card, only
                // index 1. Installments come from the basket entry.
                var cardIndexes = basket.Payments
                    .Select((p, i) => (Payment: p, Index: i))
                    .Where(x => x.Payment.Type == FiscalPaymentType.Card)
                    .Select(x => x.Index)
                    .ToList();
                var paidCards = sale.Payments
                    .Where(p => !p.IsReversal && p.Completed && p.Type == FiscalPaymentType.Card)
                    .ToList();
                var cards = new List<CardPaymentResult>();
                for (var k = 0; k < Math.Min(cardIndexes.Count, paidCards.Count); k++)
                {
                    var paid = paidCards[k];
                    cards.Add(new CardPaymentResult(cardIndexes[k], paid.Amount, new CardAuthorization
                    {
                        Approved = true,
                        AuthCode = paid.AuthCode,
                        MaskedPan = paid.MaskedPan,
                        BankName = paid.BankName,
                        Installments = basket.Payments[cardIndexes[k]].Installments,
                    }));
                }
                var documentWarning = PavoProtocol.DocumentWarning(sale.RawStatus);
                // DocumentNo falls back to the device sale number, then the sale key; Card is the
                // last paired card's authorization, or null when none were paired.
                return FiscalResult.Ok(Now) with
                {
                    DocumentNo = sale.DocumentNo ?? sale.DeviceSaleNumber ?? sale.SaleKey,
                    SaleKey = sale.SaleKey,
                    DeviceSaleNumber = sale.DeviceSaleNumber,
                    Totals = totals,
                    Card = cards.LastOrDefault()?.Authorization,
                    CardPayments = cards,
                    Warnings = documentWarning is null ? [] : [documentWarning],
                };

            // The when guard covers all three states, so an abort request wins here before the
            // plain Abandoned case below. NotFound or Cancelled without an abort request reach the
            // default case.
            case FiscalSaleState.Abandoned or FiscalSaleState.NotFound or FiscalSaleState.Cancelled when basket.AbortRequested:
                return FiscalResult.Fail(FiscalErrorCode.CardCancelled, CardAbortedText, Now) with { SaleKey = sale.SaleKey };

            // Non-interactive baskets get Unknown with the raw device status in the message
            // instead of a decline prompt.
            case FiscalSaleState.Abandoned:
                return FiscalResult.Fail(
                    basket.Interactive ? FiscalErrorCode.CardDeclined : FiscalErrorCode.Unknown,
                    basket.Interactive ? "Kart reddedildi, başka ödeme seçin." : $"Pavo satışı tamamlanamadı (durum {sale.RawStatus}).",
                    Now) with { SaleKey = sale.SaleKey };

            // A suspended sale may already hold payment, so it needs recovery on the device rather
            // than a retry.
            case FiscalSaleState.Suspended:
                return FiscalResult.Fail(FiscalErrorCode.RecoveryRequired,
                    $"Pavo satışı askıda (sipariş no {sale.SaleKey}, durum {sale.RawStatus}): ödeme alınmış olabilir. Cihazda tamamlayın ya da vazgeçin.",
                    Now) with { SaleKey = sale.SaleKey };

            default:
                return FiscalResult.Fail(FiscalErrorCode.RecoveryRequired,
                    $"Pavo satışı beklenmeyen durumda (sipariş no {sale.SaleKey}, durum {sale.RawStatus}).",
                    Now) with { SaleKey = sale.SaleKey };
        }
    }

    /// <summary>
    /// Parsed with invariant culture as local time; null or unparseable text gives null.
    /// </summary>
    private static DateTime? ParseDate(string? text) =>
        DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var value) ? value : null;

    // --- yardımcılar ---

    private async Task<FiscalReport?> ReportSummaryAsync(JsonNode? listed, bool isZ, int zNo)
    {
        if (listed is null) return null;
        JsonNode? batch = null;
        // The summary call is made only for a positive BatchId; otherwise the listed node itself
        // is used.
        if (PavoProtocol.Long(listed["BatchId"]) is { } id && id > 0)
        {
            try
            {
                // This timeout is not linked to any caller token, so the summary fetch cannot be
                // cancelled from outside.
                using var cts = new CancellationTokenSource(Options.Timeouts.CommandTimeoutMs);
                var batches = (await SendAsync("/GetReportSummaries", new JsonObject
                {
                    ["ReportId"] = id,
                }, cts.Token).ConfigureAwait(false))?["Batches"] as JsonArray ?? new JsonArray();
                // Prefers the batch whose BatchId matches the request, else the first non-null
                // entry.
                batch = batches.FirstOrDefault(b => b is not null && PavoProtocol.Long(b["BatchId"]) == id)
                    ?? batches.FirstOrDefault(b => b is not null);
            }
            catch (Exception ex) when (ex is PavoApiException or FiscalException or HttpRequestException or TimeoutException or OperationCanceledException)
            {
                // A failed summary is journaled and swallowed; the report is then built from the
                // listed node.
                await WriteJournalAsync("ReportSummaryFailed", new { id, isZ, zNo, ex.Message }, FiscalResult.Ok(Now)).ConfigureAwait(false);
            }
        }
        var createDate = ParseDate(PavoProtocol.Str(listed["CreateDate"]));
        // The listing's CreateDate becomes the report time; when missing or unparseable, the
        // current time is used.
        return PavoProtocol.ToReport(batch ?? listed, isZ, zNo, createDate is { } date ? new DateTimeOffset(date) : Now);
    }

    /// <summary>
    /// Seconds come from the connection extra setting or the default, raised to at least 1, then
    /// converted: a setting of 0 gives 1000 ms.
    /// </summary>
    private int BankEodTimeoutMs =>
        Math.Max(1, ExtraInt(BankEodTimeoutKey) ?? DefaultBankEodTimeoutSec) * 1000;

    /// <summary>
    /// The baseline is only stored here; RecoverFromKnownZAsync reads it.
    /// </summary>
    public void SetLastKnownZ(FiscalZBaseline? baseline) => _knownZ = baseline;

    private async Task<FiscalResult?> RecoverFromKnownZAsync(ZList list, string why, string? bankWarning)
    {
        // Returns null unless the list shows a Z newer than the stored baseline within the recent
        // window.
        if (list.NewZAfterKnown(_knownZ, Now, KnownZRecentWindow) is not { } zNo) return null;
        // The pending Z is cleared before journaling so a later attempt does not resume it.
        SetPendingZ(null);
        var recovered = FiscalResult.Ok(Now) with
        {
            ZNo = zNo,
            Warnings = [$"Z raporu Pavo'da zaten alınmıştı (Z {zNo}); {why}. İkinci Z alınmadı."],
        };
        await WriteJournalAsync("ZReportRecovered", new { why, knownZ = _knownZ, zNo }, recovered).ConfigureAwait(false);
        return WithBank(recovered, bankWarning);
    }

    /// <summary>
    /// Example: report 60000 ms and command 10000 ms give 100000 ms, plus the bank end-of-day
    /// budget when that runs with Z.
    /// </summary>
    protected override int ZReportTimeoutMs =>
        Options.Timeouts.ReportTimeoutMs + 4 * Options.Timeouts.CommandTimeoutMs
        + (BankEodWithZEnabled(Connection.Extra) ? BankEodTimeoutMs : 0);

    private async Task<string?> ClockSkewTextAsync(CancellationToken ct)
    {
        var state = _store.State;
        // Without a stored fingerprint and serial no handle can be built, so the check is skipped.
        if (state.Fingerprint is null || state.SerialNumber is null) return null;
        // Building the handle consumes a store sequence number even if the ping then fails.
        var handle = PavoProtocol.Handle(new PavoHandle(state.SerialNumber, state.Fingerprint, _store.NextSequence(), Now));
        // The sent date is kept to detect a reply that merely echoes it.
        var sent = (string?)handle["TransactionDate"];
        JsonNode? reply;
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(Options.Timeouts.CommandTimeoutMs);
            reply = await PostRawAsync("/Ping", new JsonObject
            {
                ["TransactionHandle"] = handle,
            }, cts.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when ((ex is FiscalException or HttpRequestException or OperationCanceledException) && !ct.IsCancellationRequested)
        {
            return null;
        }
        if (ErrorCode(reply) == 72)
            return PavoProtocol.Hint(72) + " Z raporu alınmadı. (Pavo hata 72)";
        var received = PavoProtocol.Str(reply?["TransactionHandle"]?["TransactionDate"]);
        // An echoed, missing or unparseable device date gives no device time to compare, so no
        // warning.
        if (received is null || received == sent
            || !DateTime.TryParse(received, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var deviceTime))
            return null;
        var localTime = Now.LocalDateTime;
        if ((localTime - deviceTime).Duration() <= ClockSkewLimit) return null;
        return $"Bilgisayar saati {localTime:dd.MM.yyyy HH:mm}, Pavo saati {deviceTime:dd.MM.yyyy HH:mm}: fark 5 dakikadan fazla. Z raporu alınmadı. "
            + "İki cihazı da otomatik saate alıp Tekrar dene'ye basın. (Pavo hata 72'nin önlemi)";
    }

    /// <summary>
    /// Appends the bank warning after any existing warnings, leaving the result otherwise
    /// unchanged.
    /// </summary>
    private static FiscalResult WithBank(FiscalResult r, string? bankWarning) =>
        bankWarning is null ? r : r with { Warnings = [.. r.Warnings, bankWarning] };

    private void SetPendingZ(PavoPendingZ? value)
    {
        // The store is written only when the value changes.
        if (_store.State.PendingZ != value)
            _store.Update(s => s with { PendingZ = value });
    }

    private Task<ZList> ListZAsync(CancellationToken ct) => ListReportsAsync("Z", 2, ct);

    private async Task<ZList> ListReportsAsync(string reportType, int daysBack, CancellationToken ct)
    {
        var today = DateOnly.FromDateTime(Now.LocalDateTime);
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(Options.Timeouts.CommandTimeoutMs);
            // daysBack is clamped to 0..30; with 2 the window starts two days before today and
            // ends today.
            var reports = (await SendAsync("/ListReports", new JsonObject
            {
                ["StartDate"] = today.AddDays(-Math.Clamp(daysBack, 0, 30)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ["EndDate"] = today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ["ReportType"] = reportType,
            }, cts.Token).ConfigureAwait(false))?["Reports"] as JsonArray ?? new JsonArray();
            // Entries without a ReportType are treated as the requested type; the comparison
            // ignores case.
            var batches = reports
                .Where(r => r is not null && string.Equals(PavoProtocol.Str(r["ReportType"]) ?? reportType, reportType, StringComparison.OrdinalIgnoreCase))
                .Select(r => r!)
                .ToList();
            // Entries without a ReportNo are dropped; CreatedAt stays null when the date cannot be
            // parsed.
            var numbers = batches
                .Where(r => PavoProtocol.Int(r["ReportNo"]) is not null)
                .Select(r => (No: PavoProtocol.Int(r["ReportNo"])!.Value, CreatedAt: ParseDate(PavoProtocol.Str(r["CreateDate"]))))
                .ToList();
            // _lastZNo only grows, with null counted as 0.
            if (reportType == "Z" && numbers.Count > 0)
                _lastZNo = Math.Max(_lastZNo.GetValueOrDefault(), numbers.Max(x => x.No));
            // Report numbers are returned only for Z; other types get an empty list but keep their
            // batches.
            return new ZList(ZListKind.Ok, reportType == "Z" ? numbers : new List<(int, DateTime?)>(), null) { Batches = batches };
        }
        catch (PavoApiException ex)
        {
            // A device refusal is journaled and marks listing as unsupported rather than failing
            // the caller.
            await WriteJournalAsync("ListReportsRefused", new { reportType, ex.Code, ex.Message }, FiscalResult.Ok(Now)).ConfigureAwait(false);
            return new ZList(ZListKind.Unsupported, Array.Empty<(int, DateTime?)>(), ex.Message);
        }
        catch (FiscalException ex) when (ex is not FiscalTransientException && ex.Code == FiscalErrorCode.DeviceError)
        {
            // Non-transient device errors also count as unsupported.
            return new ZList(ZListKind.Unsupported, Array.Empty<(int, DateTime?)>(), ex.Message);
        }
        catch (Exception ex) when (ex is FiscalTransientException or HttpRequestException or TimeoutException
            || ex is OperationCanceledException && !ct.IsCancellationRequested)
        {
            // Transient, network and own-timeout failures mark the device unreachable; caller
            // cancellation still propagates.
            return new ZList(ZListKind.Unreachable, Array.Empty<(int, DateTime?)>(), ex.Message);
        }
    }

    public async Task<FiscalResult> BankEndOfDayAsync(CancellationToken ct = default)
    {
        try
        {
            // The session uses the caller token only; the bank timeout below applies to the batch
            // call alone.
            await using var session = await OpenSessionAsync(null, ct).ConfigureAwait(false);
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(BankEodTimeoutMs);
            await BatchEodCoreAsync(cts.Token).ConfigureAwait(false);
            var ok = FiscalResult.Ok(Now);
            await WriteJournalAsync("BankEndOfDay", new { }, ok).ConfigureAwait(false);
            return ok;
        }
        catch (PavoApiException ex)
        {
            var error = ex.ToFiscal();
            return FiscalResult.Fail(error.Code, error.Message, Now);
        }
        catch (FiscalException ex)
        {
            return FiscalResult.Fail(ex.Code, ex.Message, Now);
        }
        catch (Exception ex) when (ex is HttpRequestException or TimeoutException
            || ex is OperationCanceledException && !ct.IsCancellationRequested)
        {
            // Only a timeout, not caller cancellation, becomes ConnectionLost; caller cancellation
            // is rethrown.
            return FiscalResult.Fail(FiscalErrorCode.ConnectionLost, "Banka gün sonu alınamadı: Pavo'ya ulaşılamıyor.", Now);
        }
    }

    private async Task BatchEodCoreAsync(CancellationToken ct)
    {
        var results = (await SendAsync("/PerformBatchEod", new JsonObject
        {
            ["Sale"] = new JsonObject { ["AdditionalInfo"] = new JsonObject() },
        }, ct).ConfigureAwait(false))?["EodResult"] as JsonArray ?? new JsonArray();
        // Each result entry that did not succeed contributes its error message, or a label with
        // its MediatorId when no message is given.
        var failures = results
            .Where(r => r is not null && !PavoProtocol.Bool(r["IsSucceeded"]))
            .Select(r => PavoProtocol.Str(r!["ErrorMessage"]) ?? $"araç {PavoProtocol.Int(r["MediatorId"])}")
            .ToList();
        // Any failure throws DeviceError with all messages joined by "; "; an empty result array
        // counts as success.
        if (failures.Count > 0)
            throw new FiscalException(FiscalErrorCode.DeviceError, BankEodWarningPrefix + string.Join("; ", failures));
    }
}
