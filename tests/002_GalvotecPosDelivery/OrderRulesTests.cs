using Galvotec.Pos.Delivery.Model;
using Galvotec.Pos.Delivery.Pos;
using Galvotec.Pos.Delivery.Rules;
using Galvotec.Pos.Delivery.State;

namespace Galvotec.Tests.Delivery;

public class OrderRulesTests
{
    private static readonly DateTimeOffset Now = new(2025, 3, 10, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void State_machine_walks_a_channel_courier_order_to_delivery_and_records_history()
    {
        var order = new DeliveryOrder { Fulfillment = FulfillmentType.ChannelCourier };
        Assert.Equal(DeliveryOrderStatus.Received, order.Status);

        foreach (var to in new[] { DeliveryOrderStatus.Accepted, DeliveryOrderStatus.Preparing, DeliveryOrderStatus.Ready, DeliveryOrderStatus.HandedToCourier })
            Assert.True(DeliveryOrderStateMachine.Apply(order, to, StatusSource.Pos, Now).Succeeded);
        Assert.True(DeliveryOrderStateMachine.Apply(order, DeliveryOrderStatus.Delivered, StatusSource.Channel, Now).Succeeded);

        Assert.Equal(DeliveryOrderStatus.Delivered, order.Status);
        Assert.Equal(5, order.History.Count);
        Assert.Equal((DeliveryOrderStatus.HandedToCourier, DeliveryOrderStatus.Delivered, StatusSource.Channel),
            (order.History[^1].From, order.History[^1].To, order.History[^1].Source));
        Assert.True(DeliveryOrderStateMachine.Apply(order, DeliveryOrderStatus.Delivered, StatusSource.Channel, Now).NoOp);
    }

    [Fact]
    public void State_machine_refuses_moves_the_rules_forbid_and_leaves_the_order_untouched()
    {
        TransitionResult Check(DeliveryOrderStatus from, DeliveryOrderStatus to, FulfillmentType f, StatusSource s)
            => DeliveryOrderStateMachine.Check(from, to, f, s);

        Assert.False(Check(DeliveryOrderStatus.Received, DeliveryOrderStatus.Ready, FulfillmentType.RestaurantCourier, StatusSource.Pos).Succeeded);
        Assert.False(Check(DeliveryOrderStatus.Ready, DeliveryOrderStatus.OnTheWay, FulfillmentType.ChannelCourier, StatusSource.Pos).Succeeded);
        Assert.False(Check(DeliveryOrderStatus.Ready, DeliveryOrderStatus.HandedToCourier, FulfillmentType.RestaurantCourier, StatusSource.Pos).Succeeded);
        Assert.False(Check(DeliveryOrderStatus.HandedToCourier, DeliveryOrderStatus.Delivered, FulfillmentType.ChannelCourier, StatusSource.Pos).Succeeded);
        Assert.False(Check(DeliveryOrderStatus.HandedToCourier, DeliveryOrderStatus.Cancelled, FulfillmentType.ChannelCourier, StatusSource.Pos).Succeeded);
        Assert.True(Check(DeliveryOrderStatus.HandedToCourier, DeliveryOrderStatus.Cancelled, FulfillmentType.ChannelCourier, StatusSource.Channel).Succeeded);
        Assert.False(Check(DeliveryOrderStatus.Received, DeliveryOrderStatus.Rejected, FulfillmentType.ChannelCourier, StatusSource.Channel).Succeeded);
        Assert.False(Check(DeliveryOrderStatus.Cancelled, DeliveryOrderStatus.Accepted, FulfillmentType.ChannelCourier, StatusSource.Channel).Succeeded);

        var order = new DeliveryOrder { Status = DeliveryOrderStatus.Delivered };
        var refused = DeliveryOrderStateMachine.Apply(order, DeliveryOrderStatus.Cancelled, StatusSource.Pos, Now);
        Assert.False(refused.Succeeded);
        Assert.NotNull(refused.Error);
        Assert.Empty(order.History);
    }

    private static DeliveryOrder NewOrder(int lines = 3) => new()
    {
        Channel = DeliveryChannelKind.GetirYemek,
        Payment = new DeliveryPayment { Kind = PaymentKind.OnlinePaid },
        Totals = new DeliveryTotals { Total = 300m },
        AcceptBy = Now.AddMinutes(5),
        Lines = Enumerable.Range(0, lines).Select(i => new DeliveryOrderLine { PosProductCode = "P" + i }).ToList(),
    };

    [Fact]
    public void Auto_accept_takes_a_clean_new_order_with_preparation_time_by_line_count()
    {
        var policy = new AutoAcceptPolicy { Enabled = true };
        var decision = policy.Evaluate(NewOrder(lines: 6), new AutoAcceptContext(true, 2, new TimeOnly(12, 0), Now));
        Assert.True(decision.ShouldAutoAccept, string.Join(" | ", decision.Reasons));
        Assert.Equal(30, decision.PreparationMinutes);
        Assert.Equal(60, policy.Evaluate(NewOrder(lines: 25), new AutoAcceptContext(true, 2, new TimeOnly(12, 0), Now)).PreparationMinutes);
    }

    [Fact]
    public void Auto_accept_collects_every_reason_an_order_must_wait_for_staff()
    {
        var policy = new AutoAcceptPolicy
        {
            Enabled = true,
            ActiveFrom = new TimeOnly(22, 0),
            ActiveTo = new TimeOnly(2, 0),
            Channels = [DeliveryChannelKind.GetirYemek],
        };
        var order = NewOrder();
        order.Status = DeliveryOrderStatus.Accepted;
        order.Payment.Unrecognized = true;
        order.Lines[0].PosProductCode = null;
        order.AcceptBy = Now;
        var outside = new ZoneCheckResult(false, null, false, 0m, 0m);

        var decision = policy.Evaluate(order, new AutoAcceptContext(true, 15, new TimeOnly(12, 0), Now, outside));

        Assert.False(decision.ShouldAutoAccept);
        Assert.Equal(7, decision.Reasons.Count); // durum, eşleşme, ödeme, yoğunluk, bölge, saat, süre
        Assert.True(policy.Evaluate(NewOrder(), new AutoAcceptContext(true, 0, new TimeOnly(1, 0), Now)).ShouldAutoAccept);
        var inZoneShort = new ZoneCheckResult(true, null, false, 29.5m, 0m);
        Assert.Contains(policy.Evaluate(NewOrder(), new AutoAcceptContext(true, 0, new TimeOnly(23, 0), Now, inZoneShort)).Reasons,
            r => r.Contains("29.50") || r.Contains("29,50"));
    }
}
