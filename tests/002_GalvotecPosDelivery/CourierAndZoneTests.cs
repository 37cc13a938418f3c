using Galvotec.Pos.Delivery.Model;
using Galvotec.Pos.Delivery.Pos;

namespace Galvotec.Tests.Delivery;

public class CourierAndZoneTests
{
    private static readonly DateTimeOffset Day = new(2025, 3, 10, 0, 0, 0, TimeSpan.Zero);

    private static DeliveryOrder Ready(PaymentKind kind, decimal collect) => new()
    {
        Fulfillment = FulfillmentType.RestaurantCourier,
        Status = DeliveryOrderStatus.Ready,
        Payment = new DeliveryPayment { Kind = kind },
        Totals = new DeliveryTotals { Total = collect, CollectOnDelivery = collect },
    };

    [Fact]
    public void Courier_settlement_splits_collected_money_by_payment_kind()
    {
        var time = new ManualTime(Day.AddHours(12));
        var board = new CourierBoard(time);
        board.AddOrUpdate(new Courier { Id = "c1", Name = "Mert", MaxConcurrentOrders = 4 });
        board.StartShift("c1");
        var moved = new List<(Guid, DeliveryOrderStatus)>();
        board.StatusChangeRequested += (id, s) => moved.Add((id, s));

        var orders = new[]
        {
            Ready(PaymentKind.CashOnDelivery, 100.10m),
            Ready(PaymentKind.CardOnDelivery, 50m),
            Ready(PaymentKind.MealVoucherOnDelivery, 30m),
            Ready(PaymentKind.OnlinePaid, 80m),
        };
        foreach (var o in orders) board.Assign(o, "c1");
        board.Depart("c1");
        time.Now += TimeSpan.FromMinutes(20);
        foreach (var o in orders) board.MarkDelivered(o.Id);

        Assert.Equal(8, moved.Count);
        Assert.Equal(4, moved.Count(m => m.Item2 == DeliveryOrderStatus.Delivered));
        var row = Assert.Single(board.GetBoard());
        Assert.Equal((CourierStatus.Returning, 4, 100.10m), (row.Courier.Status, row.DeliveredToday, row.CashInHand));
        Assert.Empty(row.OpenAssignments);

        var settlement = board.Settle("c1", Day, Day.AddDays(1));
        Assert.Equal(new CourierSettlement("c1", "Mert", 4, 100.10m, 50m, 30m), settlement);
        Assert.Equal(0, board.Settle("c1", Day.AddDays(1), Day.AddDays(2)).Deliveries);
    }

    [Fact]
    public void Courier_board_refuses_invalid_assignments_and_moves()
    {
        var board = new CourierBoard(new ManualTime(Day));
        board.AddOrUpdate(new Courier { Id = "c1", Name = "Mert", MaxConcurrentOrders = 1 });
        var first = Ready(PaymentKind.OnlinePaid, 0m);

        Assert.Throws<InvalidOperationException>(() => board.Assign(first, "c1")); // vardiyada değil
        board.StartShift("c1");
        Assert.Throws<InvalidOperationException>(() => board.Assign(new DeliveryOrder { Fulfillment = FulfillmentType.ChannelCourier, Status = DeliveryOrderStatus.Ready }, "c1"));
        Assert.Throws<InvalidOperationException>(() => board.Assign(new DeliveryOrder { Fulfillment = FulfillmentType.RestaurantCourier }, "c1"));
        Assert.Throws<KeyNotFoundException>(() => board.Assign(first, "nobody"));

        board.Assign(first, "c1");
        Assert.Throws<InvalidOperationException>(() => board.Assign(first, "c1"));
        Assert.Throws<InvalidOperationException>(() => board.Assign(Ready(PaymentKind.OnlinePaid, 0m), "c1")); // paket sınırı
        Assert.Throws<InvalidOperationException>(() => board.MarkDelivered(first.Id)); // yola çıkmadı
        Assert.Throws<InvalidOperationException>(() => board.EndShift("c1"));
        board.Depart("c1");
        Assert.Throws<InvalidOperationException>(() => board.Unassign(first.Id));
        board.MarkDelivered(first.Id);
        board.EndShift("c1");
        Assert.Empty(board.GetBoard());
    }

    [Fact]
    public void Zone_resolution_prefers_lower_priority_polygon_over_radius_and_reports_minimum_shortfall()
    {
        var moda = new GeoLocation(40.9862, 29.0270);
        var square = new DeliveryZone
        {
            Name = "Moda",
            Priority = 1,
            MinimumOrderAmount = 150m,
            DeliveryFee = 15m,
            Polygon = [new(40.98, 29.02), new(40.99, 29.02), new(40.99, 29.03), new(40.98, 29.03)],
        };
        var wide = new DeliveryZone { Name = "Kadıköy", Priority = 5, Center = moda, RadiusKm = 5 };
        var closed = new DeliveryZone { Name = "Kapalı", Priority = 0, IsActive = false, Center = moda, RadiusKm = 50 };
        var resolver = new DeliveryZoneResolver([wide, closed, square]);

        Assert.Same(square, resolver.Resolve(moda));
        Assert.Same(wide, resolver.Resolve(new GeoLocation(40.9719, 29.0396)));
        Assert.Null(resolver.Resolve(new GeoLocation(41.0672, 28.9925)));
        Assert.Null(resolver.Resolve(new GeoLocation(0, 0)));

        Assert.Equal(new ZoneCheckResult(true, square, false, 29.50m, 15m), resolver.Check(moda, 120.50m));
        Assert.True(resolver.Check(moda, 200m).MeetsMinimum);
        Assert.False(resolver.Check(null, 200m).InZone);
    }

    private sealed class ManualTime(DateTimeOffset now) : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = now;
        public override DateTimeOffset GetUtcNow() => Now;
    }
}
