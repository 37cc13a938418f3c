using System.Text.Json;
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Core.Cash;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;
using PrintModels = Galvotec.Pos.Core.Printing.Models;
using StockDocumentType = Galvotec.Pos.Core.Inventory.StockDocumentType;

namespace Galvotec.Pos.Server.Services;

public sealed partial class CashOpsService
{
    /// <summary>
    /// Process-local pokusy PIN override cashflow streamu — sdílený dvěma endpointy
    /// (<c>MovementService.ExecuteMoveAsync</c> + <c>ExecuteWithdrawClosedSettlementAsync</c>) jako
    /// jediný ledger k reset-on-success pojistce proti brute-force.
    /// </summary>
    private static readonly OverrideAttemptRegistry CashFlowOverrideAttempts = new();

    /// <summary>
    /// GET /api/cashops/withdrawal-settings — aktuální konfigurace výběrového procesu
    /// (approval limit). Default: neomezený (null) — dis hodnota výslovně pojmenovaná
    /// Read-only; CashOps.Read.
    /// </summary>
    public async Task<CashWithdrawalSettingsDto> GetWithdrawalSettingsAsync(CancellationToken ct)
    {
        // A null setting falls through to the default from CashWithdrawal.FromSetting, so on a
        // host without local authority the reply carries the default limit rather than an error.
        var operation = await _context.CreateAsync(CashFlowOperations.ReadWithdrawalSettings, requiresShift: false, ct);
        operation.Require(Permission.ViewReports);
        var setting = operation.RequiresLocalAuthority
            ? await _dbContext.IntegrationSettings.FirstOrDefaultAsync(
                entry => entry.Key == CashWithdrawal.IntegrationKey, ct)
            : null;
        return new CashWithdrawalSettingsDto(CashWithdrawal.FromSetting(setting));
    }

    /// <summary>
    /// PUT /api/cashops/withdrawal-settings — upsert singleton approval limitu
    /// ("výběr nad limit schvaluje účetní"). Manage-only (staff-UI policy).
    /// Limit null nebo ≤ 0 = bez hranice; kladný limit se zaokrouhlí.
    /// </summary>
    public async Task<CashWithdrawalSettingsDto> UpdateWithdrawalSettingsAsync(
        CashWithdrawalSettingsRequest r,
        CancellationToken ct)
    {
        CashWithdrawalSettingsRequest request = Guard.NotNull(r);
        var operation = await _context.CreateAsync(CashFlowOperations.UpdateWithdrawalSettings, requiresShift: false, ct);
        operation.Require(Permission.OwnerCash);

        // A limit of null, zero or below is stored as null, which means no approval threshold; a
        // positive limit is rounded first, so 1500.004 is saved as 1500.00.
        decimal? normalized = request.ApprovalLimit is > 0m
            ? MoneyMath.Round(request.ApprovalLimit.Value)
            : null;
        // The JSON is built from the normalized value, so the stored setting and the returned DTO
        // always agree.
        var json = JsonSerializer.Serialize(new CashWithdrawalSettingsJson(normalized));

        var setting = await _dbContext.IntegrationSettings.FirstOrDefaultAsync(
            entry => entry.Key == CashWithdrawal.IntegrationKey, ct);
        // The setting is a single row keyed by CashWithdrawal.IntegrationKey: the first save
        // inserts it and later saves overwrite it in place, recording the time and user each time.
        if (setting is null)
        {
            _dbContext.IntegrationSettings.Add(
                new IntegrationSetting(CashWithdrawal.IntegrationKey, json, operation.Now, operation.UserName));
        }
        else
        {
            setting.Set(json, operation.Now, operation.UserName);
        }

        await _dbContext.SaveChangesAsync(ct);
        // The reply echoes the normalized value instead of rereading it, so a caller that sends −5
        // gets null back.
        return new CashWithdrawalSettingsDto(normalized);
    }

