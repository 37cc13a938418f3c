using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.MultiBranch;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Customers;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Contracts.Floor;

namespace Galvotec.Pos.Desktop.Services.Demo;

public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    public async Task<SupplierPaymentDto> ReverseSupplierPaymentAsync(Guid paymentId, string? approvalPin,
        CancellationToken ct = default)
    {
        await Task.CompletedTask;
        RequirePermission(Permission.StockManage);
        // The pin check runs after the plain permission check; the second call takes the approval
        // pin and the true flag, so a reversal needs both.
        RequirePermission(Permission.StockManage, approvalPin, true);

        // Only positive payments are reversible, so a correction, which carries a negative amount,
        // can never be reversed itself.
        var original = _supplierPayments.FirstOrDefault(p => p.Id == paymentId && p.Amount > 0m);
        // A payment id is recorded once it has been reversed, so a second reversal of the same
        // payment is refused.
        if (original is null || _supplierPaymentCorrections.Contains(paymentId))
            throw Error(ApiMessages.BoM(), ApiMessages.Bom(), HttpStatusCode.UnprocessableEntity);
        // Payments whose day already has a business-day record are refused, so a reversal cannot
        // change a day that is on record.
        if (_businessDays.Any(d => d.Date == _supplierPaymentDayById[paymentId]))
            throw Error(ApiMessages.atV(), ApiMessages.BoN(), HttpStatusCode.UnprocessableEntity);

        Guid? cashMovementId = null;
        if (original.Method == SupplierPaymentMethod.Cash)
        {
            // A cash payment is put back through the open till session; with no open session there
            // is nowhere to return the cash, so the reversal fails before anything is changed.
            if (_activeCashSession is null)
                throw Error(ApiMessages.QT(), ApiMessages.BoL(), HttpStatusCode.UnprocessableEntity);
            cashMovementId = Guid.NewGuid();
            _activeCashSession.Movements.Add(new CashMovementDto(cashMovementId.Value, CashMovementType.In,
                original.Amount, $"{ApiMessages.Bon()}{original.SupplierName}{(original.DocumentCode is null ? ApiMessages.pX() : $"{ApiMessages.ux()}{original.DocumentCode}")}",
                CurrentUser().UserName, DateTimeOffset.Now, null, null, null, null, null, null));
        }

        // The id is recorded and the negative copy added only after every check has passed, so a
        // refused reversal leaves the payment lists untouched.
        _supplierPaymentCorrections.Add(paymentId);
        // The correction copies the original but negates the amount, so summing all payments for a
        // supplier or document nets the pair to zero.
        var correction = original with
        {
            Id = Guid.NewGuid(), Amount = -original.Amount, PaidAt = DateTimeOffset.Now, UserName = CurrentUser().UserName,
            CashMovementId = cashMovementId
        };
        _supplierPayments.Add(correction);

        var documentId = original.DocumentId;
        decimal? documentRemaining = documentId.HasValue
            ? ToStockDoc(Doc(documentId.Value)).GrossTotal - _supplierPayments.Where(p => p.DocumentId == documentId).Sum(p => p.Amount)
            : null;
        var supplierId = original.SupplierId;
        return correction with
        {
            DocumentRemaining = documentRemaining,
            SupplierRemaining = supplierId is null ? null
                : SupplierBalances().FirstOrDefault(b => b.SupplierId == original.SupplierId)?.Remaining
        };
    }

    public Task<StockAlertsDto> GetStockAlertsAsync(int days, CancellationToken ct = default)
    {
        RequirePermission(Permission.OrderCreate);

        // Active items are listed only if they have a minimum quantity or at least one stock
        // movement, so items never used and without a threshold raise no alert.
        var levels = _stockItems.Values.Where(i => i.IsActive)
            .Select(i => ToLevel(i, null))
            .Where(l => l.Status != StockLevelStatus.Ok &&
                        (l.MinQuantity.HasValue || _stockMovements.Any(m => m.StockItemId == l.StockItemId)))
            .OrderByDescending(l => l.Status)
            .ThenBy(l => l.Name)
            .ToList();

        var expiring = new List<ExpiringLotDto>();
        foreach (var item in _stockItems.Values.Where(i => i.TracksLots))
        {
            // The quantity on hand is spread over lots from newest to oldest, so the oldest lots
            // are taken as already used up.
            var remaining = OnHandQuantity(item.Id, null);
            foreach (var (parent, lot) in _stockDocuments.Values.Where(d => d.IsPosted)
                         .SelectMany(d => d.Lines.Where(l => l.StockItemId == item.Id && l.ExpiresOn.HasValue).Select(l => (d, l)))
                         .OrderByDescending(p => p.d.PostedAt))
            {
                // With 12 on hand and lots of 10 then 5 newest first, the newer lot gets 10 and
                // the older 2; any further lots get nothing and are skipped.
                if (remaining <= 0) break;
                var picked = Math.Min(remaining, lot.Remaining); remaining -= picked;
                // Days left may be negative for lots already past their date, and those still
                // count as expiring.
                var day = lot.ExpiresOn!.Value.DayNumber - _today.DayNumber;
                if (day <= days)
                    expiring.Add(new ExpiringLotDto(item.Id, item.Name, item.Unit, parent.Code,
                        lot.ExpiresOn.Value, lot.LotNumber, RoundQuantity(picked), day));
            }
        }

        return Task.FromResult(new StockAlertsDto(DateTimeOffset.Now, levels, expiring.OrderBy(e => e.DaysLeft).ToList()));
    }

