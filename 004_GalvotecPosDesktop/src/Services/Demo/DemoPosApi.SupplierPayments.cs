using System.Collections.Concurrent;
using System.Net;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Contracts.Customers;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Contracts.Settings;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using DemoStockDoc = Galvotec.Pos.Desktop.Services.Demo.DemoPosApi.DemoStockDocument;

namespace Galvotec.Pos.Desktop.Services.Demo;

/// <summary>
/// Çevrimdışı demo. <see cref="IPosApi"/> sözleşmesini uzak API yerine bellekteki kurgu verilerle karşılar.
/// </summary>
public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    /// <summary>
    /// The idempotency key includes the item id, so a replayed token returns the earlier result for
    /// the same item only.
    /// </summary>
    public Task<StockDocumentDto> AdjustStockItemAsync(Guid id, StockItemAdjustRequest r,
        string? approvalPin, IdempotencyToken? idem = null, CancellationToken ct = default) =>
        Run(() => IdemGuard(idem, $"AdjustStockItem:{id}", () =>
        {
            Check(Permission.ViewReports);
            RequireAny(Permission.StockManage);
            // An approver is needed only when the _settings setting asks for one; otherwise the current
            // user is written as approver.
            var approver = _settings.StockAdjustNeedsApproval
                ? RequireApproval(Permission.StockManage, approvalPin, false)
                : null;

            // Demo sayım sadece depodaki ham stoğu düzeltir.
            Warehouse(r.WarehouseId);
            var item = Required(id);

            var bu = new DemoStockDoc
            {
                Type = StockDocumentType.Variance,
                Status = StockDocumentStatus.Pending,
                OccurredAt = _today,
                UserName = CurrentUser().UserName,
                WarehouseId = r.WarehouseId,
                Note = Trim(r.Note) ?? "Demo stok sayımı",
            };
            // The count runs through the same line filling as a full count document, which records
            // the before and after quantities.
            FillCountLines(bu, [new CountLineRequest
            {
                StockItemId = id,
                CountedQuantity = r.CountedQuantity,
            }], Array.Empty<Guid>());
            Post(bu);
            var line = bu.Lines[0];

            // Δ ≠ 0 → sayım kaydı hareketi.
            var delta = Round((line.AfterQty ?? 0m) - (line.BeforeQty ?? 0m));
            if (delta != 0)
                AddMovement(StockMovementType.CountAdjustment, item, r.WarehouseId, delta, item.AverageCost, bu,
                    bu.Note);

            bu.Status = StockDocumentStatus.Posted;
            bu.ApprovedBy = approver?.UserName ?? CurrentUser().UserName;
            bu.ApprovedAt = DateTimeOffset.Now;
            return ToDto(bu);
        }));

    public Task<StockItemDto> CorrectStockItemCostAsync(Guid id, StockItemCostRequest r,
        CancellationToken ct = default) =>
        Run(() =>
        {
            // Rejects zero and negative costs; the old and new cost are logged in _checkpoints before the
            // item is overwritten.
            Check(Permission.ViewReports, null, true, false);
            if (r.UnitCost <= 0)
                throw Fail("InvalidUnitCost", "Birim maliyet 0'dan büyük olmalı.",
                    HttpStatusCode.UnprocessableEntity);
            var item = Required(id);
            var unit = RoundCost(r.UnitCost);
            // Maliyet düzeltmesi sadece item'ın maliyet alanını düzeltir, hareket üretmez.
            _checkpoints.Add((id, new StockCostChangeDto(DateTimeOffset.Now, CurrentUser().UserName, item.AverageCost, unit)));
            // Average and last cost become the same value, so stock value changes with no quantity
            // movement.
            item.AverageCost = unit;
            item.LastCost = unit;
            return ToDto(item);
        });

    public Task<SupplierPaymentDto> PaySupplierAsync(SupplierPaymentRequest r, string? approvalPin,
        IdempotencyToken? idem = null, CancellationToken ct = default) =>
        Run(() => IdemGuard(idem, "PaySupplier", () =>
        {
            Check(Permission.ViewReports);
            RequireAny(Permission.StockManage);
            var approver = RequireApproval(Permission.StockManage, approvalPin, false);

            if (r.Amount <= 0)
                throw new ApiException("InvalidSupplierPaymentAmount", "Ödeme tutarı 0'dan büyük olmalı.",
                    HttpStatusCode.UnprocessableEntity);
            // Only cash is accepted, so a reversal later always moves cash back.
            if (r.Method != SupplierPaymentMethod.Cash)
                throw new ApiException("UnsupportedSupplierPaymentMethod", "Tedarikçi ödemesi şu anda yalnız Nakit olarak desteklenir.",
                    HttpStatusCode.UnprocessableEntity);

            var id = Guid.NewGuid();
            string? supplierName = null;
            // A null SupplierId is allowed and records a one-off payment with no supplier name.
            if (r.SupplierId is Guid sid)
            {
                if (!_suppliers.TryGetValue(sid, out var s))
                    throw new ApiException("SupplierNotFound", $"Tedarikçi bulunamadı: {sid}",
                        HttpStatusCode.NotFound);
                if (!s.Item1.IsActive)
                    throw new ApiException("SupplierInactive", "Pasif tedarikçiye ödeme kaydedilemez.",
                        HttpStatusCode.Conflict);
                supplierName = s.Item1.Name;
            }
            // A payment against a purchase document names the document and its supplier.
            var document = r.DocumentId is { } docId ? Doc(docId) : null;
            supplierName ??= document?.SupplierName;
            // The cash leaves the open drawer as a withdrawal that refers to the payment.
            var drawer = _activeCashSession ?? throw new ApiException("CashSessionRequired", "Açık kasa yok — önce kasa aç.",
                HttpStatusCode.Conflict);
            var cashMovementId = Guid.NewGuid();
            drawer.Movements.Add(new CashMovementDto(cashMovementId, CashMovementType.Out, r.Amount,
                $"Tedarikçi ödemesi: {supplierName}", CurrentUser().UserName, DateTimeOffset.Now,
                CashMovementPurpose.Withdrawal, null, approver?.UserName, id, null, r.Note));
            _supplierPayments.Add(new SupplierPaymentDto(id, r.SupplierId, supplierName, r.DocumentId, document?.Code, r.Amount, r.Method,
                DateTimeOffset.Now, CurrentUser().UserName, cashMovementId, null, null));
#if false // written against an open business day that the demo keeps as the cash session above
            // With no open day, the payment itself opens an empty one, and Day then applies this
            // amount to it.
            BusinessDayDto day;
            if (openDay is not null)
            {
                day = openDay;
            }
            else
            {
                day = new(Guid.NewGuid(), CashRegisterStatus.Open, DateTimeOffset.Now, null,
                    CurrentUser().UserName, null, null, 0, 0m, 0m, 0m, 0m, 0m, 0m,
                    []);
                openDay = day;
            }

            _ = Day(day, r.Amount, r.Method, isTip: false, paymentAmount: r.Amount,
                idem?.Key, null, id);
#endif
            // The business date is stored per payment id; reversal and the payment list both look
            // it up here, so every id in _supplierPayments needs an entry.
            _supplierPaymentDayById[id] = _today;

            return _supplierPayments[^1] with
            {
                SupplierRemaining = r.SupplierId is null ? null
                    : SupplierBalances().FirstOrDefault(b => b.SupplierId == r.SupplierId)?.Remaining,
            };
        }));

    public Task<IReadOnlyList<SupplierPaymentRowDto>> GetSupplierPaymentsAsync(Guid? supplierId,
        CancellationToken ct = default) =>
        Run(() =>
        {
            Check(Permission.ViewReports);
            // Only positive amounts are listed; the last flag is true when some day in _businessDays has the
            // payment's business date.
            return (IReadOnlyList<SupplierPaymentRowDto>)_supplierPayments
                .Where(p => p.Amount > 0
                    && (supplierId is null || p.SupplierId == supplierId))
                .OrderByDescending(p => p.PaidAt)
                .Select(p => new SupplierPaymentRowDto(p.Id, _supplierPaymentDayById[p.Id], p.SupplierId, p.SupplierName,
                    p.DocumentCode, p.Amount, p.Method, p.PaidAt, p.UserName,
                    _supplierPaymentCorrections.Contains(p.Id), _businessDays.Any(d => d.Date == _supplierPaymentDayById[p.Id])))
                .ToList();
        });

