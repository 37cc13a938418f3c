using Galvotec.Pos.Core.Floor;
using Galvotec.Pos.Core.Security;

namespace Galvotec.Pos.Core.Orders;

/// <summary>
/// İki aggregate (Order + Table) arasında uygulanan operasyonlar — Application katmanının birini
/// diğerine elle dokunmasına engel olmak için Core içinde bir araya getirildi.
/// </summary>
public static class TableOperations
{
    /// <summary>Siparişi bir masaya oturtur.</summary>
    public static void Seat(Order order, Table table, DateTimeOffset now)
    {
        table.Occupy(order.Id, now);
    }

    /// <summary>Siparişi bir masadan başka bir masaya taşır; eski masa boşalır.</summary>
    public static void Move(Order order, Table? from, Table to, OpContext ctx)
    {
        // Moving onto the same table is rejected; from may be null when the order has no table.
        if (from is not null && from.Id == to.Id)
        {
            throw new DomainException("table_same");
        }

        // The target is occupied before the order changes, so a failure there leaves the order on
        // its old table.
        to.Occupy(order.Id, ctx.Now);
        order.MoveToTable(to.Id, to.Name, ctx);
        // The old table is released only if it still holds this order, never one seated there
        // since.
        if (from is not null && from.CurrentOrderId == order.Id)
        {
            from.Release();
        }
    }

    /// <summary>Kaynak siparişi hedef siparişe birleştirir; kaynak masa boşalır.</summary>
    public static void Merge(Order target, Order source, Table? sourceTable, OpContext ctx)
    {
        target.MergeFrom(source, ctx);
        // The source table is released only while it still points at the source order.
        if (sourceTable is not null && sourceTable.CurrentOrderId == source.Id)
        {
            sourceTable.Release();
        }
    }

    /// <summary>Sipariş artık düzenlenemiyorsa masayı boşaltır.</summary>
    public static void ReleaseIfFinished(Order order, Table? table)
    {
        if (table is not null && !order.IsEditable && table.CurrentOrderId == order.Id)
        {
            table.Release();
        }
    }
}
