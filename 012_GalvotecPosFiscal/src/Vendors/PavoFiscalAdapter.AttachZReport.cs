/*
 * Fills in a missing report on a successful Z result by reading the device's Z list, finding the
 * batch with the same Z number and attaching the summary built from it.
 */
using System.Text.Json.Nodes;
using Galvotec.Pos.Fiscal.Models;

namespace Galvotec.Pos.Fiscal.Vendors;

/// <summary>PAVO ÖKC adaptörü.</summary>
public sealed partial class PavoFiscalAdapter : GmpVendorAdapterBase, IFiscalSaleRegistry, IFiscalPendingSales, IFiscalBankEndOfDay,
    IFiscalSplitReceiptPolicy, IFiscalPaymentAbort, IFiscalDeviceEDocumentIssuer, IFiscalPartialReturn, IFiscalZBaseline
{
    private enum ZListKind
    {
        Ok,
        Unreachable,
        Unsupported
    }

    /// <summary>Başarılı Z sonucuna, raporu yoksa, cihazın Z listesinden okunan Z özetini ekler.</summary>
    private async Task<FiscalResult> AttachZReportAsync(FiscalResult z)
    {
        // Failed results, results without a Z number, and results that already carry a report are
        // returned unchanged.
        if (!z.Success || z.ZNo is not { } zNo || z.Report is not null)
            return z;

        var list = await ListZAsync(CancellationToken.None).ConfigureAwait(false);
        // If the list kind is anything other than Ok, batch stays null, but a summary is still
        // requested using only the Z number.
        JsonNode? batch = list.Kind == ZListKind.Ok
            ? list.Batches.FirstOrDefault(b => BatchZNo(b) == zNo)
            : null;
        var report = await ReportSummaryAsync(batch, true, zNo).ConfigureAwait(false);
        return report is not null ? z with { Report = report } : z;
    }
}
