namespace Galvotec.Pos.Core.Inventory;

/// <summary>
/// Bir BAĞLI işlem satırı için üretilecek hareketleri hesaplar. Tam fonksiyonel: G/Ç yok,
/// sonuç yalnız parametrelere bağlıdır.
/// </summary>
/// <remarks>
/// Düzeltme bacağı : yayımlanmış net'in TAM TERSİ — miktar ve değer toplamı sıfırlanır (ters yazma).
/// Düşüm bacağı    : hareket güncel maliyetten (<c>AverageCost</c>) değerlendirilir.
/// </remarks>
public static class StockConsumptionPlanner
{
    public const string CorrectionReason = "Düşüm düzeltmesi";
    public const string VoidWasteReason = "Mutfağa gitmiş iptal";

    public static IReadOnlyList<StockMovement> Plan(
        ConsumptionLineInput line,
        IEnumerable<PostedNet> posted,
        IEnumerable<Recipe> productRecipes,
        IEnumerable<ModifierStockEffect> modifierEffects,
        IReadOnlyDictionary<Guid, StockItem> items,
        WarehouseResolver warehouses,
        DateTimeOffset now,
        Guid? userId,
        string? userName)
    {
        // Corrections always come first, so stock is reversed even when the deduction leg is
        // skipped below.
        var result = new List<StockMovement>();

        // 1) Düzeltme bacağı — yayımlanmış her net hareketin tersi.
        foreach (var net in posted)
        {
            // A fully zero net has nothing to reverse, so no empty correction row is emitted.
            if (net.Quantity == 0m && net.Value == 0m)
            {
                continue;
            }

            // Unit cost uses the absolute ratio so the constructor always gets a non-negative
            // cost; a zero-quantity net with nonzero value gets 0 and relies on the override
            // below.
            var unitCost = net.Quantity == 0m ? 0m : Math.Abs(net.Value / net.Quantity);
            var correction = new StockMovement(
                    net.Type,
                    net.StockItemId,
                    net.WarehouseId,
                    -net.Quantity,
                    unitCost,
                    now,
                    line.BusinessDate,
                    userId,
                    userName)
                .ForOrderLine(line.OrderId, line.OrderLineId, line.ProductId)
                .WithReason(CorrectionReason, isReversal: true);
            // Writing -Value directly makes the correction cancel the posted value exactly, e.g.
            // quantity -3 valued -10.00 gives +3 at 3.3333 per unit but total +10.00, not 9.9999.
            correction.OverrideTotalCost(-net.Value);
            result.Add(correction);
        }

        // 2) Düşüm bacağı — yalnız ürün/portion/modifier tüketimi.
        if (line.Kind == ConsumptionKind.None || line.Quantity <= 0m || warehouses.IsEmpty)
        {
            // Kind None, non-positive quantity or no active warehouse returns only the
            // corrections.
            return result;
        }

        var perUnit = RecipeCalculator.PerUnit(
            productRecipes, line.PortionId, line.ModifierIds, modifierEffects, items);
        var type = StockConsumptionRules.MovementType(line.Kind);
        // Only void waste carries a reason; other deductions get none and cannot override it.
        var reason = line.Kind == ConsumptionKind.VoidWaste ? VoidWasteReason : null;

        foreach (var requirement in RecipeCalculator.ForQuantity(perUnit, line.Quantity))
        {
            // Every requirement's stock item must be in items; a missing id throws here.
            var item = items[requirement.StockItemId];
            var warehouseId = warehouses.Resolve(line.KitchenStation, item);
            if (warehouseId is null)
            {
                continue; // depo çözülemedi — hareket atlanır.
            }

            // Değerleme: şu anki ortalama maliyet.
            result.Add(new StockMovement(
                    type,
                    item.Id,
                    warehouseId.Value,
                    -requirement.Quantity,
                    item.AverageCost,
                    now,
                    line.BusinessDate,
                    userId,
                    userName)
                .ForOrderLine(line.OrderId, line.OrderLineId, line.ProductId)
                .WithReason(reason, isReversal: false));
        }

        return result;
    }
}
