using Galvotec.Pos.Contracts;
#nullable enable
using System.Net;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Users;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services.Api;
using Recipe = Galvotec.Pos.Desktop.Services.Demo.DemoPosApi.RecipeState;
using StockDoc = Galvotec.Pos.Desktop.Services.Demo.DemoPosApi.DemoStockDocument;
using StockDocLine = Galvotec.Pos.Desktop.Services.Demo.DemoPosApi.DemoStockDocumentLine;

namespace Galvotec.Pos.Desktop.Services.Demo;

public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    #region Reçeteler ve modifiye stok etkileri
    public Task<IReadOnlyList<RecipeDto>> GetRecipesAsync(Guid? productId = null, CancellationToken ct = default)
        => Run(() =>
        {
            RequirePerm(Permission.StockView);
            var q = _recipes.Values.Where(r => productId == null || r.ProductId == productId);
            return (IReadOnlyList<RecipeDto>)q.Select(ToRecipeDto).OrderBy(r => r.ProductName, StringComparer.CurrentCulture).ThenBy(r => r.PortionName).ToList();
        });

    public Task<RecipeDto> GetRecipeAsync(Guid id, CancellationToken ct = default)
        => Run(() =>
        {
            RequirePerm(Permission.StockView);
            return _recipes.TryGetValue(id, out var r)
                   ? ToRecipeDto(r)
                   : throw new ApiException(Str.NotFound, Str.RecipeNotFound, HttpStatusCode.NotFound);
        });

    public Task<RecipeDto> SaveRecipeAsync(RecipeRequest r, CancellationToken ct = default)
        => Run(() =>
        {
            RequirePerm(Permission.StockManage, admin: true);
            var product = _products.GetValueOrDefault(r.ProductId)
                          ?? throw new ApiException(Str.NotFound, Str.ProductNotFoundMenu, HttpStatusCode.NotFound);
            // A portion, when given, must belong to the same product.
            if (r.PortionId is { } pid && product.Portions.All(p => p.Id != pid))
                throw new ApiException(Str.ValidationError, Str.RecipePortionNotOfProduct, HttpStatusCode.UnprocessableEntity);
            // A recipe needs either lines or a scale of the base recipe.
            if (r.Lines.Count == 0 && r.ScaleOfBase == null)
                throw new ApiException(Str.ValidationError, Str.RecipeMissingBase, HttpStatusCode.UnprocessableEntity);
            // Scaling refers to the product's default recipe, so the default recipe (no portion)
            // cannot itself be scaled.
            if (r.ScaleOfBase != null && r.PortionId == null)
                throw new ApiException(Str.ValidationError, Str.RecipeBaseNotForDefault, HttpStatusCode.UnprocessableEntity);
            foreach (var rl in r.Lines)
            {
                // Every line is validated before anything is written, so a bad line leaves the
                // stored recipe untouched.
                if (!RecipeMath.IsValidWaste(rl.WastePercent))
                    throw new ApiException(Str.ValidationError, Str.StockWasteOutOfRange, HttpStatusCode.UnprocessableEntity);
                ValidateUnit(RequireStockItem(rl.StockItemId), rl.Unit, rl.ConversionId);
            }
            // There is at most one recipe per product and portion pair. Saving again overwrites
            // the existing entry, so its Id stays the same.
            var existing = _recipes.Values.FirstOrDefault(x => x.ProductId == r.ProductId && x.PortionId == r.PortionId);
            var target = existing ?? new Recipe { ProductId = r.ProductId, PortionId = r.PortionId };
            // A recipe with its own lines never keeps ScaleOfBase. Only a line-less portion recipe
            // is scaled from the base recipe.
            target.ScaleOfBase = r.Lines.Count > 0 ? null : r.ScaleOfBase;
            target.Note = As(r.Note);
            target.IsActive = r.IsActive;
            target.Lines = r.Lines.ToList();
            _recipes[target.Id] = target;
            return ToRecipeDto(target);
        });

    public Task DeleteRecipeAsync(Guid id, CancellationToken ct = default)
        => Run(() =>
        {
            RequirePerm(Permission.StockManage, admin: true);
            if (!_recipes.Remove(id))
                throw new ApiException(Str.NotFound, Str.RecipeNotFound, HttpStatusCode.NotFound);
        });

    private IEnumerable<ModifierStockEffectDto> ModEffects(Guid modId) => GetModifierStockEffects(modId);
