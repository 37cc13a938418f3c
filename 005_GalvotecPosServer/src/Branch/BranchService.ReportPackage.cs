/*
 * Builds a branch's end-of-day report package and signs it so that another party can check it. The
 * method picks the business day and reads that day's sales report, stock movements, posted branch
 * transfers and critical stock alerts. It folds them into one payload and serializes the payload
 * to canonical JSON. It computes an HMAC over those bytes with a key derived from the license,
 * then records the export on the tracked branch profile and saves. It returns the signed envelope
 * together with the payload object it was built from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.MultiBranch;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Core.MultiBranch;
using Galvotec.Pos.Core.Reporting;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Licensing.Crypto;
using Galvotec.Pos.Server.Reports;
using Microsoft.EntityFrameworkCore;
using StockDocumentStatus = Galvotec.Pos.Core.Inventory.StockDocumentStatus;
using StockDocumentType = Galvotec.Pos.Core.Inventory.StockDocumentType;
using StockMovementType = Galvotec.Pos.Core.Inventory.StockMovementType;

namespace Galvotec.Pos.Server.Branch;

/// <summary>
/// Sube tarafındaki çoklu-şube yönetimi: şube profili ve imzalı rapor paketi üretimi
/// (<see cref="BranchReportPackageDto"/>).
/// </summary>
public sealed partial class BranchService
{
    /// <summary>
    /// Returns the envelope and the unsigned payload together. The profile is saved only after the
    /// MAC has been computed, so a failure before that point leaves no export recorded.
    /// </summary>
    public async Task<BranchReportPackageDto> BuildReportPackageAsync(DateOnly? businessDate, CancellationToken ct)
    {
        // The day is chosen in this order: the day passed in, else the last closed day, else the
        // current business date. For example, a null argument with no day closed yet falls back to
        // the current business date.
        DateOnly day = businessDate ?? await _clock.GetLastClosedAsync(_db, ct) ?? await _clock.GetBusinessDateAsync(_db, ct);
        // Tracked, because the profile is changed and saved further down by RecordReportExport.
        BranchProfile profile = await EnsureHostProfileAsync(track: true, ct);
        // The sales, payment, product and tax figures in the payload all come from this end-of-day
        // report. IsDayClosed is copied from it as well.
        EndOfDayReportDto eod = await _reports.EndOfDayAsync(day, ct);
        // There may be no row for the day. In that case DayReportHash in the payload is null.
        BusinessDay? businessDay = await _db.BusinessDays.AsNoTracking()
            .FirstOrDefaultAsync(b => b.Date == day, ct);

        // Paylaşılan ürün Id'lerini merkez kataloğu kimlikleriyle eşle (çapraz-şube kıyası için).
        Dictionary<Guid, Guid> productLinks = await _db.CentralMenuLinks.AsNoTracking()
            .Where(l => l.Kind == CentralMenuKind.Product)
            .ToDictionaryAsync(l => l.LocalId, l => l.CentralId, ct);

        // Stok hareket özetleri: günün tipe göre toplamı + ürün başına net miktar (güne kadarki hareketler).
        Dictionary<StockMovementType, decimal> totals = await _db.StockMovements.AsNoTracking()
            .Where(m => m.BusinessDate == day)
            .GroupBy(m => m.Type)
            .Select(x => new { x.Key, Value = x.Sum(m => m.TotalCost) })
            .ToDictionaryAsync(x => x.Key, x => x.Value, ct);
        // This query covers every movement up to and including this day, so the net quantity per
        // item is the stock level at the end of the reported day.
        var perItem = await _db.StockMovements.AsNoTracking()
            .Where(m => m.BusinessDate <= day)
            .GroupBy(m => m.StockItemId)
            .Select(x => new { x.Key, Qty = x.Sum(m => m.Quantity) })
            .ToListAsync(ct);
        // Average costs of all stock items are loaded. The per-item quantities are priced against
        // them in memory, not in the database query.
        Dictionary<Guid, decimal> averages = await _db.StockItems.AsNoTracking()
            .ToDictionaryAsync(i => i.Id, i => i.AverageCost, ct);
        // Closing value is the net quantity of every stock item across movements up to this day, valued at
        // its current average cost. Items with no StockItems row count at zero cost. For example,
        // 12.5 units at an average of 4.00 add 50.00.
        decimal closingValue = perItem.Sum(r => r.Qty * (averages.GetValueOrDefault(r.Key)));

        // Sums the day's TotalCost over the given movement types. A type with no movements that
        // day adds zero, because GetValueOrDefault supplies it. The sales, comp and waste costs
        // below are reported as negations of these sums, while purchases add incoming branch
        // transfers.
        decimal NetCost(params StockMovementType[] types) =>
            types.Sum(t => totals.GetValueOrDefault(t));

        // Giden transferler (bu günkü).
        List<Core.Inventory.StockDocument> outgoingTransfers = await _db.StockDocuments.AsNoTracking()
            .Include(d => d.Lines)
            .Where(d => d.BusinessDate == day && d.Type == StockDocumentType.BranchTransferOut && d.Status == StockDocumentStatus.Posted)
            .ToListAsync(ct);

        // Gelen transferler (bu günkü).
        List<Core.Inventory.StockDocument> incomingTransfers = await _db.StockDocuments.AsNoTracking()
            .Include(d => d.Lines)
            .Where(d => d.BusinessDate == day && d.Type == StockDocumentType.BranchTransferIn
                && d.Status == StockDocumentStatus.Posted)
            .ToListAsync(ct);

        // Kritik stok kesiti: ilk 50 satır; CriticalItemCount tüm listenin boyutu.
        IReadOnlyList<StockLevelDto> critical =
            (await _inventory.AlertsAsync(0, ct)).Critical;

        // CriticalItems, TaxBreakdown and IncomingTransfers are set to null when empty, whereas
        // Payments, Products and OutgoingTransfers are always lists. Payment rows are merged by
        // type, with counts and amounts summed. CentralProductId falls back to the local ProductId
        // when a product has no central menu link. Document codes are the type prefix, a dash and
        // the number padded to six digits: No 42 becomes the prefix followed by "-000042".
        BranchReportPayload payload = new()
        {
            PackageId = Ids.New(),
            TenantId = _license.Current.License?.TenantId,
            LocationId = _license.Current.License?.LocationId,
            BranchCode = profile.BranchCode,
            BranchName = profile.BranchName,
            BusinessDate = day,
            IsDayClosed = eod.IsDayClosed,
            DayReportHash = businessDay?.ReportHash,
            GeneratedAt = _clock.GetUtcNow().UtcDateTime,
            Currency = eod.Currency,
            MenuVersion = profile.LastMenuVersion,
            Sales = new BranchSalesSummary
            {
                ClosedOrderCount = eod.ClosedOrderCount,
                SaleCount = eod.SaleCount,
                CancelledOrderCount = eod.CancelledOrderCount,
                GuestCount = eod.GuestCount,
                GrossSales = eod.GrossSales,
                DiscountTotal = eod.LineDiscountTotal + eod.OrderDiscountTotal,
                CompTotal = eod.CompTotal,
                ServiceChargeTotal = eod.ServiceChargeTotal,
                NetSales = eod.NetSales,
                TaxTotal = eod.TaxTotal,
                NetSalesExcludingTax = eod.NetSalesExcludingTax,
                VoidedTotal = eod.VoidedTotal,
                DismissedPreOrderCount = ClosingReconciliationDaoHelpers.DismissedBlock(eod).Count,
                DismissedPreOrderTotal = ClosingReconciliationDaoHelpers.DismissedBlock(eod).Total
            },
            Payments = eod.ByPaymentType
                .GroupBy(p => p.Type)
                .Select(g => new BranchPaymentTotal { Type = g.Key, Count = g.Sum(x => x.Count), Amount = g.Sum(x => x.Amount) })
                .ToList(),
            Products = eod.ProductSales.Select(p => new BranchProductSales
            {
                ProductId = p.ProductId,
                CentralProductId = productLinks.GetValueOrDefault(p.ProductId, p.ProductId),
                Name = p.ProductName,
                Quantity = p.Quantity,
                Amount = p.Amount
            }).ToList(),
            Stock = new BranchStockSummary
            {
                SalesCost = -NetCost(StockMovementType.Sale),
                CompCost = -NetCost(StockMovementType.Comp),
                WasteCost = -NetCost(StockMovementType.Waste, StockMovementType.VoidWaste),
                PurchasesNet = NetCost(StockMovementType.Purchase) + NetCost(StockMovementType.BranchTransferIn),
                CountAdjustmentValue = NetCost(StockMovementType.CountAdjustment),
                ClosingStockValue = MoneyMath.Round(closingValue),
                CriticalItemCount = critical.Count,
                CriticalItems = critical.Count == 0 ? null
                    : critical.Take(50).Select(c => new BranchCriticalStockItem
                    {
                        StockItemId = c.StockItemId,
                        Name = c.Name,
                        Quantity = c.Quantity,
                        MinQuantity = c.MinQuantity,
                        Unit = c.Unit,
                        Status = c.Status
                    }).ToList()
            },
            OutgoingTransfers = outgoingTransfers.Select(d => new BranchTransferSummary
            {
                DocumentCode = StockDocument.Prefix(d.Type) + "-" + d.No.ToString("D6"),
                ToBranchCode = d.CounterpartyBranchCode ?? string.Empty,
                ExternalReference = d.ExternalReference,
                CostTotal = MoneyMath.Round(d.CostTotal),
                LineCount = d.Lines.Count
            }).ToList(),
            // KDV oran kovaları: matrah (KDV hariç) + KDV.
            TaxBreakdown = eod.ByTaxRate.Count == 0 ? null
                : eod.ByTaxRate.OrderBy(t => t.RatePercent).Select(t => new BranchTaxRateTotal
                {
                    RatePercent = t.RatePercent,
                    BaseExcludingTax = t.NetAmount,
                    Tax = t.TaxAmount
                }).ToList(),
            IncomingTransfers = incomingTransfers.Count == 0 ? null : incomingTransfers.Select(d => new BranchIncomingTransferSummary
            {
                DocumentCode = StockDocument.Prefix(d.Type) + "-" + d.No.ToString("D6"),
                FromBranchCode = d.CounterpartyBranchCode ?? string.Empty,
                ExternalReference = d.ExternalReference,
                CostTotal = MoneyMath.Round(d.CostTotal),
                LineCount = d.Lines.Count
            }).ToList()
        };

        // These exact bytes are both MACed and placed, base64url-encoded, in the envelope. A
        // verifier must therefore check the MAC against the decoded bytes rather than a
        // re-serialized payload.
        byte[] payloadJson = CanonicalJson.Serialize(payload);
        // The key is derived per license for the multi-location module and a fixed context string.
        // Packages from other licenses therefore carry different MACs for the same payload.
        byte[] macKey = _license.DeriveKey(LicenseModule.MultiLocation, "<branch-report-mac-context>");
        string mac;
        try
        {
            // The MAC input combines the branch code with the payload bytes. The HMAC-SHA256
            // digest is then carried as standard base64.
            mac = Convert.ToBase64String(HMACSHA256.HashData(macKey, ReportMacInput(profile.BranchCode, payloadJson)));
        }
        finally
        {
            // Wipes the derived key even when hashing throws, so it does not stay in memory after
            // use.
            CryptographicOperations.ZeroMemory(macKey);
        }
        // Marks the day as exported only after signing has succeeded. The profile was loaded with
        // tracking for this change.
        profile.RecordReportExport(day, _clock.GetLocalNow());
        // Persists the profile change. If saving fails, the exception propagates and no package is
        // returned.
        await _db.SaveChangesAsync(ct);
        // The envelope repeats the branch code outside the encoded payload and states the format
        // version alongside the payload and MAC.
        BranchReportEnvelope envelope = new()
        {
            Format = BranchReportEnvelope.FormatV1,
            BranchCode = profile.BranchCode,
            Payload = Base64Url.Encode(payloadJson),
            Mac = mac
        };
        // The payload object is returned next to the envelope, so callers can show its contents
        // without decoding the envelope.
        return new BranchReportPackageDto(envelope, payload);
    }
}
