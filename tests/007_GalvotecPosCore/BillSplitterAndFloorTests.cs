using Galvotec.Pos.Contracts;
using Galvotec.Pos.Core.Floor;
using Galvotec.Pos.Core.Orders;

namespace Galvotec.Tests.Core;

public sealed class BillSplitterAndFloorTests
{
    [Fact]
    public void Split_methods_share_the_balance_by_equal_parts_guests_items_and_amounts()
    {
        var ctx = OrderKit.Ctx();
        var order = OrderKit.Open(ctx);
        var soup = order.AddLine(OrderKit.Draft("Çorba", 40m, 2, guest: 2), ctx);
        order.AddLine(OrderKit.Draft("Köfte", 60m, 1, guest: 1), ctx);
        order.AddLine(OrderKit.Draft("Su", 0.01m, 1), ctx);

        Assert.Equal(new[] { 70.01m, 70m }, BillSplitter.Equally(order, 2).Select(p => p.Amount));

        var guests = BillSplitter.ByGuests(order);
        Assert.Equal(new[] { 60m, 80m, 0.01m }, guests.Select(p => p.Amount));
        Assert.Equal(3, guests[^1].No);
        Assert.Equal(["Misafir 1", "Misafir 2", "Ortak"], guests.Select(p => p.Label));

        var items = BillSplitter.ByItems(order, [[new LineSelection(soup.Id, 1m)]]);
        Assert.Equal(40m, items[0].Amount);
        Assert.Equal(100.01m, items[1].Amount);       // the rest, as its own part

        var amounts = BillSplitter.ByAmounts(order, [30m, 50m]);
        Assert.Equal(60.01m, amounts[^1].Amount);
    }

    [Fact]
    public void Split_rejects_invalid_part_counts_overlapping_selections_and_excess_amounts()
    {
        var ctx = OrderKit.Ctx();
        var order = OrderKit.Open(ctx);
        var line = order.AddLine(OrderKit.Draft("Lahmacun", 30m, 3), ctx);

        OrderKit.Throws("split_parts_invalid", () => BillSplitter.Equally(order, 1));
        OrderKit.Throws("selection_invalid", () => BillSplitter.ByItems(order,
            [[new LineSelection(line.Id, 2m)], [new LineSelection(line.Id, 2m)]]));
        OrderKit.Throws("split_amounts_exceed", () => BillSplitter.ByAmounts(order, [50m, 50m]));
        OrderKit.Throws("amount_invalid", () => BillSplitter.ByAmounts(order, [0m]));
    }

    [Fact]
    public void Table_operations_seat_move_and_merge_keep_tables_and_orders_in_step()
    {
        var ctx = OrderKit.Ctx();
        var area = Guid.NewGuid();
        var t1 = new Table(area, "M1");
        var t2 = new Table(area, "M2");
        var order = OrderKit.Open(ctx);
        order.AddLine(OrderKit.Draft("Çay", 10m, 1), ctx);
        TableOperations.Seat(order, t1, ctx.Now);

        TableOperations.Move(order, t1, t2, ctx);
        Assert.Equal(t2.Id, order.TableId);
        Assert.Equal(TableStatus.Empty, t1.Status);
        Assert.Equal(order.Id, t2.CurrentOrderId);
        OrderKit.Throws("table_same", () => TableOperations.Move(order, t2, t2, ctx));

        var other = OrderKit.Open(ctx);
        other.AddLine(OrderKit.Draft("Kahve", 25m, 1), ctx);
        OrderKit.Throws("table_occupied", () => TableOperations.Seat(other, t2, ctx.Now));
        TableOperations.Seat(other, t1, ctx.Now);

        TableOperations.Merge(order, other, t1, ctx);
        Assert.Equal(35m, order.TotalAmount);
        Assert.Equal(OrderStatus.Cancelled, other.Status);
        Assert.Equal(order.Id, other.MergedIntoOrderId);
        Assert.Null(t1.CurrentOrderId);
        OrderKit.Throws("order_same", () => order.MergeFrom(order, ctx));
    }

    [Fact]
    public void Pre_order_saved_again_with_its_own_lines_keeps_them()
    {
        var now = OrderKit.Ctx().Now;
        var pre = new ReservationPreOrder(Guid.NewGuid(), now);
        pre.Replace(null, 30, null, [new ReservationPreOrderLine(1, Guid.NewGuid(), "Çorba", null, null, 2m, [], null, null, 40m, null, false, "MUTFAK")], 2, now);

        pre.Replace(null, 45, "Erken gelsin", pre.Lines, 2, now);

        Assert.Equal("Çorba", Assert.Single(pre.Lines).ProductName);
        Assert.Equal(45, pre.KitchenLeadMinutes);
    }
}
