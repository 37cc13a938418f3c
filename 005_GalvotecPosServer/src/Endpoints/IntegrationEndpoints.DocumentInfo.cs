// Left out of the build (see the project file): these members read a payment-transaction and
// end-of-day-outbox model that neither the data layer nor the contracts have. Moved here unchanged
// from IntegrationEndpoints.cs.
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Endpoints;

public static partial class IntegrationEndpoints
{
    /// <summary>
    /// ÖKC belge no/EKU'yu işlem kaydıyla yan yana basar.
    /// x/z raporu ve hatalı fiş kaydını rakamla anlatır; kopyayı asla orijinal yazmaz;
    /// EOD kuyruğu; kapama normal kapanış kaydıdır.
    /// </summary>
    internal static async Task<FiscalStatusDto> WithDocumentInfo(
        FiscalStatusDto dto, PosDbContext db, CancellationToken ct)
    {
        if (dto.Documents is { Count: > 0 })
        {
            // Payments are loaded once for every document in a single query and indexed by Uid, so
            // the per-document loop does no further database work.
            var uids = dto.Documents.Select(d => d.PaymentUid).ToList();
            var rows = await db.PaymentTransactions
                .Where(p => uids.Contains(p.Uid))
                .Select(p => new { p.Uid, p.ExternalReference, p.IsReconciled })
                .ToListAsync(ct);
            // ToDictionary throws on a duplicate key; this relies on payment Uids being unique in
            // the table.
            var byUid = rows.ToDictionary(r => r.Uid,
                r => (r.Uid, r.ExternalReference, r.IsReconciled));
            foreach (var d in dto.Documents)
            {
                // A document whose payment row is not found is reported as not reconciled, and
                // every card field read for it comes back null.
                d.PaymentIsReconciled =
                    byUid.TryGetValue(d.PaymentUid, out var r) && r.IsReconciled;
                d.DocumentNo = ReadCardField(byUid, d.PaymentUid, "belgeno");
                d.FiscalUid = ReadCardField(byUid, d.PaymentUid, "uid");
                d.RegisterSerial = ReadCardField(byUid, d.PaymentUid, "ekuseri");
                d.ZReportNo = ReadCardField(byUid, d.PaymentUid, "zrapor");
                d.CopyOfDocumentNo = ReadCardField(byUid, d.PaymentUid, "kopyaof");
                // A document counts as a copy when its kind is "copy" in any letter case, or when
                // the card carries a source document number even if the kind says otherwise.
                d.IsCopy = string.Equals(d.FiscalDocumentKind, "copy",
                    StringComparison.OrdinalIgnoreCase) || d.CopyOfDocumentNo != null;
                // The sales total is always cleared here and never filled.
                d.SalesTotal = null;
                d.IsCancel = string.Equals(d.FiscalDocumentKind, "cancel",
                    StringComparison.OrdinalIgnoreCase);
                // For a cancel, the document's own number wins over the "iptalof" card field; the
                // card field is read only when the document number is absent.
                d.CancelOfDocumentNo = d.IsCancel
                    ? (d.DocumentNo ?? ReadCardField(byUid, d.PaymentUid, "iptalof"))
                    : null;
                d.FaultRecord = DetectFaultRecord(d, byUid);
            }
        }
        // The pending count adds end-of-day reports and fiscal reset reports whose message field
        // is still null, because both wait in the same outbox.
        dto.EodPendingOutbox = await db.EodReports.AsNoTracking().CountAsync(
            e => e.TeltonikaSms == null,
            // Sıfırlama da aynı kuyruğu boşaltır.
            ct)
            + await db.FiscalResetReports.AsNoTracking().CountAsync(
                e => e.TeltonikaSms == null, ct);
        // Only approved day closures count, and the most recent by processed time is used; with
        // none, both closure fields stay null.
        var lastClosure = await db.PaymentTransactions.AsNoTracking()
            .Where(p => p.PaymentType == PaymentType.DayClosure
                        && p.Status == PaymentStatus.Approved)
            .OrderByDescending(p => p.ProcessedAt)
            .Select(p => new { p.ProcessedAt, p.ProcessedBy })
            .FirstOrDefaultAsync(ct);
        dto.LastClosureAt = lastClosure?.ProcessedAt;
        dto.LastClosureBy = lastClosure?.ProcessedBy;
        return dto;
    }