    /// <summary>
    /// GET /api/cashops/supplier-balances — zůstatek +/- u dodavatelů.
    /// Netting:
    /// 1. Sales vendor settled (NonCash), bez reverzu, not ChargeRefund:
    ///    - IssueInvoice  → +qty × unit_price (dodavatel nám dluží za vendor zboží)
    ///    - ReturnCost    → −qty × unit_price (vrácení dodavatelů)
    /// 2. Sales legacy vendor settled (WITHOUT payment_method, no vendor_product stamp):
    ///    - IssueInvoice  → +subtotal (pre-C1 historical)
    ///    - ReturnCost    → −subtotal
    ///    Sladěno s <c>CashReportsService.GetCashflowAsync</c> — pre-C1 záznamy
    ///    bez každé vendor vazby (ani NonCash ani stamped) se do revenue
    ///    cashflow NEZAHRNOVALY, takže za supplier balances reportu by chyběly.
    ///    Charge reverse (ChargeRefundMovementId != null) se vyřadí — settled deferred
    ///    řádek je stonuance standalone charge event mimo doc model.
    /// 3. Stock Receipt doc state=Committed, payment_method=NonCash → + total_amount
    ///    (referentní checker). Bez viz PAYMENT_METHODS.md C4 spec.
    /// Klasické sales NonCash (retail zákazník) se v endpointu NIKDY nezapočítají —
    /// sales-with-customer = přeublované na customer; sales-without-customer = retail
    /// brand non-member (banka) užívá drawer.
    /// Per-doc operations cap 50 (XxlMax) per stock doc/sale set + count součet — bez page-level limitu
    /// Vendor počet × 50 typicky < 20 per warehouse; rebuild
    /// refresh při pohybu max ~10ms per produkt.
    /// </summary>
    public async Task<IReadOnlyList<SupplierBalanceDto>> GetSupplierBalancesAsync(CancellationToken ct)
    {
        var operation = await _context.CreateAsync(SupplierBalanceOperations.Read, requiresShift: false, ct);
        operation.Require(Permission.ViewReports);
        // Without local authority the list is empty rather than an error, so callers cannot tell
        // "no suppliers" from "not computed here".
        if (!operation.RequiresLocalAuthority)
        {
            return [];
        }

        // SQL Server runs the raw contract query; any other provider uses the LINQ path, whose
        // rules differ, for example in which sales states count and how legacy lines are filtered.
        var netting = _dbContext.Database.IsSqlServer()
            ? await GetSqlServerSupplierBalanceNettingAsync(ct)
            : (await GetSqliteSupplierBalanceNettingAsync(ct)).ToList();
        // Zero-sum groups are dropped before aggregation, so a vendor whose entries all cancel out
        // is not emitted here and reappears later as a zero row.
        var stockInput = netting
            .Where(row => row.Amount != 0m)
            .Select(row => new StockAgg(row.VendorAccountId, row.Kind, row.Amount))
            .ToList();
        // Kinds other than Receipt, IssueInvoice and ReturnCost drop out of all three sums.
        // Grouping uses the vendor id as returned by the query.
        var aggregated = stockInput
            .GroupBy(x => x.VendorAccountId)
            .Select(g => new
            {
                VendorAccountId = g.Key,
                Owed = g.Where(x => x.Kind == StockDocumentType.Receipt).Sum(x => x.Amount),
                Invoiced = g.Where(x => x.Kind == StockDocumentType.IssueInvoice).Sum(x => x.Amount),
                Returned = g.Where(x => x.Kind == StockDocumentType.ReturnCost).Sum(x => x.Amount)
            })
            .Where(x => x.VendorAccountId.HasValue)
            .ToList();

        // Pure netting math in SupplierBalanceClassifier (shared with rebuild + StockReportsService).
        // Per spec precisio × druh: rounding happens here (Round 2dec), classifier preserves to-the-haléř raw diff.
        var result = new List<SupplierBalanceDto>();
        foreach (var group in aggregated)
        {
            // The null-forgiving access holds because the Where above keeps only groups with a
            // vendor id.
            var vendorId = group.VendorAccountId!.Value;
            // Returned amounts are already negative from the query, so debit is invoices minus
            // returns: invoiced 1200 and returned −200 give a debit of 1000.
            var debit = MoneyMath.Round(group.Invoiced + group.Returned);
            var credit = MoneyMath.Round(group.Owed);
            // The classifier gets the unrounded sums; only its result is rounded, so rounding each
            // part first could shift the balance by a haléř.
            var signed = SupplierBalanceClassifier.Compute(group.Owed, group.Invoiced, group.Returned);

            var bankInfo = SupplierBankInfo.GetDirect(vendorId);
            result.Add(new SupplierBalanceDto(
                vendorId,
                bankInfo.Name,
                bankInfo.Iban,
                debit,
                credit,
                MoneyMath.Round(signed)));
        }

        // ListAllStockVendorIdsAsync — pure Core repo metoda (žádný Services → žádný circular ProjectReference;
        // bývalá StockVendorNameResolver.ListAllPeopleAsync je Core.WarehouseVendorIdentity).
        var allVendorIds = await _storage.ListAllStockVendorIdsAsync(ct);
        // Vendors that already have a computed balance are excluded, so each vendor appears at
        // most once in the result.
        var emittedSet = result.Select(r => r.VendorAccountId).ToHashSet();
        var names = await _storage.ResolveVendorAccountNamesAsync(
            allVendorIds.Where(id => !emittedSet.Contains(id)),
            ct);

        foreach (var (vendorId, name) in names)
        {
            // Vendors with no netting rows still get a row with zero debit, credit and balance and
            // no IBAN.
            result.Add(new SupplierBalanceDto(vendorId, name, null, 0m, 0m, 0m));
        }

        // Sorting follows the current culture, so the same data can come back in a different order
        // under a different UI language.
        result.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCulture));
        return result;
    }

    /// <summary>
    /// Local AS: exact SQL Server contract query for supplier balances. SQLite keeps its
    /// lightweight LINQ fallback for tests/dev only.
    /// </summary>
    private async Task<IReadOnlyList<SupplierBalanceNettingRow>> GetSqlServerSupplierBalanceNettingAsync(CancellationToken ct)
    {
        // Placeholders {0}–{5} map by position to the FromSqlRaw arguments below: {0} settled sale
        // state, {1} committed document state, {2} return line type, {3} ReturnCost document type,
        // {4} stock-receipt code, {5} non-cash code. Reordering either list breaks the query.
        const string sql = @"
WITH sales_vendor AS (
    SELECT sl.vendor_account_id AS vendor_account_id,
           CASE WHEN s.invoice_number IS NOT NULL THEN 0
                WHEN sl.refund_movement_id IS NOT NULL THEN -1
                ELSE 1
           END AS ship_order,
           CAST(CASE WHEN sl.line_type = {2} THEN 'ReturnCost'
                     WHEN s.invoice_number IS NOT NULL THEN 'IssueInvoice'
                     WHEN sl.refund_movement_id IS NOT NULL THEN 'RefundInvoiced'
                     ELSE 'Sale'
                END AS nvarchar(32)) AS event_kind,
           CASE WHEN sl.line_type = {2} THEN -(sl.quantity * sl.unit_price)
                ELSE (sl.quantity * sl.unit_price)
           END AS amount
      FROM sale_lines sl
      JOIN sales s ON s.id = sl.sale_id
     WHERE s.state = {0}
       AND sl.vendor_account_id IS NOT NULL
),
sales_legacy_vendor AS (
    SELECT sl.vendor_account_id AS vendor_account_id,
           CASE WHEN s.invoice_number IS NOT NULL THEN 0
                WHEN sl.refund_movement_id IS NOT NULL THEN -1
                ELSE 1
           END AS ship_order,
           CAST(CASE WHEN sl.line_type = {2} THEN 'ReturnCost'
                     WHEN s.invoice_number IS NOT NULL THEN 'IssueInvoice'
                     WHEN sl.refund_movement_id IS NOT NULL THEN 'RefundInvoiced'
                     ELSE 'Sale'
                END AS nvarchar(32)) AS event_kind,
           CASE WHEN sl.line_type = {2} THEN -sl.subtotal
                ELSE sl.subtotal
           END AS amount
      FROM sale_lines sl
      JOIN sales s ON s.id = sl.sale_id
 LEFT JOIN payment_methods pm ON pm.id = s.payment_method_id
     WHERE s.state = {0}
       AND sl.vendor_account_id IS NULL
       AND (pm.wire_name IS NULL OR pm.wire_name <> {5})
),
stock_receipts AS (
    SELECT d.vendor_account_id AS vendor_account_id,
           CAST(CASE WHEN d.doc_type = {3} THEN 'ReturnCost'
                     WHEN d.external_document_number IS NOT NULL
                          AND LEN(LTRIM(RTRIM(d.external_document_number))) > 0 THEN 'IssueInvoice'
                     ELSE 'Receipt'
                END AS nvarchar(32)) AS event_kind,
           CAST(CASE WHEN d.doc_type = {3} THEN -d.total_amount
                     ELSE d.total_amount
                END AS decimal(18,2)) AS amount
      FROM stock_documents d
     WHERE d.state = {1}
       AND d.vendor_account_id IS NOT NULL
       AND (d.payment_method_id IS NULL OR LOWER(d.payment_method_id) = N'stock-receipt')
)
SELECT vendor_account_id, event_kind, CAST(SUM(amount) AS decimal(18,2)) AS amount, CAST(COUNT(*) AS int) AS count
  FROM sales_vendor
 WHERE vendor_account_id IS NOT NULL
 GROUP BY vendor_account_id, event_kind
UNION ALL
SELECT vendor_account_id, event_kind, CAST(SUM(amount) AS decimal(18,2)) AS amount, CAST(COUNT(*) AS int) AS count
  FROM sales_legacy_vendor
 WHERE vendor_account_id IS NOT NULL
 GROUP BY vendor_account_id, event_kind
UNION ALL
SELECT vendor_account_id, event_kind, CAST(SUM(amount) AS decimal(18,2)) AS amount, CAST(COUNT(*) AS int) AS count
  FROM stock_receipts
 WHERE vendor_account_id IS NOT NULL
 GROUP BY vendor_account_id, event_kind;";

        // The arguments are sent as database parameters, not spliced into the text, and their
        // order must match the numbered placeholders.
        var rows = await _dbContext.SupplierBalanceNettingRows
            .FromSqlRaw(sql,
                SaleState.Settled.Code,
                CommercialDocumentState.Committed.Code,
                SaleLineType.Return.Code,
                (int)StockDocumentType.ReturnCost,
                PaymentMethods.StockReceipt.Code,
                PaymentMethods.NonCash.Code)
            .ToListAsync(ct);
        return rows;
    }

    private async Task<IReadOnlyList<SupplierBalanceNettingRow>> GetSqliteSupplierBalanceNettingAsync(CancellationToken ct)
    {
        // On this path both Settled and LegacySettled sales count, while the SQL Server query
        // filters on the settled state only.
        var salesRows = await _dbContext.SaleLines.AsNoTracking()
            .Where(line => line.VendorAccountId != null
                && (line.Sale!.State == SaleState.Settled.Code || line.Sale!.State == SaleState.LegacySettled.Code))
            .Select(line => new SaleLineAggregateRow(
                line.VendorAccountId!,
                line.LineType == SaleLineType.Return.Code,
                line.Sale!.InvoiceNumber != null,
                line.RefundMovementId != null,
                line.Sale.State == SaleState.LegacySettled.Code,
                line.Sale.PaymentMethodWireName != null
                    && string.Equals(line.Sale.PaymentMethodWireName, PaymentMethods.NonCash.Code, StringComparison.Ordinal),
                line.Quantity,
                line.UnitPrice,
                line.Subtotal))
            .ToListAsync(ct);

        // Refunded lines without an invoice are classed as IssueInvoice, so they add to the same
        // sums as invoices in the caller; plain sales are left out, as in the SQL Server query.
        var sales = salesRows.Where(x => x.IsReturn || x.HasInvoice || x.HasRefund).Select(x => new
        {
            VendorAccountId = x.VendorAccountId,
            Kind = x.IsReturn
                ? StockDocumentType.ReturnCost
                : x.HasInvoice
                    ? StockDocumentType.IssueInvoice
                    : x.HasRefund
                        ? StockDocumentType.IssueInvoice
                        : StockDocumentType.Receipt,
            Amount = x.IsReturn
                ? -(x.Quantity * x.UnitPrice)
                : (x.Quantity * x.UnitPrice),
            IsLegacy = x.IsLegacySettled,
            HasPrice = x.Subtotal != 0m,
            IsNonCash = x.PaymentMethodIsNonCash,
            SubtotalAmount = x.IsReturn
                ? -x.Subtotal
                : x.Subtotal
        }).Where(x => x.IsLegacy ? (x.HasPrice || x.IsNonCash) : x.HasPrice).ToList();

        // A document with no payment method counts as a stock receipt, so older documents are
        // still netted.
        var receiptRows = await _dbContext.StockDocuments.AsNoTracking()
            .Where(doc => doc.State == CommercialDocumentState.Committed.Code
                      && doc.VendorAccountId != null
                      && (doc.PaymentMethodId == null
                          || doc.PaymentMethodId == PaymentMethods.StockReceipt.Code))
            .Select(doc => new StockDocumentAggregateRow(
                doc.VendorAccountId!,
                doc.DocType == StockDocumentType.ReturnCost,
                doc.ExternalDocumentNumber != null && doc.ExternalDocumentNumber.Trim().Length > 0,
                doc.TotalAmount))
            .ToListAsync(ct);

        var receipts = receiptRows.Select(x => new
        {
            x.VendorAccountId,
            Kind = x.IsReturnCost
                ? StockDocumentType.ReturnCost
                : x.HasExternalDocumentNumber
                    ? StockDocumentType.IssueInvoice
                    : StockDocumentType.Receipt,
            Amount = x.IsReturnCost
                ? -x.TotalAmount
                : x.TotalAmount
        });

        // Group sums are rounded here, so the caller sums values that are already rounded on this
        // path.
        var groups = sales.Select(x => new { x.VendorAccountId, x.Kind, x.Amount }).Concat(receipts)
            .GroupBy(x => new { x.VendorAccountId, x.Kind })
            .Select(g => new SupplierBalanceNettingRow(
                g.Key.VendorAccountId,
                g.Key.Kind,
                MoneyMath.Round(g.Sum(x => x.Amount)),
                g.Count()));

        return groups.ToList();
    }
}