#if false // ReverseSupplierPaymentAsync: the copy built is DemoPosApi.CatalogMenu.cs
    public Task<SupplierPaymentDto> ReverseSupplierPaymentAsync(Guid paymentId, string? approvalPin,
        CancellationToken ct = default) =>
        Run(() =>
        {
            Check(Permission.ViewReports);
            RequireAny(Permission.StockManage);
            var approver = RequireApproval(Permission.StockManage, approvalPin, false);

            if (!_supplierPaymentDayById.TryGetValue(paymentId, out var paymentDay))
                throw new ApiException("SupplierPaymentNotFound", "Tedarikçi ödemesi bulunamadı.",
                    HttpStatusCode.NotFound);
            // Both _supplierPaymentDayById and _supplierPayments must hold the payment; an id present in only one of them is still
            // reported as not found.
            if (_supplierPayments.FindIndex(p => p.Id == paymentId) is var index && index < 0)
                throw new ApiException("SupplierPaymentNotFound", "Tedarikçi ödemesi bulunamadı.",
                    HttpStatusCode.NotFound);
            if (_supplierPaymentCorrections.Contains(paymentId))
                throw new ApiException("SupplierPaymentAlreadyReversed", "Tedarikçi ödemesi zaten ters çevrilmiş.",
                    HttpStatusCode.Conflict);
            // The reversal date must not be earlier than the payment's recorded day; the error
            // code and text are the sale-return ones reused here.
            if (_today < paymentDay)
                throw new ApiException("ReturnBeforeSale",
                    "İade tarihi, satış tarihinden önce olamaz.",
                    HttpStatusCode.UnprocessableEntity);
            // Açık vardiya var mı kontrol et
            if (openDay is null)
                throw new ApiException("Ac\u0131kVardiyaYok",
                    "Aç\u0131k vardiya yok — önce kasa aç.",
                    HttpStatusCode.Conflict);

            var original = _supplierPayments[index];
            // The reversal is booked against the day the payment was made, not the current open
            // day, by adding the negated amount. First throws if no day in _businessDays carries that date.
            var day = _businessDays.First(d => d.Date == paymentDay);
            // The id is marked reversed before the day is updated, so a second call fails with
            // AlreadyReversed; the original _supplierPayments entry stays in place and keeps its positive
            // amount.
            _supplierPaymentCorrections.Add(paymentId);
            _ = Day(day, -original.Amount, original.Method, isTip: false, paymentAmount: -original.Amount);

            return new SupplierPaymentDto(paymentId, original.SupplierId, original.SupplierName,
                original.Amount, original.Method, original.PaidAt, original.UserName,
                original.DocumentCode, approver?.UserName);
        });
