using System;
using System.Collections.Generic;
using System.Linq;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Reports.Executive;

namespace Galvotec.Pos.Desktop;

/// <summary>A sellable product of the demo report history (price and VAT rate as on the menu; cost may be unknown).</summary>
internal sealed record DemoProduct(Guid Id, string Name, Guid CategoryId, decimal Price, decimal Vat, decimal? UnitCost);

/// <summary>A table of the demo floor, with its area and its position on the floor plan.</summary>
internal sealed record DemoTable(Guid Id, string Name, Guid AreaId, string AreaName, int Capacity, int X, int Y);

/// <summary>One line of a demo order. <see cref="Total"/> is price × quantity; <see cref="Discount"/> is already inside the order's totals.</summary>
internal sealed record DemoOrderItem(Guid ProductId, decimal Quantity, decimal Total, decimal Discount, bool Offered, decimal Vat);

/// <summary>One generated order of the demo history.</summary>
internal sealed class DemoOrder
{
    public DateOnly Date { get; set; }
    public DateTime OpenedAt { get; set; }
    public DateTime ClosedAt { get; set; }
    public Guid UserId { get; set; }
    public Guid CashierId { get; set; }
    public int Covers { get; set; }
    public OrderType Type { get; set; }
    public Guid? TableId { get; set; }
    public Guid? AreaId { get; set; }
    public PaymentType Payment { get; set; }
    public List<DemoOrderItem> Items { get; } = new();
    public int SentItems { get; set; }
    public decimal Subtotal { get; set; }
    public decimal Discount { get; set; }
    public decimal Total { get; set; }
    public bool Cancelled { get; set; }
    public int VoidedLines { get; set; }
    public decimal VoidedAmount { get; set; }
}

/// <summary>One cashier's drawer session of the demo history (today's is still open).</summary>
internal sealed class DemoCashSession
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateOnly Date { get; set; }
    public Guid UserId { get; set; }
    public string UserName { get; set; } = string.Empty;
    public DateTime OpenedAt { get; set; }
    public decimal OpeningFloat { get; set; }
    public decimal CashSales { get; set; }
    public decimal CardSales { get; set; }
    public decimal OtherSales { get; set; }
    public decimal CashIn { get; set; }
    public decimal CashOut { get; set; }
    public decimal? CountedAmount { get; set; }
    public Guid? ClosedById { get; set; }
    public string? ClosedByName { get; set; }
    public DateTime? ClosedAt { get; set; }
    public string? Note { get; set; }
    public List<CashMovementRowDto> Movements { get; } = new();
    public List<CashCountLineDto> CountLines { get; } = new();

    public bool Closed => ClosedAt is not null;

    /// <summary>The business day the session was opened on.</summary>
    public DateOnly OpenDate => Date;

    /// <summary>Cash the drawer should hold: float + cash sales + cash in − cash out.</summary>
    public decimal Expected => OpeningFloat + CashSales + CashIn - CashOut;

    /// <summary>Counted − expected (0 while the session is open).</summary>
    public decimal Difference => CountedAmount is { } counted ? counted - Expected : 0m;
}

/// <summary>Sales of one product inside a report slice (net after the order discount is prorated).</summary>
internal sealed record DemoProductSales(Guid ProductId, string ProductName, Guid? CategoryId, decimal Quantity, decimal Net, decimal? Cost);

/// <summary>The orders and product sales a filter keeps for one period.</summary>
internal sealed class DemoReportSlice
{
    public required List<DemoOrder> Orders { get; init; }
    public Guid? CategoryId { get; init; }
    public decimal SalesAmount { get; init; }
    public required List<DemoProductSales> Products { get; init; }
}

internal sealed partial class ReportsDemoData
{
    /// <summary>Random source and the weighted product list the order generator draws from.</summary>
    private struct GenerationState
    {
        public Random Rng;
        public List<DemoProduct> sellable;
        public double[] weights;
        public double weightSum;
    }

    /// <summary>The day the session loop is on.</summary>
    private struct DayState
    {
        public DateOnly Date;
    }

    /// <summary>The session being built for that day.</summary>
    private struct SessionState
    {
        public DemoCashSession Session;
    }

    /// <summary>Draws a product in proportion to its popularity weight.</summary>
    private static DemoProduct PickProduct(ref GenerationState state)
    {
        double pick = state.Rng.NextDouble() * state.weightSum;
        for (int i = 0; i < state.sellable.Count; i++)
        {
            pick -= state.weights[i];
            if (pick < 0)
                return state.sellable[i];
        }
        return state.sellable[^1];
    }

    /// <summary>Records a cash in/out on the day's session at <paramref name="hour"/>:00 (float top-ups are marked in the reason).</summary>
    private static void AddMovement(CashMovementType type, decimal amount, string note, int hour, bool isFloat, ref DayState day, ref SessionState holder)
    {
        var at = new DateTimeOffset(day.Date.ToDateTime(new TimeOnly(hour, 0)));
        holder.Session.Movements.Add(new CashMovementRowDto(at, type, amount, isFloat ? $"{note} (fond)" : note, holder.Session.UserName, false));
        if (type == CashMovementType.In)
            holder.Session.CashIn += amount;
        else
            holder.Session.CashOut += amount;
    }

    /// <summary>The filter a slice is built for, with the helpers its LINQ steps use.</summary>
    private sealed class SliceScope
    {
        public ReportsDemoData Owner = null!;
        public ExecReportFilter Filter = null!;

        /// <summary>The order's lines the category filter keeps, paired with the order.</summary>
        public IEnumerable<(DemoOrder Order, DemoOrderItem Item)> ExpandItems(DemoOrder order)
            => order.Items.Where(i => Owner.InCategory(i, Filter.CategoryId)).Select(i => (order, i));

        /// <summary>Totals of one product over the kept lines; net is the prorated line share, rounded once.</summary>
        public DemoProductSales ToProductSales(IGrouping<Guid, (DemoOrder Order, DemoOrderItem Item)> g)
        {
            Owner.ProductsById.TryGetValue(g.Key, out DemoProduct? product);
            decimal quantity = g.Sum(x => x.Item.Quantity);
            decimal net = Round2(g.Sum(x => LineShare(x.Order, x.Item)));
            decimal? cost = product?.UnitCost is { } unit ? Round2(unit * quantity) : null;
            return new DemoProductSales(g.Key, product?.Name ?? string.Empty, product?.CategoryId, quantity, net, cost);
        }
    }
}
