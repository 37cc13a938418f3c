using System.Net;
using System.Text;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Common;
using Galvotec.Pos.Contracts.Customers;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.Loyalty;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Contracts.Settings;
using Galvotec.Pos.Contracts.Users;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services.Api;
using demoStockDocument = Galvotec.Pos.Desktop.Services.Demo.DemoPosApi.DemoStockDocument;
using demoStockItem = Galvotec.Pos.Desktop.Services.Demo.DemoPosApi.DemoStockItem;
using demoStockMovement = Galvotec.Pos.Desktop.Services.Demo.DemoPosApi.DemoMov;

namespace Galvotec.Pos.Desktop.Services.Demo;

/// <summary>
/// In-process <see cref="IPosApi"/> fake for offline demo mode.
/// </summary>
public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    private bool InventoryActive => ymv.Modules.Any(m => m.Module == LicensedModule.Inventory);

    public void EnableAllModules() => SetLicensedModules(Enum.GetValues<LicensedModule>());

    public Task<LoyaltyTransactionDto> VoidLoyaltyTransactionAsync(Guid orderId, Guid transactionId,
        LoyaltyVoidRequest r, string? approvalPin, CancellationToken ct = default) => Run(() =>
    {
        RequirePermission(Permission.TakePayment, approvalPin, true);
        // A transaction that belongs to another order is reported as not found, the same as a
        // missing one.
        if (!_loyaltyTransactions.TryGetValue(transactionId, out var tx) || tx.OrderId != orderId)
        {
            throw Err(WinText.NotFound, WinText.LoyRewNotFoundD, HttpStatusCode.NotFound);
        }
        if (tx.Status != LoyaltyTransactionStatus.Paid)
        {
            throw Err(WinText.LoyTxNotVoidable, WinText.LoyTxNotVoidableD, HttpStatusCode.UnprocessableEntity);
        }
        // The manager PIN is checked after the status check, so a transaction that cannot be
        // voided fails with 422 before any PIN mismatch is reported.
        if (r.ManagerPin != ManagerPin)
        {
            throw Err(WinText.LoyTxNotVoidable, WinText.LoyTxNoVPIN, HttpStatusCode.Forbidden);
        }
        var order = GetOrder(orderId);
        var idx = order.Payments.FindIndex(p => p.Id == tx.PaymentId);
        // The payment is voided only when it still exists on the order and is not already voided.
        // The loyalty transaction is marked voided in either case.
        var voidPayment = idx >= 0 && !order.Payments[idx].IsVoided;
        if (voidPayment)
        {
            Mutate(order);
        }
        if (voidPayment)
        {
            order.Payments[idx] = order.Payments[idx] with { IsVoided = true, VoidReason = WinText.LoyPayVoidPrefix + r.Reason };
            // Once the loyalty payment is voided, the order goes back to Open when no live payment
            // is left, and otherwise becomes PartiallyPaid.
            order.Status = order.Payments.Any(p => !p.IsVoided) ? OrderStatus.PartiallyPaid : OrderStatus.Open;
        }
        var voided = tx with { Status = LoyaltyTransactionStatus.Voided, ErrorCode = null, UpdatedAt = DateTimeOffset.Now };
        _loyaltyTransactions[transactionId] = voided;
        Save(order, WinText.LoyVoidActivity);
        return voided;
    });

    public Task<LoyaltyRewardDto> RedeemRewardAsync(LoyaltyRedeemRewardRequest r, CancellationToken ct = default) =>
        Run(() =>
        {
            RequirePermission(Permission.ViewReports, null, false);
            RequireModule(LicensedModule.Loyalty);
            var code = r.Code.Trim();
            // Only the prefix is checked, ignoring case. Any code that starts with it is accepted
            // and returned in upper case with a new id.
            if (!code.StartsWith("RWD-", StringComparison.OrdinalIgnoreCase))
            {
                throw Err(WinText.LoyRewInvalid, WinText.LoyRewInvalidD, HttpStatusCode.UnprocessableEntity);
            }
            return new LoyaltyRewardDto(Guid.NewGuid(), WinText.LoyRewCouponName, code.ToUpperInvariant(), WinText.LoyUnused, DateTimeOffset.Now);
        });

    public Task<ProductDto> UploadProductImageAsync(Guid productId, ProductImageUploadRequest r, CancellationToken ct = default) =>
        Run(() =>
        {
            RequirePermission(Permission.ManageMenu, null, false);
            var p = _products.GetValueOrDefault(productId) ?? throw Err(WinText.NotFound, WinText.ProductNotFoundD, HttpStatusCode.NotFound);
            // The image bytes are stored under the product id, and the URL is built from that same
            // id, so uploading again replaces the previous image.
            _productImages[productId] = Convert.FromBase64String(r.Base64);
            string url = WinText.ProductImageUrlPrefix + productId;
            _products[productId] = p with { ImageUrl = url };
            BumpProducts();
            return _products[productId];
        });

    public Task DeleteProductImageAsync(Guid productId, CancellationToken ct = default) => Run(() =>
    {
        RequirePermission(Permission.ManageMenu, null, false);
        var p = _products.GetValueOrDefault(productId) ?? throw Err(WinText.NotFound, WinText.ProductNotFoundD, HttpStatusCode.NotFound);
        _productImages.Remove(productId);
        _products[productId] = p with { ImageUrl = null };
        BumpProducts();
    });

    public Task<byte[]?> GetProductImageAsync(Guid productId, CancellationToken ct = default) => Run(() =>
    {
        EnsureDevice();
        // A product without a stored image returns null instead of throwing.
        return _productImages.TryGetValue(productId, out var b) ? b : null;
    });

    private void Authorize(Permission permission, string? approvalPin = null, bool requireLive = false, bool checkEnforcement = false)
    {
        RequireModule(LicensedModule.Inventory);
        // The licence state is checked only when live operation or enforcement is requested. Both
        // flags are evaluated with the non-short-circuit or.
        if (requireLive | checkEnforcement)
        {
            if (!ymv.IsOperational)
            {
                throw Err(WinText.LicenseNotOperational, WinText.LicenseNotOperationalD, HttpStatusCode.Forbidden);
            }
            if (ymv.IsRestricted)
            {
                throw Err(WinText.LicenseRestricted, WinText.LicenseRestrictedD, HttpStatusCode.Forbidden);
            }
        }
        RequirePermission(permission, approvalPin, false, false);
    }

    private void Authorize(params Permission[] permissions)
    {
        RequireModule(LicensedModule.Inventory);
        var d = EnsureDevice();
        var dev = _roles[d.DeviceId];
        // Any one of the listed permissions is enough. An empty list always denies.
        if (!permissions.Any(dev.Permissions.Contains))
        {
            throw Err(WinText.PermissionDenied, WinText.PermissionDeniedD, HttpStatusCode.Forbidden);
        }
    }

    /// <summary>
    /// Quantities are rounded to 4 decimals and costs to 6 decimals, with midpoint values rounded
    /// away from zero.
    /// </summary>
    private static decimal RoundQuantity(decimal q) => Math.Round(q, 4, MidpointRounding.AwayFromZero);
    private static decimal RoundCost(decimal c) => Math.Round(c, 6, MidpointRounding.AwayFromZero);
    private demoStockItem GetItem(Guid id) => _stockItems.GetValueOrDefault(id) ?? throw Err(WinText.NotFound, WinText.StockItemNotFoundD, HttpStatusCode.NotFound);
    private WarehouseDto Wh(Guid id)
    {
        var w = _warehouses.GetValueOrDefault(id);
        return w is { IsActive: true } ? w : throw Err(WinText.WarehouseInvalid, WinText.WarehouseInvalidD, HttpStatusCode.UnprocessableEntity);
    }
    /// <summary>
    /// This requires exactly one default warehouse to exist, because First throws when none is
    /// flagged as default.
    /// </summary>
    private Guid DefaultWarehouseId => _warehouses.Values.First(w => w.IsDefault).Id;

    private (decimal Factor, string Unit) ResolveUnit(demoStockItem item, StockUnit? unit, Guid? conversionId)
    {
        // An explicit conversion takes priority over the unit argument. A unit equal to the base
        // unit, or no unit at all, gives factor 1.
        if (conversionId is { } cid)
        {
            var c = item.Conversions.FirstOrDefault(x => x.Id == cid)
                ?? throw Err(WinText.ConversionNotFound, item.Name + WinText.ConversionNotFoundD, HttpStatusCode.UnprocessableEntity);
            return (c.Factor, c.Name);
        }
        if (unit is { } u && u != item.BaseUnit)
        {
            return Domain.StockUnits.AreCompatible(u, item.BaseUnit)
                ? (Domain.StockUnits.Convert(1m, u, item.BaseUnit), Domain.StockUnits.Label(u))
                : throw Err(WinText.UnitIncompatible, $"{item.Name}{WinText.UnitIncompatibleFrom}{Domain.StockUnits.Label(u)}{WinText.UnitIncompatibleTo}{Domain.StockUnits.Label(item.BaseUnit)}{WinText.UnitIncompatibleEnd}",
                    HttpStatusCode.UnprocessableEntity);
        }
        return (1m, Domain.StockUnits.Label(item.BaseUnit));
    }

    /// <summary>
    /// On-hand is the rounded sum of the signed movement quantities. A null warehouse sums across
    /// every warehouse.
    /// </summary>
    private decimal OnHand(Guid itemId, Guid? warehouseId = null) => RoundQuantity(_stockMovements
        .Where(m => m.ItemId == itemId && (warehouseId is null || m.WarehouseId == warehouseId)).Sum(m => m.Quantity));

    /// <summary>
    /// Zero or negative stock always counts as Out, even with no threshold. A stock level equal to
    /// the threshold counts as Low.
    /// </summary>
    private static StockLevelStatus StatusOf(decimal oh, decimal? threshold) =>
        oh <= 0m ? StockLevelStatus.Out : threshold is not null && oh <= threshold.Value ? StockLevelStatus.Low : StockLevelStatus.Ok;

    private demoStockMovement Move(StockMovementType t, demoStockItem item, Guid warehouseId, decimal qty,
        decimal unitCost, demoStockDocument? doc = null, string? reason = null, bool adj = false, Guid? transferId = null,
        Guid? orderId = null, Guid? productionId = null)
    {
        // The status is taken across all warehouses before the movement is added, so the
        // comparison below sees exactly this one movement's effect.
        var before = StatusOf(OnHand(item.Id), item.LowThreshold);
        var m = new demoStockMovement
        {
            Id = ++_lastMovementId, Type = t, ItemId = item.Id, WarehouseId = warehouseId, Quantity = RoundQuantity(qty), UnitCost = RoundCost(unitCost),
            CreatedAt = DateTimeOffset.Now, BusinessDate = _today, DocumentId = doc?.Id, DocumentCode = doc?.Code, Reason = reason, IsAdjustment = adj,
            TransferId = transferId, OrderId = orderId, ProductionId = productionId, CreatedBy = _session.User?.Name ?? WinText.NoUser,
        };
        _stockMovements.Add(m);
        var after = StatusOf(OnHand(item.Id), item.LowThreshold);
        // An alert is raised only when the status gets worse and does not end at Ok, so Ok to Low,
        // Ok to Out and Low to Out raise one, and recoveries or repeats of the same status raise
        // nothing. This depends on the enum order putting Ok below Low below Out.
        if (after is not StockLevelStatus.Ok && after != before && after > before)
        {
            _realtime?.RaiseEvent(new StockAlertRaisedEvent(item.Id, item.Name, item.Sku, item.BaseUnit, OnHand(item.Id), item.LowThreshold,
                after, before, DateTimeOffset.Now));
        }
        return m;
    }

    private void CostUpdate(demoStockItem item, decimal inQty, decimal unitCost)
    {
        var oh = OnHand(item.Id);
        // Weighted average of the stock already on hand and the incoming stock, using on-hand from
        // before this movement is recorded. Example: 10 on hand at 2.00 plus 5 in at 3.50 gives
        // (20 + 17.5) / 15 = 2.5. With nothing on hand, or a combined total of zero or less, the
        // incoming cost replaces the average.
        item.AverageCost = oh > 0m && oh + inQty > 0m ? RoundCost((oh * item.AverageCost + inQty * unitCost) / (oh + inQty)) : RoundCost(unitCost);
        item.LastCost = RoundCost(unitCost);
    }

    private StockItemDto ItemDto(demoStockItem item)
    {
        var oh = OnHand(item.Id);
        return new StockItemDto(item.Id, item.Name, item.Sku, item.Barcode, item.Category, item.Kind, item.BaseUnit, item.LowThreshold, item.TracksExpiry,
            item.DefaultWarehouseId, item.AverageCost, item.LastCost, item.IsActive, [.. item.Conversions], oh, StatusOf(oh, item.LowThreshold),
            item.ProductId, item.ProductId is { } productId ? _products.GetValueOrDefault(productId)?.Name : null, item.DefaultPurchaseConversionId);
    }

    /// <summary>
    /// Numbers count up separately for each document type, starting at 1 for the first document of
    /// a type.
    /// </summary>
    private int DocNo(StockDocumentType t) => _documentNumbers[t] = _documentNumbers.GetValueOrDefault(t) + 1;
}