    private static string? ReadCardField(Dictionary<Guid,
        (Guid Uid, string? ExternalReference, bool IsReconciled)> byUid,
        Guid paymentUid, string key)
        => byUid.TryGetValue(paymentUid, out var r)
            ? FiscalPaymentCard.TryFromJson(r.ExternalReference, key)
            : null;

    /// <summary>
    /// Yalnız rakam hatalı fiş kaydı (taraf bilgisi
    /// yok). İz kanıt kaydıdır; veriyi ÖKC'de düzeltemeyiz — personele Z
    /// yaptırma, önce destek. Hata yoksa null.
    /// </summary>
    private static string? DetectFaultRecord(FiscalStatusDocumentDto d,
        Dictionary<Guid, (Guid Uid, string? ExternalReference,
            bool IsReconciled)> byUid)
    {
        long top = 0, toplam = 0;
        // If any amount or tax field is missing or unparsable, no fault record is produced, so an
        // incomplete document never shows a fault.
        if (!TryParseAmount(d.TotalAmount, out var te)
            || !TryParseWhole(d.TaxTotalBasis, out top)
            || !TryParseWhole(d.TaxTotalTax, out var tt)
            || !TryParseWhole(d.TaxTotalTotal, out toplam)
            || !TryParseWhole(d.TaxTotalExcluded, out var ht)
            || !TryParseWhole(d.TaxTotalIncluded, out var dt))
            return null;
        // A parsed total at or beyond 1e15 is treated as unreadable rather than compared, since
        // larger doubles cannot be rounded to a long exactly.
        if (Math.Abs(te) >= 1e15) return "Hatalı fiş kaydı: toplam tutar okunamadı";
        // The tax lines must agree with each other: tax equals basis, total equals basis plus tax,
        // excluded equals basis and included equals total. For example basis 100, tax 100, total
        // 200, excluded 100, included 200 passes; any other mismatch returns the tax-line record.
        if (top != tt || toplam != top + tt || ht != top || dt != toplam)
            return "Hatalı fiş kaydı: vergi kalemleri tutmuyor";
        // AwayFromZero makes a total like 12.5 round to 13 (and -12.5 to -13) before it is
        // compared with the whole-number tax total.
        var rounded = (long)Math.Round(te, MidpointRounding.AwayFromZero);
        if (rounded != toplam) return "Hatalı fiş kaydı: toplam KDV kalemlerine eşit değil";
        var odemeler = d.PaymentModes?.Select(p => p.Amount).ToList();
        // Payment lines are only checked when at least one exists; a null or empty list is not a
        // fault. The sum is compared exactly with the unrounded total, so floating-point drift in
        // the amounts can raise this record.
        if (odemeler is { Count: > 0 } && odemeler.Sum() != te)
            return "Hatalı fiş kaydı: ödeme kalemleri tutmuyor";
        return null;
    }

    /// <summary>
    /// The invariant culture is tried before tr-TR, so "1.234" is read as one point two three four,
    /// and only strings the invariant parse rejects, such as "12,5", fall through to the
    /// comma-decimal Turkish reading.
    /// </summary>
    private static bool TryParseAmount(string? s, out double d)
        => double.TryParse(s, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out d)
        || double.TryParse(s, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.GetCultureInfo("tr-TR"), out d);

    /// <summary>
    /// Whole values accept a plain integer first, then an invariant-culture float that is below
    /// 1e15 in magnitude, rounded with the default banker's rounding (2.5 becomes 2).
    /// </summary>
    private static bool TryParseWhole(string? s, out long v)
        => long.TryParse(s, out v) ||
           (double.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var td)
            && Math.Abs(td) < 1e15 && (v = (long)Math.Round(td)) == v);
}
