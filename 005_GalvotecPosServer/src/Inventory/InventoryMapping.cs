/*
 * Converts inventory domain entities and enums into contract DTOs, mostly as extension methods.
 * Enum pairs are converted by plain casts, so the core and contract enums must keep the same
 * numeric values. The caller passes in any data an entity does not carry, such as on-hand
 * quantity, warehouse names, stock items by id or the product. Missing lookups fall back to "?",
 * Piece or zero cost instead of throwing. Derived figures, such as the cost of a count difference
 * and recipe gross quantities and costs, are computed here with StockMath and MoneyMath rounding.
 */
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Server.Services;
using StockUnit = Galvotec.Pos.Contracts.Inventory.StockUnit;
using WasteReason = Galvotec.Pos.Contracts.Inventory.WasteReason;
using StockDocumentType = Galvotec.Pos.Core.Inventory.StockDocumentType;

namespace Galvotec.Pos.Server.Inventory;

/// <summary>
/// Envanter varlıklarını ve enum'larını sözleşmedeki karşılıklarına eşler.
/// </summary>
public static class InventoryMapping
{
    /// <summary>
    /// A C# enum cast does not validate, so a core value with no contract counterpart passes
    /// through as an unnamed number.
    /// </summary>
    public static StockUnit ToDto(this Core.Inventory.StockUnit u) => (StockUnit)u;
    /// <summary>
    /// The nullable overloads keep null as null rather than mapping it to a default unit.
    /// </summary>
    public static StockUnit? ToDto(this Core.Inventory.StockUnit? u) => u is null ? null : (StockUnit)u;
    public static Core.Inventory.StockUnit ToCore(this StockUnit u) => (Core.Inventory.StockUnit)u;
    public static Core.Inventory.StockUnit? ToCore(this StockUnit? u) => u is null ? null : (Core.Inventory.StockUnit)u;

    /// <summary>
    /// The caller supplies onHand. StockMath.Qty rounds it only for display, while the status is
    /// computed from the raw onHand against MinQuantity. Conversions are sorted by name so the list
    /// order is stable between calls.
    /// </summary>
    public static StockItemDto ToDto(this StockItem i, decimal onHand, string? linkedProductName = null) => new(
        i.Id, i.Name, i.Code, i.Barcode, i.Group, (Contracts.Inventory.StockItemKind)i.Kind, i.Unit.ToDto(), i.MinQuantity, i.TracksExpiry, i.DefaultWarehouseId,
        i.AverageCost, i.LastPurchaseCost, i.IsActive,
        i.Conversions.OrderBy(c => c.Name).Select(c => new StockItemConversionDto(c.Id, c.Name, c.Factor)).ToList(),
        StockMath.Qty(onHand), InventoryAnalytics.Status(onHand, i.MinQuantity), i.LinkedProductId, linkedProductName, i.DefaultPurchaseConversionId);

    /// <summary>
    /// Kind is cast straight to the contract enum, like the other enums in this class.
    /// </summary>
    public static WarehouseDto ToDto(this Core.Inventory.Warehouse w) => new(w.Id, w.Name, (Contracts.Inventory.WarehouseKind)w.Kind, w.KitchenStation, w.IsDefault, w.SortOrder, w.IsActive);

    /// <summary>
    /// The phone goes through Mapping.MaskPhone, so the DTO never carries the stored number as is.
    /// </summary>
    public static SupplierDto ToDto(this Supplier s) => new(s.Id, s.Name, s.TaxNumber, Mapping.MaskPhone(s.Phone), s.Note, s.IsActive);

    /// <summary>Hareket satırında gösterilecek birim etiketi: dönüşüm varsa onun adı, yoksa birimin sembolü.</summary>
    public static string UnitLabel(StockItem? item, Core.Inventory.StockUnit? unit, Guid? conversionId)
    {
        // The conversion name is used only when an id is given and a non-null item owns a
        // conversion with that id. Otherwise the symbol falls back from the explicit unit to the
        // item's unit, then to Piece. For example, a conversionId with a null item yields the
        // symbol of unit.
        if (conversionId is { } cid && item?.Conversions.FirstOrDefault(c => c.Id == cid) is { } c)
            return c.Name;
        return StockMath.Symbol(unit ?? item?.Unit ?? Core.Inventory.StockUnit.Piece);
    }

    /// <summary>Belge satırı; sayım belgesinde fark ve farkın maliyeti <c>averageCost</c> ile hesaplanır.</summary>
    public static StockDocumentLineDto ToDto(this StockDocumentLine l, StockDocumentType type, Core.Inventory.StockUnit stockUnit, decimal averageCost)
    {
        // Only Count documents get a difference; for every other type both the difference and its
        // cost stay null. For example, a difference of -2 with averageCost 12.50 gives a cost of
        // -25.00 after MoneyMath.Round.
        decimal? diff = type == StockDocumentType.Count ? StockMath.Qty(l.Difference) : null;
        return new StockDocumentLineDto(l.Id, l.LineNo, l.StockItemId, l.StockItemName, l.EnteredQuantity, l.UnitLabel, l.Quantity, stockUnit.ToDto(),
            l.UnitPrice, l.VatRate, l.NetAmount, l.VatAmount, l.UnitCost, l.ExpiryDate, l.LotNo, l.SystemQuantity, l.CountedQuantity, diff,
            diff is { } df ? MoneyMath.Round(df * averageCost) : null);
    }