#if false // written against another ModifierStockEffectDto; GetModifierStockEffects in DemoPosApi.DemoPromotions.cs builds the real record
    private IEnumerable<ModifierStockEffectDto> ModEffects(Guid modId)
        => _modEffects.GetValueOrDefault(modId)?.Select(l =>
        {
            // The indexer throws if a referenced stock item no longer exists.
            var it = _items[l.StockItemId];
            return new ModifierStockEffectDto(l.Id, modId, l.StockItemId, it.Name, l.Quantity, l.Unit, l.ConversionId);
        }) ?? [];
#endif

    public Task<IReadOnlyList<ModifierStockEffectDto>> GetModifierEffectsAsync(Guid? modifierId = null, CancellationToken ct = default)
        => Run(() =>
        {
            RequirePerm(Permission.StockView);
            // A null modifier returns the effects of every modifier that has any.
            var ids = modifierId is { } m ? [m] : _modEffects.Keys.ToArray();
            return (IReadOnlyList<ModifierStockEffectDto>)ids.SelectMany(ModEffects).ToList();
        });

    public Task<IReadOnlyList<ModifierStockEffectDto>> SetModifierEffectsAsync(Guid modifierId, ModifierStockEffectsRequest r, CancellationToken ct = default)
        => Run(() =>
        {
            RequirePerm(Permission.StockManage, admin: true);
            // The modifier is looked up across all modifier groups.
            if (_modGroups.Values.SelectMany(g => g.Modifiers).All(m => m.Id != modifierId))
                throw new ApiException(Str.NotFound, Str.ModifierNotFound, HttpStatusCode.NotFound);
            foreach (var e in r.Effects)
            {
                // Only zero is rejected. Negative quantities pass, so a modifier can reduce
                // consumption as well as add to it.
                if (e.Quantity == 0) throw new ApiException(Str.Validation, Str.StockModEffectZero, HttpStatusCode.BadRequest);
                ValidateUnit(RequireStockItem(e.StockItemId), e.Unit, e.ConversionId);
            }
            // An empty list removes the modifier's entry completely instead of storing an empty
            // list.
            if (r.Effects.Count == 0) _modEffects.Remove(modifierId);
            else _modEffects[modifierId] = r.Effects.ToList();
            return (IReadOnlyList<ModifierStockEffectDto>)ModEffects(modifierId).ToList();
        });
    #endregion

    #region Stok belgeleri

    private StockDocumentDto ToStockDoc(StockDoc d)
    {
        var lines = d.Lines.Select(ToStockDocLine).ToList();
        var sum = d.Lines.Sum(l => l.Total);
        var vat = d.Lines.Sum(l => l.VatAmount);
        // Corrections report the sum of signed line differences as cost, so a shortfall lowers the
        // total. Other types use base quantity times unit cost per line, rounded.
        var cost = d.Type == StockDocumentType.Variance
            ? lines.Sum(l => l.DifferenceValue ?? 0)          // düzeltmede işaratli fark
            : d.Lines.Sum(l => RoundQty(l.QuantityBase * l.UnitCost));
        // A document with ReversalOfId set is a reversal. Net, VAT, gross and cost totals are
        // negated so that it offsets the original.
        var s = d.ReversalOfId == null ? 1 : -1;
        return new StockDocumentDto(d.Id, d.Code, d.Type, d.No, d.Status,
            d.DocumentDate, d.CreatedAt, d.CreatedByUserName, d.WarehouseId, WhName(d.WarehouseId),
            d.TargetWarehouseId, WhName(d.TargetWarehouseId), d.SupplierId, d.SupplierNameSnapshot,
            d.InvoiceNo, d.InvoiceDate, d.CounterpartyBranchCode, d.ExternalReference, d.WasteReason, d.Note,
            d.ApprovedBy, d.ApprovedAt, d.ReversalOfId, d.ReversedById, d.ReversalReason,
            s * sum, s * vat, s * (sum + vat),
            Money.Round(s * cost), lines);
    }

    private StockDocumentSummaryDto ToStockDocSummary(StockDoc d)
    {
        // The summary builds the full DTO so that its totals follow the same sign and correction
        // rules.
        var x = ToStockDoc(d);
        return new StockDocumentSummaryDto(d.Id, d.Code, d.Type, d.No, d.Status,
            d.DocumentDate, d.CreatedAt, d.CreatedByUserName, x.WarehouseName, d.SupplierNameSnapshot,
            d.InvoiceNo, d.Lines.Count, x.GrossTotal, x.CostTotal);
    }

    private StockDoc NewStockDoc(StockDocumentType type, Guid whId, string? note,
        IReadOnlyList<StockDocumentLineRequest> lines, bool buyPrice, bool vat)
    {
        // A document must have at least one line. The source warehouse is checked here, and each
        // line must be stock-tracked with a positive quantity.
        if (lines.Count == 0)
            throw new ApiException(Str.ValidationError, Str.StockDocEmptyLines, HttpStatusCode.UnprocessableEntity);
        _ = RequireWarehouse(whId);
        var d = new StockDoc { Type = type, DocumentDate = _today, CreatedByUserId = CurrentUser()!.Id, CreatedByName = CurrentUser()!.Name,
            WarehouseId = whId, Note = As(note) };
        foreach (var l in lines)
        {
            var item = RequireStockItem(l.StockItemId);
            if (!item.IsStockTracked) throw new ApiException(Str.ValidationError,
                item.Name + Str.StockItemNotTracked, HttpStatusCode.UnprocessableEntity);
            if (l.Quantity <= 0) throw new ApiException(Str.Validation, Str.StockDocLineQtyPositive, HttpStatusCode.BadRequest);
            // When buyPrice is set, every line must carry a unit price. Purchase and opening
            // documents require one. Transfer, waste and return documents do not.
            if (buyPrice && l.UnitPrice == null)
                throw new ApiException(Str.Validation, item.Name + Str.StockDocLinePriceRequired, HttpStatusCode.BadRequest);
            var (f, u) = ValidateUnit(item, l.Unit, l.ConversionId);
            // Quantities are kept in the item's base unit. For example, 2 of a unit with factor 12
            // gives QuantityBase 24.
            var qty = RoundQty(l.Quantity * f);
            // The net amount uses the quantity as entered, not the base quantity. For example, 2 ×
            // 50 gives 100. A line with no price has a net amount of 0.
            var lineNet = l.UnitPrice is { } p ? Money.Round(l.Quantity * p) : 0m;
            d.Lines.Add(new StockDocLine
            {
                LineNo = d.Lines.Count + 1, StockItemId = item.Id, Quantity = l.Quantity,
                Unit = u, QuantityBase = qty, UnitPrice = l.UnitPrice,
                VatRate = vat ? l.VatRate : null,
                Total = lineNet,
                VatAmount = vat ? Money.Round(lineNet * (l.VatRate ?? 0) / 100) : 0m,
                UnitCost = l.UnitPrice is { } up ? PerBase(up / f) : item.PurchasePrice,
                ExpiryDate = item.TracksExpiry ? l.ExpiryDate : null, LotNo = As(l.LotNo),
            });
        }
        return d;
    }

    private StockDocumentDto Commit(StockDoc d)
    {
        // The status is derived from the document type when the document is committed.
        d.Status = StatusOf(d.Type);
        Number(d);
        _stockDocs[d.Id] = d;
        return ToStockDoc(d);
    }

    private void Receive(StockDoc d, StockMovementType mt, Guid whId)
    {
        foreach (var l in d.Lines)
        {
            var it = _items[l.StockItemId];
            // The item cost is updated with the incoming base quantity before the movement is
            // recorded.
            CostUpdate(it, l.QuantityBase, l.UnitCost);
            Move(mt, it, whId, l.QuantityBase, l.UnitCost, d);
        }
    }

    private void Issue(StockDoc d, StockMovementType mt, Guid whId, string? reason = null)
    {
        foreach (var l in d.Lines)
        {
            var it = _items[l.StockItemId];
            // A supplier return that has a typed price keeps the cost worked out from that price.
            // Every other issued line is re-costed at the item's current purchase price. The
            // movement itself is always valued at the purchase price, whatever this check decides.
            if (!(d.Type == StockDocumentType.SupplierReturn && l.UnitPrice != null))
                l.UnitCost = it.PurchasePrice;
            Move(mt, it, whId, -l.QuantityBase, it.PurchasePrice, d, reason);
        }
    }

    public Task<StockDocumentDto> CreatePurchaseAsync(PurchaseRequest r, IdempotencyToken? idem = null,
        CancellationToken ct = default) => Run(() => Idempotent(idem,
        Str.ScopeInvPurchase, () =>
    {
        RequirePerm(Permission.StockManage);
        var d = NewStockDoc(StockDocumentType.Purchase, r.WarehouseId, r.Note, r.Lines, true, true);
        d.SupplierId = r.SupplierId;
        // A known supplier's current name is stored as a snapshot. Otherwise the free-text name is
        // used.
        d.SupplierNameSnapshot = r.SupplierId is { } sid && _suppliers.TryGetValue(sid, out var s) ? s.Item1.Name : As(r.SupplierName);
        d.InvoiceNo = As(r.InvoiceNo);
        d.InvoiceDate = r.InvoiceDate;
        // The document is stored before any movement is written, so the movements can refer to a
        // document that already exists.
        Commit(d);
        Receive(d, StockMovementType.Purchase, r.WarehouseId);
        return ToStockDoc(d);
    }));

    public Task<StockDocumentDto> CreateOpeningAsync(OpeningStockRequest r, IdempotencyToken? idem = null,
        CancellationToken ct = default) => Run(() => Idempotent(idem,
        Str.ScopeInvOpening, () =>
    {
        RequirePerm(Permission.StockManage);
        // Opening stock is priced but carries no VAT.
        var d = NewStockDoc(StockDocumentType.Opening, r.WarehouseId, r.Note, r.Lines, true, false);
        Commit(d);
        Receive(d, StockMovementType.Opening, r.WarehouseId);
        return ToStockDoc(d);
    }));

    public Task<StockDocumentDto> CreateTransferAsync(TransferRequest r, IdempotencyToken? idem = null,
        CancellationToken ct = default) => Run(() => Idempotent(idem,
        Str.ScopeInvTransfer, () =>
    {
        RequirePerm(Permission.StockManage);
        // A transfer needs two different warehouses.
        if (r.FromWarehouseId == r.ToWarehouseId)
            throw new ApiException(Str.ValidationError, Str.StockTransferSame, HttpStatusCode.UnprocessableEntity);
        // The target warehouse is checked here. NewStockDoc checks the source warehouse.
        _ = RequireWarehouse(r.ToWarehouseId);
        var d = NewStockDoc(StockDocumentType.Transfer, r.FromWarehouseId, r.Note, r.Lines, false, false);
        d.TargetWarehouseId = r.ToWarehouseId;
        Commit(d);
        foreach (var l in d.Lines)
        {
            var it = _items[l.StockItemId];
            l.UnitCost = it.PurchasePrice;                   // her iki hareket aynı birim maliyet
            // The outgoing and incoming movements use the same base quantity with opposite signs,
            // so total stock across warehouses is unchanged.
            Move(StockMovementType.TransferOut, it, r.FromWarehouseId, -l.QuantityBase, it.PurchasePrice, d);
            Move(StockMovementType.TransferIn, it, r.ToWarehouseId, l.QuantityBase, it.PurchasePrice, d);
        }
        return ToStockDoc(d);
    }));

    public Task<StockDocumentDto> CreateWasteAsync(WasteRequest r, IdempotencyToken? idem = null,
        CancellationToken ct = default) => Run(() => Idempotent(idem,
        Str.ScopeInvWaste, () =>
    {
        RequirePerm(Permission.StockManage);
        var d = NewStockDoc(StockDocumentType.Waste, r.WarehouseId, r.Note, r.Lines, false, false);
        d.WasteReason = r.Reason;
        Commit(d);
        // The waste reason is stored on the document. Its text is also passed to each movement.
        Issue(d, StockMovementType.Waste, r.WarehouseId, StockTexts.Of(r.Reason));
        return ToStockDoc(d);
    }));

    public Task<StockDocumentDto> CreateSupplierReturnAsync(SupplierReturnRequest r, IdempotencyToken? idem = null,
        CancellationToken ct = default) => Run(() => Idempotent(idem,
        Str.ScopeInvSupplierReturn, () =>
    {
        RequirePerm(Permission.StockManage);
        var d = NewStockDoc(StockDocumentType.SupplierReturn, r.WarehouseId, r.Note, r.Lines, false, true);
        d.SupplierId = r.SupplierId;
        d.SupplierNameSnapshot = r.SupplierId is { } sid && _suppliers.TryGetValue(sid, out var s) ? s.Item1.Name : As(r.SupplierName);
        d.InvoiceNo = As(r.InvoiceNo);
        Commit(d);
        Issue(d, StockMovementType.SupplierReturn, r.WarehouseId, null);
        return ToStockDoc(d);
    }));
    #endregion
}
