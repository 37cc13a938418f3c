/*
 * Reads catalog and fiscal detail for an insights snapshot through read-only, untracked queries.
 * Products are mapped to category names. Expiry alerts run only when the AdvancedReports license
 * module is present. The business day's fiscal cancellations and returns are read newest first and
 * mapped to contract records, with null standing for a day that has none.
 */
using Galvotec.Pos.Contracts.Insights;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Data;
using Galvotec.Pos.Licensing;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Insights;

public sealed partial class InsightsSnapshotBuilder
{
    /// <summary>
    /// Returns the product-id → name lookup used throughout the snapshot review cycle.
    /// </summary>
    private async Task<Dictionary<Guid, string>> LoadProductCatalogAsync(IEnumerable<Guid> productIds, CancellationToken ct)
    {
        // Duplicates are removed before the id list goes into the query. An empty input returns an
        // empty map without touching the database.
        var ids = productIds.Distinct().ToList();
        if (ids.Count == 0)
            return new Dictionary<Guid, string>();

        // This is an inner join, so a product whose CategoryId matches no category is dropped, and
        // callers may find requested ids missing from the map.
        var rows = await _db.Products.AsNoTracking()
            .Join(_db.Categories.AsNoTracking(), p => p.CategoryId, c => c.Id, (p, c) => new { p, c })
            .Where(x => ids.Contains(x.p.Id))
            .Select(x => new { x.p.Id, x.c.Name })
            .ToListAsync(ct);
        // Each value is the category's name passed through SanitizeCategory, not the product's own
        // name.
        return rows.ToDictionary(r => r.Id, r => InsightsExtras.SanitizeCategory(r.Name));
    }

    /// <summary>Expiry alerts for the admin panel low-alerts section.</summary>
    private async Task<List<InsightsExpiringItem>?> ReadExpiringSoonAlertsAsync(DateTimeOffset now, CancellationToken ct)
    {
        // Without the module, the method returns null and the expiring-items read never runs.
        if (!_license.Has(LicenseModule.AdvancedReports))
            return null;

        var rows = await AttachSlow(
            "",
            () => ReadExpiringItemsAsync(ct),
            "",
            now);

        return rows;
    }

    /// <summary>Fiscal cancellations of the business day — the audit drill-down on the panel.</summary>
    private async Task<List<InsightsFiscalCancelExtra>?> ReadFiscalCancellationsAsync(DateOnly day, CancellationToken ct)
    {
        // Sorting newest first before Take keeps the latest MaxStaff rows and drops older ones.
        var rows = await _db.FiscalCancellations.AsNoTracking()
            .Where(c => c.BusinessDate == day)
            .OrderByDescending(c => c.At)
            .Take(MaxStaff)
            .ToListAsync(ct);
        // An empty day yields null. Source is carried as its enum name string.
        return rows.Count == 0
            ? null
            : rows.Select(c => new InsightsFiscalCancelExtra(
                    c.Id, c.At, c.OrderNo, c.TableName, c.Amount, c.PaymentSummary, c.Reason,
                    c.RequestedByName, c.ApprovedByName, c.WithoutReceipt, c.Source.ToString()))
                .ToList();
    }

    /// <summary>Fiscal refunds of the business day — the reverse of the cancellation drill-down.</summary>
    private async Task<List<InsightsFiscalReturnExtra>?> ReadFiscalReturnsAsync(DateOnly day, CancellationToken ct)
    {
        var rows = await _db.FiscalReturns.AsNoTracking()
            .Where(r => r.BusinessDate == day)
            .OrderByDescending(r => r.At)
            .Take(MaxStaff)
            .ToListAsync(ct);
        return rows.Count == 0
            ? null
            : rows.Select(r => new InsightsFiscalReturnExtra(
                    r.Id, r.At, r.OrderNo, r.TableName, r.Amount, r.PaymentSummary(),
                    string.Join(" · ", r.Lines().Select(l => l.Quantity.ToString("0.###", System.Globalization.CultureInfo.GetCultureInfo("tr-TR")) + "× " + l.Name)),
                    r.Reason, r.RequestedByName, r.ApprovedByName, r.WithoutReceipt))
                .ToList();
    }
}
