using Galvotec.Pos.Delivery.Menu;
using Galvotec.Pos.Delivery.Model;
using Galvotec.Pos.Delivery.Relay;
using Galvotec.Pos.Delivery.Reliability;

namespace Galvotec.Tests.Delivery;

public class OutboundReliabilityTests
{
    private static readonly DateTimeOffset T0 = new(2025, 3, 10, 10, 0, 0, TimeSpan.Zero);

    private sealed class MidRandom : Random
    {
        public override double NextDouble() => 0.5; // sapma sıfır
    }

    [Fact]
    public void Retry_policy_doubles_the_delay_per_attempt_up_to_the_cap()
    {
        var policy = RetryPolicy.Default;
        Assert.Equal(TimeSpan.FromSeconds(2), policy.GetDelay(1, new MidRandom()));
        Assert.Equal(TimeSpan.FromSeconds(8), policy.GetDelay(3, new MidRandom()));
        Assert.Equal(TimeSpan.FromMinutes(5), policy.GetDelay(40, new MidRandom()));
        Assert.Equal(TimeSpan.FromSeconds(2), policy.GetDelay(0, new MidRandom()));
        var jittered = policy.GetDelay(3);
        Assert.InRange(jittered, TimeSpan.FromSeconds(6.4), TimeSpan.FromSeconds(9.6));
    }

    private static OutboundCommand Command(OutboundCommandType type, long seq, object payload, DateTimeOffset? createdAt = null) => new()
    {
        Type = type,
        Sequence = seq,
        CreatedAt = createdAt ?? T0,
        PayloadJson = DeliveryJson.Serialize(payload),
    };

    private static RelatedCommand Related(OutboundCommandType type, long seq, OutboundCommandState state, object payload, DateTimeOffset? createdAt = null)
        => new(seq, state, DeliveryJson.Serialize(payload), type, createdAt ?? T0);

    private static List<ItemAvailabilityChange> Items(params (string Code, bool Available)[] items)
        => items.Select(i => new ItemAvailabilityChange { PosProductCode = i.Code, IsAvailable = i.Available }).ToList();

    [Fact]
    public void Item_availability_drops_items_already_sent_newer_and_takes_pending_newer_values()
    {
        var command = Command(OutboundCommandType.ItemAvailability, 1, Items(("A", false), ("B", false), ("C", false)));
        var related = new[]
        {
            Related(OutboundCommandType.ItemAvailability, 2, OutboundCommandState.Succeeded, Items(("A", true))),
            Related(OutboundCommandType.ItemAvailability, 3, OutboundCommandState.Pending, Items(("B", true))),
        };

        var result = OutboundSupersession.Resolve(command, related, T0);

        Assert.Equal(["A"], result.Dropped);
        Assert.Equal(["B"], result.Replaced);
        var sent = DeliveryJson.Deserialize<List<ItemAvailabilityChange>>(result.Command!.PayloadJson)!;
        Assert.Equal([("B", true), ("C", false)], sent.Select(c => (c.PosProductCode, c.IsAvailable)));
        Assert.Equal(command.Id, result.Command.Id);

        var allCovered = OutboundSupersession.Resolve(
            Command(OutboundCommandType.ItemAvailability, 1, Items(("A", false))), related, T0);
        Assert.Null(allCovered.Command);
    }

    [Fact]
    public void Store_close_is_shortened_by_the_wait_turns_into_open_once_expired_and_yields_to_a_sent_newer_one()
    {
        var close = Command(OutboundCommandType.StoreStatus, 1, new StoreStatusRequest { IsOpen = false, CloseForMinutes = 30 });

        var shortened = OutboundSupersession.Resolve(close, [], T0.AddMinutes(12));
        Assert.Equal(18, DeliveryJson.Deserialize<StoreStatusRequest>(shortened.Command!.PayloadJson)!.CloseForMinutes);

        var expired = OutboundSupersession.Resolve(close, [], T0.AddMinutes(31));
        Assert.True(DeliveryJson.Deserialize<StoreStatusRequest>(expired.Command!.PayloadJson)!.IsOpen);
        Assert.Equal(OutboundSupersession.ExpiredNote, expired.Note);

        var newerSent = Related(OutboundCommandType.StoreStatus, 2, OutboundCommandState.Succeeded, new StoreStatusRequest { IsOpen = true });
        var superseded = OutboundSupersession.Resolve(close, [newerSent], T0.AddMinutes(1));
        Assert.Null(superseded.Command);
        Assert.Equal(OutboundSupersession.StoreSupersededNote, superseded.Note);
    }

    [Fact]
    public void Menu_push_carries_later_availability_changes()
    {
        var menu = new MenuSnapshot
        {
            Categories = [new MenuCategory { Products = [new MenuProduct { PosProductCode = "A" }, new MenuProduct { PosProductCode = "B" }] }],
        };
        var result = OutboundSupersession.Resolve(
            Command(OutboundCommandType.MenuPush, 1, menu),
            [Related(OutboundCommandType.ItemAvailability, 2, OutboundCommandState.Pending, Items(("B", false)))],
            T0);

        Assert.Equal(["B"], result.Replaced);
        var sent = DeliveryJson.Deserialize<MenuSnapshot>(result.Command!.PayloadJson)!;
        Assert.Equal([true, false], sent.AllProducts().Select(p => p.IsAvailable));
    }

    [Fact]
    public void Dead_letter_notice_leaves_out_items_a_queued_command_will_still_send()
    {
        var dead = Command(OutboundCommandType.ItemAvailability, 5, Items(("A", false), ("B", false)));
        var others = new[] { Related(OutboundCommandType.ItemAvailability, 3, OutboundCommandState.Pending, Items(("A", false))) };

        var notice = ItemAvailabilitySupersession.ForDeadLetterNotice(dead, others);

        Assert.Equal(["A"], notice.Deferred);
        var left = DeliveryJson.Deserialize<List<ItemAvailabilityChange>>(notice.Command!.PayloadJson)!;
        Assert.Equal("B", Assert.Single(left).PosProductCode);
    }
}