    /// <summary>Belge detayı; kalem maliyeti güncel ortalamadan, satır sırasıyla gelir.</summary>
    public static StockDocumentDto ToDto(this StockDocument d,
        IReadOnlyDictionary<Guid, string> warehouseNames, IReadOnlyDictionary<Guid, StockItem> items)
        => new(d.Id, d.Code, (Contracts.Inventory.StockDocumentType)d.Type, d.No, (Contracts.Inventory.StockDocumentStatus)d.Status, d.BusinessDate, d.CreatedAt, d.CreatedByName,
            d.WarehouseId, warehouseNames.GetValueOrDefault(d.WarehouseId), d.TargetWarehouseId,
            d.TargetWarehouseId is { } tw ? warehouseNames.GetValueOrDefault(tw) : null, d.SupplierId, d.SupplierName,
            d.InvoiceNo, d.InvoiceDate, d.CounterpartyBranchCode, d.ExternalReference, d.WasteReason is { } wr ? (WasteReason)wr : null, d.Note,
            d.ApprovedByName, d.ApprovedAt, d.ReversalOfId, d.ReversedById, d.ReverseReason,
            d.NetTotal, d.VatTotal, d.GrossTotal, MoneyMath.Round(d.CostTotal),
            d.Lines.OrderBy(l => l.LineNo).Select(l =>
            {
                // If the item is not in the dictionary, item stays null, so the line shows Piece
                // and its difference cost becomes zero.
                items.TryGetValue(l.StockItemId, out var item);
                return l.ToDto(d.Type, item?.Unit ?? Core.Inventory.StockUnit.Piece, item?.AverageCost ?? 0);
            }).ToList());

    /// <summary>
    /// The summary resolves only the source warehouse name and reports the line count instead of
    /// the lines.
    /// </summary>
    public static StockDocumentSummaryDto ToSummary(this StockDocument d, IReadOnlyDictionary<Guid, string> warehouseNames)
        => new(d.Id, d.Code, (Contracts.Inventory.StockDocumentType)d.Type, d.No, (Contracts.Inventory.StockDocumentStatus)d.Status, d.BusinessDate, d.CreatedAt, d.CreatedByName,
            warehouseNames.GetValueOrDefault(d.WarehouseId), d.SupplierName, d.InvoiceNo,
            d.Lines.Count, d.GrossTotal, MoneyMath.Round(d.CostTotal));

    /// <summary>Modifier stok etkisi satırı; ad ve birim etiketi çağıran tarafından çözülür.</summary>
    public static ModifierStockEffectDto ToDto(this ModifierStockEffect e, string modifierName, string stockItemName, string unitLabel)
        => new(e.Id, e.ModifierId, modifierName, e.StockItemId, stockItemName, e.Quantity, e.Unit.ToDto(), e.ConversionId, unitLabel);

    /// <summary>
    /// Reçete ve satırları; satır maliyeti fire dahil brüt stok miktarı × ortalama maliyettir.
    /// Kalemi bulunamayan ya da birimi artık çevrilemeyen satır sıfır miktar ve maliyetle görünür.
    /// </summary>
    public static RecipeDto ToDto(this Recipe r, Core.Menu.Product? product, IReadOnlyDictionary<Guid, StockItem> items)
    {
        // Lines are emitted in SortOrder, not in their stored order.
        var lines = r.Lines.OrderBy(l => l.SortOrder).Select(l =>
        {
            items.TryGetValue(l.StockItemId, out var item);
            decimal gross = 0m;
            if (item is not null)
            {
                // The entered quantity is converted into the item's stock unit, using the
                // conversion if one is set, then grossed up for WastePercent. A DomainException
                // from that step, such as a unit that can no longer be converted, sets gross to
                // zero instead of failing the whole recipe.
                try { gross = StockMath.Qty(StockMath.GrossForWaste(item.ToStockQuantity(l.Quantity, l.Unit, l.ConversionId), l.WastePercent)); }
                catch (DomainException) { gross = 0m; }
            }
            // Line cost is gross times the item's average cost, rounded with StockMath.Value. A
            // missing item gives the name "?", zero gross and zero cost.
            return new RecipeLineDto(l.StockItemId, item?.Name ?? "?", l.Quantity, l.Unit.ToDto(), l.ConversionId,
                UnitLabel(item, l.Unit, l.ConversionId), l.WastePercent, gross,
                (item?.Unit ?? Core.Inventory.StockUnit.Piece).ToDto(), StockMath.Value(gross * (item?.AverageCost ?? 0m)));
        }).ToList();
        // The total sums the already rounded line costs and rounds again. The portion name is
        // looked up only when both a portion id and the product are present; otherwise it is null.
        return new RecipeDto(r.Id, r.ProductId, product?.Name ?? "?", r.PortionId,
            r.PortionId is { } pid ? product?.Portions.FirstOrDefault(p => p.Id == pid)?.Name : null,
            r.ScaleOfBase, r.Note ?? string.Empty, r.IsActive, lines, StockMath.Value(lines.Sum(l => l.Cost)));
    }

    /// <summary>Defter satırı; kalem, depo ve belge kodu çağıran tarafından toplu çözülür.</summary>
    public static StockMovementDto ToDto(this StockMovement m, StockItem? item, string? warehouseName, string? documentCode)
        => new(m.Id, m.Sequence, (Contracts.Inventory.StockMovementType)m.Type, m.StockItemId, item?.Name ?? "?",
            (item?.Unit ?? Core.Inventory.StockUnit.Piece).ToDto(), m.WarehouseId, warehouseName ?? "?",
            m.Quantity, m.UnitCost, m.TotalCost, m.OccurredAt, m.BusinessDate, m.DocumentId, documentCode,
            m.OrderId, m.OrderLineId, m.ProductId, m.IsReversal, m.Reason, m.UserName);
}