#endif

    public Task<IReadOnlyList<SupplierBalanceDto>> GetSupplierBalancesAsync(
        CancellationToken ct = default) =>
        Run<IReadOnlyList<SupplierBalanceDto>>(SupplierBalances);

    /// <summary>
    /// Debt counts only finished purchases and purchase returns that are not themselves reversals;
    /// returns reduce it.
    /// </summary>
    private List<SupplierBalanceDto> SupplierBalances()
    {
        var docs = _stockDocuments.Values
            .Where(d => d.Status == StockDocumentStatus.Posted
                && d.Type is StockDocumentType.Purchase or StockDocumentType.SupplierReturn)
            .Select(d => (d.SupplierId, d.Type, Dto: ToDto(d)))
            .ToList();

        return docs
            .Select(d => d.SupplierId)
            .Concat(_supplierPayments.Select(p => p.SupplierId))
            .Distinct()
            .Select(k =>
            {
                // Example: purchase 1000, return 200 and payment 300 give debt 800, paid 300,
                // remaining 500.
                var debt = docs.Where(d => d.SupplierId == k && d.Dto.ReversalOfId is null)
                    .Sum(d => d.Type == StockDocumentType.Purchase ? d.Dto.GrossTotal : -d.Dto.GrossTotal);
                // Paid sums every _supplierPayments entry for the supplier, including ones marked reversed in
                // _supplierPaymentCorrections.
                var paid = _supplierPayments.Where(p => p.SupplierId == k).Sum(p => p.Amount);
                // The null supplier key groups retail or one-off documents and payments under a
                // single row.
                return new SupplierBalanceDto(k, k is Guid id && _suppliers.TryGetValue(id, out var s)
                    ? s.Item1.Name : "Perakende/tek sefer", debt, paid, debt - paid);
            })
            .Where(b => b.Debt != 0 || b.Paid != 0)
            .OrderByDescending(b => b.Remaining)
            .ToList();
    }

    // ---------- stok — bir ürünün depo kırılımıyla birleşik stoğu ----------

    private StockLevelDto ToLevel(DemoStockItem i, Guid? warehouseId)
    {
        // O depodaki (ya da tüm firmadaki) HAM stok TÜM hareketlerden türetilir (movement-ledger).
        var warehouses = _stockMovements
            .Where(m => m.ItemId == i.ItemId && (warehouseId is null || m.WarehouseId == warehouseId))
            .GroupBy(m => m.WarehouseId)
            .Select(g => new StockWarehouseLevelDto(g.Key,
                _warehouses.GetValueOrDefault(g.Key)?.Name ?? "—",
                Round(g.Sum(m => m.Qty))))
            .Where(r => r.Quantity != 0)
            .OrderBy(r => r.WarehouseName)
            .ToList();
        // The total is the sum over warehouses with a nonzero quantity; a filtered warehouse
        // yields only its own stock.
        var total = Round(warehouses.Sum(r => r.Quantity));
        return new StockLevelDto(i.ItemId, i.Name, i.Sku, i.Group, i.Kind, i.Unit,
            total, i.AverageCost, Money.Round(total * i.AverageCost), i.Threshold,
            LevelStatus(total, i.Threshold), warehouses);
    }

    public Task<StockLevelsDto> GetStockLevelsAsync(Guid? warehouseId = null, string? search = null,
        string? group = null, bool onlyCritical = false, CancellationToken ct = default) =>
        Run(() =>
        {
            // Salt-okunur stok görünümü — menü okuma ya da stok görme yetkisi yeter.
            RequireAny(Permission.OrderCreate, Permission.StockView);
            // Search matches part of the name, ignoring case, or the exact SKU; the critical
            // filter runs after levels are built, on the movement-based totals.
            var rows = _stockItems.Values
                .Where(i => i.IsActive && (string.IsNullOrWhiteSpace(search)
                    || i.Name.Contains(search.Trim(), StringComparison.CurrentCultureIgnoreCase)
                    || i.Sku == search.Trim())
                         && (string.IsNullOrWhiteSpace(group) || i.Group == group.Trim()))
                .OrderBy(i => i.Group).ThenBy(i => i.Name, StringComparer.CurrentCulture)
                .Select(i => ToLevel(i, warehouseId))
                .Where(l => !onlyCritical || l.Status != StockLevelStatus.Ok)
                .ToList();
            // Değer = listelenen satırların değer toplamı (her satır qty × AverageCost).
            return new StockLevelsDto(DateTimeOffset.Now, warehouseId,
                Money.Round(rows.Sum(l => l.Value)), rows);
        });

