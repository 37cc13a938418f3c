using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Purchasing;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Core.Inventory.Forecast;
using Galvotec.Pos.Core.Orders;

namespace Galvotec.Tests.Core;

public sealed class InventoryTests
{
    private static readonly DateOnly AsOf = new(2026, 3, 2);

    private static ForecastInput Steady(decimal onHand, decimal? spike = null) => new()
    {
        AsOf = AsOf,
        Daily = Enumerable.Range(1, 60)
            .Select(k => new DailyConsumption(AsOf.AddDays(-k), spike is not { } s ? 10m : k == 3 ? s : 9m + k % 3, 0m, 0m))
            .ToList(),
        OnHand = onHand,
        Pack = new PackSize(1m, "kg"),
        Unit = StockUnit.Kilogram,
    };

    [Fact]
    public void Forecast_levels_steady_demand_and_suggests_only_what_stock_does_not_cover()
    {
        var empty = PurchaseForecaster.Forecast(Steady(onHand: 0m));
        Assert.Equal(10m, empty.Demand.DailyLevel);
        Assert.True(empty.Suggestion.SuggestedQuantity >= empty.Suggestion.Need);

        var stocked = PurchaseForecaster.Forecast(Steady(onHand: 1000m));
        Assert.Equal(0m, stocked.Suggestion.SuggestedQuantity);
    }

    [Fact]
    public void Forecast_clips_a_one_day_spike_instead_of_raising_the_level()
    {
        var result = PurchaseForecaster.Forecast(Steady(onHand: 0m, spike: 500m));
        Assert.Equal(1, result.Demand.ClippedDays);
        Assert.Contains(ForecastNote.OutliersClipped, result.Suggestion.Notes);
        Assert.True(result.Demand.DailyLevel < 15m);
    }

    [Fact]
    public void Consumption_rules_follow_the_order_line_from_sale_to_comp_and_void_waste()
    {
        var ctx = OrderKit.Ctx();
        var order = OrderKit.Open(ctx);
        var unsent = order.AddLine(OrderKit.Draft("Döner", 90m, 2), ctx);
        Assert.Equal((ConsumptionKind.None, 0m), StockConsumptionRules.Desired(unsent, order.Status));
        Assert.Equal((ConsumptionKind.Sale, 2m), StockConsumptionRules.Desired(unsent, OrderStatus.Closed));

        order.SendToKitchen(ctx);
        order.CompLine(unsent.Id, "İkram", ctx);
        Assert.Equal((ConsumptionKind.Comp, 2m), StockConsumptionRules.Desired(unsent, order.Status));

        order.VoidLine(unsent.Id, "Yere düştü", ctx);
        Assert.Equal((ConsumptionKind.VoidWaste, 2m), StockConsumptionRules.Desired(unsent, order.Status));
        Assert.Equal(StockMovementType.VoidWaste, StockConsumptionRules.MovementType(ConsumptionKind.VoidWaste));
        Assert.Throws<ArgumentOutOfRangeException>(() => StockConsumptionRules.MovementType(ConsumptionKind.None));
    }

    [Fact]
    public void Planner_reverses_posted_consumption_exactly_and_checks_units()
    {
        var line = new ConsumptionLineInput(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), null, [], null, AsOf,
            ConsumptionKind.None, 0m);
        var posted = new PostedNet(Guid.NewGuid(), Guid.NewGuid(), StockMovementType.Sale, -3m, -10m);

        var plan = StockConsumptionPlanner.Plan(line, [posted], [], [], new Dictionary<Guid, StockItem>(),
            new WarehouseResolver([]), DateTimeOffset.UnixEpoch, null, "Sistem");

        var correction = Assert.Single(plan);
        Assert.Equal(3m, correction.Quantity);
        Assert.Equal(10m, correction.TotalCost);
        Assert.True(correction.IsReversal);

        Assert.True(StockMath.TryConvert(2.5m, StockUnit.Kilogram, StockUnit.Gram, out var grams));
        Assert.Equal(2500m, grams);
        Assert.False(StockMath.TryConvert(1m, StockUnit.Liter, StockUnit.Gram, out _));
    }
}