#if false // repeats ApplyMenuPayload in DemoPosApi.MenuPackages.cs, the copy built (written against other versions of the menu and package records)
    private CatalogMenuDto BuildCatalogMenu(MenuPackagePayload p)
    {
        // Only active categories, products and portions are carried over; each tax rate is looked
        // up with First, so a missing rate id throws.
        return new CatalogMenuDto(Version: Guid.Empty,
            Categories: p.Categories.Where(c => c.IsActive).Select(c =>
                new CategoryDto(CentralId(c.Id), c.Name, MapScreen(c.PosScreen), c.SortOrder,
                    MapTax(p.TaxRates.First(t => t.Id == c.TaxRateId)), c.ColorHex, c.PrinterName,
                    c.IsSuspended ? c.SuspendedReason : null)).ToArray(),
            Products: p.Products.Where(pr => pr.IsActive).Select(pr =>
                new ProductDto(CentralId(pr.Id), CentralId(pr.CategoryId), MapTax(p.TaxRates.First(t => t.Id == pr.TaxRateId)),
                    pr.Name, pr.Price, pr.SortOrder, pr.TrackStock, pr.MinQuantity, [.. pr.Modifiers.Select(MapModifier)],
                    p.PriceOverrides.FirstOrDefault(o => o.ProductId == pr.Id && o.PortionId == null &&
                        string.Equals(o.BranchCode, _tenant.BranchCode, StringComparison.OrdinalIgnoreCase))?.Price,
                    pr.Portions.Where(o => o.IsActive).Select(x => new PortionDto(CentralId(x.Id), x.Name,
                        p.PriceOverrides.FirstOrDefault(o => o.ProductId == pr.Id && o.PortionId == x.Id &&
                        string.Equals(o.BranchCode, _tenant.BranchCode, StringComparison.OrdinalIgnoreCase))?.Price ?? x.Price, x.SortOrder)).ToArray(),
                    pr.IsSuspended, pr.SuspendedReason))
                    .ToArray(),
            Tables: [new TableDto(Guid.NewGuid(), "1", "Masa 1")],
            StockUpdatedAt: DateTimeOffset.Now);
    }
