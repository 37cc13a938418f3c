using System.Globalization;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Reports.Executive;

namespace Galvotec.Pos.Desktop.ExecutiveReports;

/// <summary>
/// The data side of the executive summary builder: it reads the demo history of
/// <see cref="ReportsDemoData"/> (orders, drawer sessions, names) and turns a filtered period into
/// the <see cref="PeriodData"/> the KPI, chart and share code works on.
/// </summary>
internal sealed partial class ExecReportService
{
    /// <summary>Days of history the daily-sales forecast always looks at, whatever the filter.</summary>
    private const int HeatWindowDays = 56;

    /// <summary>Culture for upper-casing labels and ordering names.</summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    private readonly ReportsDemoData _data;

    public ExecReportService(ReportsDemoData data)
    {
        _data = data;
        Orders = data.Orders.Where(o => !o.Cancelled).Select(ToPeriodOrder).ToList();
    }

    private DateOnly Today => _data.Today;
    private string Currency => _data.Currency;
    private string BusinessName => _data.BusinessName;
    /// <summary>Every kept (not cancelled) order of the history.</summary>
    private List<PeriodOrder> Orders { get; }
    private IReadOnlyList<DemoCashSession> Sessions => _data.Sessions;

    /// <summary>One order line as the KPI code sees it (gross total and its line discount).</summary>
    private sealed record PeriodLine(Guid ProductId, decimal Total, decimal Discount);

    /// <summary>One order as the KPI code sees it.</summary>
    private sealed record PeriodOrder(
        DateOnly CalendarDay, DateTime Time, decimal Gross, decimal Net, int Items,
        bool IsDiscounted, bool IsVoided, PaymentType PaymentType, IReadOnlyList<PeriodLine> Lines);

    /// <summary>Sales of one product in a period; <see cref="Cost"/> is 0 when the product has no cost.</summary>
    private sealed record PeriodProduct(
        Guid ProductId, string ProductName, Guid? CategoryId, decimal Quantity, decimal Net,
        bool HasCost, decimal Cost, decimal ExtraUnitCost);

    /// <summary>What a filter keeps of one period.</summary>
    private sealed record PeriodData(List<PeriodOrder> Orders, List<PeriodProduct> Products, Guid? CategoryId, decimal Net);

    private static PeriodOrder ToPeriodOrder(DemoOrder o) => new(
        o.Date, o.ClosedAt, o.Subtotal, o.Total, (int)o.Items.Sum(i => i.Quantity),
        o.Discount > 0m || o.Items.Any(i => i.Discount > 0m), o.VoidedLines > 0, o.Payment,
        o.Items.Select(i => new PeriodLine(i.ProductId, i.Total, i.Discount)).ToList());

    /// <summary>Orders, product sales and net of one period under the filter.</summary>
    private PeriodData ScanPeriod(ExecReportFilter filter, DateOnly from, DateOnly to)
    {
        var orders = _data.FilteredOrders(filter, from, to).ToList();
        var kept = orders
            .SelectMany(o => o.Items.Where(i => filter.CategoryId is null || CategoryOf(i.ProductId) == filter.CategoryId).Select(i => (Order: o, Item: i)))
            .ToList();
        var products = kept.GroupBy(x => x.Item.ProductId).Select(g =>
        {
            _data.ProductsById.TryGetValue(g.Key, out var product);
            var quantity = g.Sum(x => x.Item.Quantity);
            var net = Cents(g.Sum(x => x.Order.Subtotal > 0m ? x.Item.Total * x.Order.Total / x.Order.Subtotal : 0m));
            return new PeriodProduct(g.Key, product?.Name ?? string.Empty, product?.CategoryId, quantity, net,
                product?.UnitCost is not null, Cents((product?.UnitCost ?? 0m) * quantity), 0m);
        }).ToList();
        var net = filter.CategoryId is null ? orders.Sum(o => o.Total) : products.Sum(p => p.Net);
        return new PeriodData(orders.Select(ToPeriodOrder).ToList(), products, filter.CategoryId, net);
    }

    /// <summary>Cancelled orders of the period under the filter's scope.</summary>
    private IEnumerable<PeriodOrder> CancelledOrders(ExecReportFilter f, DateOnly from, DateOnly to)
        => _data.Orders
            .Where(o => o.Cancelled && o.Date >= from && o.Date <= to
                        && (f.AreaId is null || o.AreaId == f.AreaId)
                        && (f.UserId is null || o.UserId == f.UserId))
            .Select(o => ToPeriodOrder(o) with { IsVoided = true });

    /// <summary>Net sales per day of the range (per hour for a single day); <paramref name="take"/> trims to a matching length.</summary>
    private List<SeriesPointDto> BuildSeries(PeriodData d, DateOnly from, DateOnly to, int? take)
    {
        List<SeriesPointDto> points;
        if (from == to)
        {
            points = Enumerable.Range(0, 24).Select(h =>
            {
                var cell = d.Orders.Where(o => o.Time.Hour == h).ToList();
                return new SeriesPointDto(from, h, $"{h:00}:00", cell.Sum(o => o.Net), cell.Count);
            }).ToList();
        }
        else
        {
            points = new List<SeriesPointDto>();
            for (var day = from; day <= to; day = day.AddDays(1))
            {
                var cell = d.Orders.Where(o => o.CalendarDay == day).ToList();
                points.Add(new SeriesPointDto(day, 0, day.ToString("dd.MM", Tr), cell.Sum(o => o.Net), cell.Count));
            }
        }
        return take is { } n ? points.Take(n).ToList() : points;
    }

    private Guid? CategoryOf(Guid productId) => _data.ProductsById.TryGetValue(productId, out var p) ? p.CategoryId : null;

    private string CategoryName(Guid? categoryId)
        => categoryId is { } id && _data.Categories.TryGetValue(id, out var name) ? name : string.Empty;

    /// <summary>Largest-remainder shares (one decimal, summing to 100).</summary>
    private static IReadOnlyList<decimal> Shares(IReadOnlyList<decimal> values) => ReportsDemoData.SharePercentages(values);

    private static decimal Pct(int part, int whole) => whole == 0 ? 0m : RoundPct(part * 100m / whole);

    /// <summary>Loss (comps, voids, discounts, cancellations) as a share of gross + voids.</summary>
    private static decimal Pct(PeriodKpisDto k)
        => k.GrossSales + k.VoidTotal <= 0m ? 0m : RoundPct(k.LossTotal * 100m / (k.GrossSales + k.VoidTotal));

    private static decimal Cents(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    private static decimal RoundPct(decimal value) => Math.Round(value, 1, MidpointRounding.AwayFromZero);
}