#if false // GetStockAlertsAsync: the copy built is DemoPosApi.CatalogMenu.cs
    public Task<StockAlertsDto> GetStockAlertsAsync(int days = 7, CancellationToken ct = default) =>
        Run(() =>
        {
            Check(Permission.ViewReports);
            var items = ConsumptionItems(_today, days);
            var orders = openOrders.Values.Select(ToDto).ToList();
            var preparationItems = ConsumptionItems(_today, days,
                orders.Where(o => o.Status is OrderStatus.InKitchen or OrderStatus.Ready));
            var warnings = new List<StockAlertWarningDto>();
            // This count uses the item's Qty field, not the movement totals that the stock levels
            // use.
            var criticalStockCount = _stockItems.Values.Count(i => i.IsActive && i.Qty <= i.Threshold);

            foreach (var item in items)
            {
                var stock = _stockItems.GetValueOrDefault(item.CardItemId);
                if (stock is null)
                    continue;
                // A warning is raised only when the period's consumption would drive stock below
                // zero; items with no stock record are skipped.
                var remaining = Round(stock.Qty - item.Quantity);
                if (remaining < 0)
                    warnings.Add(new StockAlertWarningDto(item.CardItemId, item.CardItemName,
                        stock.Unit, item.Quantity, stock.Qty, remaining, item.By));
            }

            return new StockAlertsDto(DateTimeOffset.Now, _today, criticalStockCount,
                openOrders.Values.Count(IsOpenConsumptionOrder),
                items.Sum(i => i.Quantity),
                [.. warnings.OrderBy(w => w.CardItemName, StringComparer.CurrentCulture)],
                preparationItems);
        });
#endif

    private StockMovementDto ToDto(DemoMov m)
    {
        var i = _stockItems.GetValueOrDefault(m.ItemId);
        // The movement number is its place in the ledger; a replayed (reversing) movement is marked.
        return new StockMovementDto(m.Key, m.Id, m.Type, m.ItemId, i?.Name ?? "—",
            i?.Unit ?? StockUnit.Piece,
            m.WarehouseId, _warehouses.GetValueOrDefault(m.WarehouseId)?.Name ?? "—",
            m.Qty, m.Cost, Round(m.Qty * m.Cost), m.At, m.BusinessDate,
            m.DocumentId, m.DocumentNo, m.OrderId, m.SourceLineId, i?.ProductId,
            m.IsAdjustment, m.Note, m.UserName);
    }
}