#endif

    /// <summary>
    /// Each central id is mapped to one local id on first sight, so rebuilding the menu keeps the
    /// same local ids.
    /// </summary>
    private Guid CentralId(Guid central)
        => _centralIds.TryGetValue(central, out var id) ? id : _centralIds[central] = Guid.NewGuid();

    /// <summary>
    /// Tax rates are matched by percentage only; an unmatched rate is added under a new key.
    /// </summary>
    private TaxRateDto MapTax(CentralTaxRate t)
        => _taxRates.Values.FirstOrDefault(x => x.RatePercent == t.RatePercent)
           ?? (_taxRates[Guid.NewGuid()] = new TaxRateDto(Guid.NewGuid(), t.Name, t.RatePercent, true));

    private ModifierDto MapModifier(CentralModifier m)
        => new(CentralId(m.Id), m.Name, m.Kind, m.PriceDelta, m.SortOrder, true);

    private static CentralProduct CreateDemoProduct(CentralCategory cat, CentralTaxRate tax, string[] names, int i)
        => new()
        {
            Id = Guid.Parse(ApiMessages.Boo() + i.ToString(ApiMessages.Zc())),
            CategoryId = cat.Id, TaxRateId = tax.Id, Name = names[i], Price = 180 + i * 20, SortOrder = i
        };

    public async Task<BranchReportPackageDto> ExportBranchReportAsync(ExportBranchReportRequest r, CancellationToken ct = default)
    {
        await Task.CompletedTask;
        BmGate(false);
        var date = r.BusinessDate ?? _today;
        // Orders are assigned to a day by closing time, or by opening time while still open;
        // cancelled ones are counted separately.
        var closed = _orders.Values.Where(o => CancellationOf(o) is null && date.Equals(DateOnly.FromDateTime((o.ClosedAt ?? o.OpenedAt).Date))).ToList();
        var lines = closed.SelectMany(o => o.Lines).ToList();
        var gross = Money.Round(lines.Sum(l => l.LineTotal)); var tax = Money.Round(lines.Sum(l => Galvotec.Pos.Core.Common.MoneyMath.SplitGross(l.LineTotal, l.Product.TaxRatePercent).Tax));
        var moves = _stockMovements.Where(m => DateOnly.FromDateTime(m.OccurredAt.Date) == date).ToList();
        // Stock movement cost values are negated so outgoing consumption shows as positive cost;
        // receipts and count adjustments are negated again so inflows stay positive.
        decimal SumCost(params StockMovementType[] types)
            => Money.Round(-moves.Where(m => types.Contains(m.Type)).Sum(m => m.Qty * m.Cost));
        var payload = new BranchReportPayload {
            PackageId = Guid.NewGuid(), TenantId = _tenant.TenantId, LocationId = _tenant.LocationId,
            BranchCode = _tenant.BranchCode, BranchName = _tenant.BranchName, BusinessDate = date,
            IsDayClosed = date < _today, DayReportHash = date < _today ? ApiMessages.BoP() : null,
            GeneratedAt = DateTime.UtcNow, MenuVersion = _tenant.LastMenuVersion,
            Sales = new BranchSalesSummary { ClosedOrderCount = closed.Count,
                CancelledOrderCount = _orders.Values.Count(o => CancellationOf(o) is not null && date.Equals(DateOnly.FromDateTime((o.ClosedAt ?? o.OpenedAt).Date))),
                GuestCount = closed.Sum(o => o.GuestCount), GrossSales = gross, NetSales = gross,
                TaxTotal = tax, NetSalesExcludingTax = gross - tax },
            Payments = closed.SelectMany(o => o.Payments).GroupBy(p => p.Type)
                .Select(g => new BranchPaymentTotal { Type = g.Key, Count = g.Count(), Amount = Money.Round(g.Sum(p => p.Amount)) }).ToList(),
            Products = lines.GroupBy(l => l.Product.Id).Select(g => new BranchProductSales { ProductId = g.Key, Name = ProductName(g.Key), Quantity = g.Sum(l => l.Quantity), Amount = Money.Round(g.Sum(l => l.LineTotal)) }).OrderByDescending(s => s.Amount).ToList(),
            Stock = new BranchStockSummary { SalesCost = SumCost(StockMovementType.Sale),
                CompCost = SumCost(StockMovementType.Comp), WasteCost = SumCost(StockMovementType.Waste, StockMovementType.Waste),
                PurchasesNet = -SumCost(StockMovementType.Purchase), CountAdjustmentValue = -SumCost(StockMovementType.CountAdjustment),
                ClosingStockValue = Money.Round(_stockItems.Values.Sum(i => OnHandQuantity(i.Id, null) * i.UnitCost)) },
            OutgoingTransfers = _stockDocuments.Values.Where(d => d.IsTransferOut && d.IsPosted && d.PostedAt is { } postedAt && DateOnly.FromDateTime(postedAt.Date) == date)
                .Select(d => ToTransferSummary(d)).ToList()
        };
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        // The MAC covers a prefix built from the branch code followed by the exact serialized
        // bytes, so the payload is sent as those same bytes, Base64Url-encoded, to keep it
        // verifiable.
        var mac = Convert.ToBase64String(HMACSHA256.HashData(Encoding.UTF8.GetBytes(ApiMessages.Bop()),
            Encoding.UTF8.GetBytes(ApiMessages.BoQ() + _tenant.BranchCode + ApiMessages.QK()).Concat(bytes).ToArray()));
        // The last report date is updated after signing, whatever date was exported, including
        // past days.
        _tenant = _tenant with { LastReportDate = date, LastReportExportedAt = DateTimeOffset.Now };
        return new BranchReportPackageDto(new BranchReportEnvelope { BranchCode = _tenant.BranchCode,
            Payload = MenuPackageReader.Base64UrlEncode(bytes), Mac = mac }, payload);
    }
}
