/*
 * Builds a per-supplier balance list from confirmed, non-reversal receipt and supplier-invoice
 * documents plus supplier payments. Both sources are summed in the database, then joined in memory
 * over the union of supplier ids. A supplier with payments but no documents still gets a row, and
 * documents with no supplier collapse into a single null-id row with a fixed label.
 */
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Services;

public sealed partial class CashOpsService
{
    public async Task<IReadOnlyList<Galvotec.Pos.Contracts.Inventory.SupplierBalanceDto>> OpenSuppliersBalanceAsync(CancellationToken ct)
    {
        var debts = await _db.StockDocuments.AsNoTracking()
            .Where(d => d.Status == StockDocumentStatus.Confirmed && d.ReversalOfId == null
                        && (d.Type == StockDocumentType.Receipt || d.Type == StockDocumentType.SupplierInvoice))
            .GroupBy(d => new { d.SupplierId, d.Type })
            .Select(g => new { g.Key.SupplierId, g.Key.Type, Total = g.Sum(d => d.GrossTotal) })
            .ToListAsync(ct);

        var paid = await _db.SupplierPayments.AsNoTracking()
            .GroupBy(p => p.SupplierId)
            .Select(g => new { Key = g.Key, Total = g.Sum(p => p.Amount) })
            .ToListAsync(ct);

        // Unknown supplier ids fall back to "?" instead of failing.
        var names = await _db.Suppliers.AsNoTracking().ToDictionaryAsync(s => s.Id, s => s.Name, ct);

        // Receipt and invoice totals stay separate, rows where both Debt and Paid are zero are
        // dropped, and the rest run from the largest Remaining down.
        return debts.Select(d => d.SupplierId).Concat(paid.Select(p => p.Key)).Distinct()
            .Select(id => new Galvotec.Pos.Contracts.Inventory.SupplierBalanceDto(
                id, id == null ? "(bez dobavljača)" : (names.GetValueOrDefault(id.Value) ?? "?"),
                debts.Where(d => d.SupplierId == id && d.Type == StockDocumentType.Receipt).Sum(d => d.Total),
                debts.Where(d => d.SupplierId == id && d.Type == StockDocumentType.SupplierInvoice).Sum(d => d.Total),
                paid.FirstOrDefault(p => p.Key == id)?.Total ?? 0))
            .Where(b => b.Debt != 0 || b.Paid != 0)
            .OrderByDescending(b => b.Remaining)
            .ToList();
    }
}
