/*
 * Turns one period's raw sales data into executive report pieces: KPIs, a sales series, a
 * weekday-by-hour heat grid, and payment, category and top-product share lists. Each share list
 * pairs rows with percentages from ExecMoney.Percentages by index, so the amounts must be listed
 * in the same order as the rows. Cost and profit figures appear only when the caller grants cost
 * access, which needs two permissions plus the licence's recipe-cost flag. The helpers here are
 * static and read nothing from the injected fields.
 */
using System.Globalization;
using System.Security.Claims;
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Purchasing;
using Galvotec.Pos.Server.Security;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Reporting;

/// <summary>
/// Genel Bakış metrikleri: filtre → metrik → grafik → liste.
/// Yüzde payları <see cref="ExecMoney"/> ile hesaplanır.
/// </summary>
public sealed partial class ExecReportService
{
    /// <summary>Tek istekte izin verilen en uzun dönem (gün).</summary>
    public const int MaxRangeDays = 400;

    /// <summary>En çok satan listesi satır sayısı.</summary>
    public const int TopProductCount = 5;

    private readonly PosDbContext _db;
    private readonly BusinessClock _clock;
    private readonly SettingsCache _settings;
    private readonly ServerLicense _license;
    private readonly PurchasingService _purchasing;
    private readonly IExecCashFactsProvider _cash;
    private readonly TimeProvider _time;

    public ExecReportService(
        PosDbContext db,
        BusinessClock clock,
        SettingsCache settings,
        ServerLicense license,
        PurchasingService purchasing,
        IExecCashFactsProvider cash,
        TimeProvider time)
    {
        _db = db;
        _clock = clock;
        _settings = settings;
        _license = license;
        _purchasing = purchasing;
        _cash = cash;
        _time = time;
    }

    /// <summary>
    /// Maliyet/kar görünürlüğü: maliyet ve kar claim'leri ile reçete maliyeti lisans
    /// özelliğinin birlikte bulunması gerekir.
    /// </summary>
    public bool HasCostAccess(ClaimsPrincipal user) =>
        user.HasPermission(Permission.StockManage) &&
        user.HasPermission(Permission.ViewReports) &&
        _license.RecipeCostEnabled;

    /// <summary>
    /// Filtrenin karşılaştırma aralığı; filtrede karşılaştırma seçilmemişse
    /// <paramref name="when"/> kullanılır.
    /// </summary>
    private static (DateOnly From, DateOnly To)? CurrentComparisonRange(
        ExecReportFilter f, ComparisonMode when = ComparisonMode.None) =>
        ReportPeriods.Comparison(f.From, f.To, f.Compare != ComparisonMode.None ? f.Compare : when);

    /// <summary>En çok satanlar: en yüksek ciro, sonra adet, sonra ad, sonra ürün kimliği.</summary>
    internal static IReadOnlyList<TopProductDto> RankTopProducts(
        IReadOnlyList<ExecSalesData.ProductAgg> all,
        Dictionary<Guid, Guid> productCategory,
        Dictionary<Guid, string> categoryNames)
    {
        // Products with positive net sales or positive quantity are kept. A kept product with
        // negative net sales counts as zero in the share basis below.
        var topped = all.Where(a => a.NetSales > 0 || a.Quantity > 0).ToList();
        // An empty list returns early, so Percentages is never called with no amounts.
        if (topped.Count == 0) return [];
        // Shares are taken over every kept product before sorting and Take. They pair with rows by
        // the original index, so the top five shares need not add up to 100.
        var shares = ExecMoney.Percentages(topped.Select(a => Math.Max(0m, a.NetSales)).ToList());
        return topped
            .Select((a, i) => (agg: a, share: shares[i]))
            .OrderByDescending(x => x.agg.NetSales)
            .ThenByDescending(x => x.agg.Quantity)
            .ThenBy(x => x.agg.Name, StringComparer.Create(RU, true))
            .ThenBy(x => x.agg.ProductId)
            .Take(TopProductCount)
            .Select(x => new TopProductDto(
                x.agg.ProductId, x.agg.Name,
                productCategory.TryGetValue(x.agg.ProductId, out var cid)
                    && categoryNames.TryGetValue(cid, out var cn)
                        ? cn
                        : Strings.ExecUncategorized,
                x.agg.Quantity, x.agg.NetSales, x.share))
            .ToList();
    }

    /// <summary>
    /// An empty string is returned unchanged. Otherwise only the first character is uppercased,
    /// using the culture named by Strings.TestCultureName.
    /// </summary>
    private static string Capitalize(string s) =>
        s.Length == 0 ? s : char.ToUpper(s[0], CultureInfo.GetCultureInfo(Strings.TestCultureName)) + s[1..];

    /// <summary>
    /// Tek dönemin ham verisi → KPI DTO'su (ortalamalar, maliyet/kar, zirve saat, ödeme dağılımı).
    /// </summary>
    private static PeriodKpisDto ToPeriodKpis(
        ExecPeriodData c,
        IReadOnlyList<ExecSalesData.ProductAgg> aggs,
        bool costAccess)
    {
        decimal net = c.NetSales;
        int orders = c.OrderCount;
        int guests = c.GuestCount;
        // Hours are summed across all days of the period. Ties go to more orders, then the earlier
        // hour. With no rows, peak is null and the DTO gets a null hour, zero net and zero orders.
        var peak = c.DayHours.GroupBy(r => r.Hour)
            .Select(g => new { Hour = g.Key, Net = g.Sum(x => x.Net), Orders = g.Sum(x => x.Orders) })
            .OrderByDescending(x => x.Net).ThenByDescending(x => x.Orders).ThenBy(x => x.Hour)
            .FirstOrDefault();

        // These stay null, and known stays false, unless cost access is granted and cost movements
        // exist.
        decimal? costTotal = null, profitTotal = null, profitPercentage = null;
        bool known = false;
        if (costAccess && c.Costs is { } costs)
        {
            // Only products with a known cost count, so sales of products with unknown cost are
            // left out of the margin basis.
            var costKnown = aggs.Where(a => a.Cost.HasValue).ToList();
            decimal knownNet = costKnown.Sum(a => a.NetSales);
            decimal knownCost = costKnown.Sum(a => a.Cost!.Value);
            // Non-sale stock movements are summed, negated and rounded, then added to cost. For
            // example, movements of -40 and -10 add 50 to the cost.
            decimal costAdjustment = MoneyMath.Round(-costs.Where(x => x.Type != Galvotec.Pos.Core.Inventory.StockMovementType.Sale).Sum(x => x.Value));
            // This requires at least one known-cost product and positive known net, which keeps
            // the division below away from zero.
            if (costKnown.Count > 0 && knownNet > 0)
            {
                known = true;
                costTotal = knownCost + costAdjustment;
                profitTotal = knownNet - costTotal;
                // Example: knownNet 200 and costTotal 150 give profit 50 and a margin of 25.0. The
                // result has one decimal place, with midpoints rounded away from zero.
                profitPercentage = Math.Round(profitTotal.Value / knownNet * 100m, 1, MidpointRounding.AwayFromZero);
            }
        }

        // The per-order and per-guest averages fall back to 0 when there are no orders or no
        // guests.
        return new PeriodKpisDto(
            c.From, c.To, net, c.GrossSales, orders, guests,
            orders == 0 ? 0m : MoneyMath.Round(net / orders),
            guests == 0 ? 0m : MoneyMath.Round(net / guests),
            costTotal, profitTotal, profitPercentage, known,
            c.CompTotal, c.VoidTotal, c.DiscountTotal, c.LossTotal,
            c.CancelledOrders, c.VoidCount,
            peak?.Hour, peak?.Net ?? 0m, peak?.Orders ?? 0,
            BuildPaymentShares(c));
    }

    /// <summary>Ödeme dağılımı — ödeme tipine, sonra yemek kartı türüne göre sıralı.</summary>
    private static IReadOnlyList<PaymentShareDto> BuildPaymentShares(ExecPeriodData c)
    {
        // Sorting happens before the shares are computed, so shares[i] matches rows[i].
        var rows = c.Payments
            .OrderBy(p => p.Type).ThenBy(p => p.MealCardType)
            .ToList();
        var shares = ExecMoney.Percentages(rows.Select(r => r.Amount).ToList());
        return rows.Select((r, i) => new PaymentShareDto(
            r.Type, r.MealCardType, r.Count, r.Amount, shares[i])).ToList();
    }

    /// <summary>
    /// Satış seri noktaları. Saatlik seride saatler tüm dönem üzerinden toplanır ve
    /// <paramref name="dayOffset"/> saatinden başlayarak sıralanır; diğer seriler aralıklara
    /// bölünür, verisiz aralıklar sıfırdır. <paramref name="minPoints"/> verilirse seri bu
    /// uzunluğa kırpılır ya da sıfır noktalarıyla uzatılır.
    /// </summary>
    private static List<SeriesPointDto> BuildSalesSeries(
        ExecPeriodData c, ChartGranularity granularity, int dayOffset, int? minPoints)
    {
        ChartGranularity effective = granularity;
        var points = new List<SeriesPointDto>();
        if (effective == ChartGranularity.Hour)
        {
            // In the hourly series, dates are ignored and each hour totals every day in the
            // period. Every point carries c.From as its date.
            var byHour = c.DayHours.GroupBy(r => r.Hour)
                .ToDictionary(g => g.Key, g => (Net: g.Sum(x => x.Net), Orders: g.Sum(x => x.Orders)));
            var date = c.From;
            for (int i = 0; i < 24; i++)
            {
                // The output always has exactly 24 points. For example, a dayOffset of 6 gives
                // hours 6 to 23, then 0 to 5.
                int hour = (dayOffset + i) % 24;
                // An hour with no data yields the default tuple, which is zero net and zero
                // orders.
                var cell = byHour.GetValueOrDefault(hour);
                points.Add(new SeriesPointDto(date, hour,
                    ReportPeriods.BucketLabel(date, hour, effective), cell.Net, cell.Orders));
            }
            return points;
        }

        // Rows are keyed by their bucket start. A row whose key is not among the generated buckets
        // never reaches a point.
        var buckets = ReportPeriods.Buckets(c.From, c.To, effective);
        var grouped = c.DayHours.GroupBy(r => ReportPeriods.BucketStart(r.Date, effective))
            .ToDictionary(g => g.Key, g => (Net: g.Sum(x => x.Net), Orders: g.Sum(x => x.Orders)));
        foreach (var bucket in buckets)
        {
            var cell = grouped.GetValueOrDefault(bucket);
            points.Add(new SeriesPointDto(bucket, 0,
                ReportPeriods.BucketLabel(bucket, 0, effective), cell.Net, cell.Orders));
        }
        // Only non-hourly series reach this step, because the hourly branch has already returned.
        if (minPoints is { } min)
        {
            while (points.Count > min) points.RemoveAt(points.Count - 1);
            while (points.Count < min)
            {
                // Padding steps forward from the last point's start, or from c.To if the list is
                // empty. For example, a weekly series of 3 points with min 5 gains two zero
                // points, each 7 days after the one before.
                var baseDate = points.Count > 0 ? points[^1].Start : c.To;
                var next = effective switch
                {
                    ChartGranularity.Week => baseDate.AddDays(7),
                    ChartGranularity.Month => baseDate.AddMonths(1),
                    _ => baseDate.AddDays(1)
                };
                points.Add(new SeriesPointDto(next, 0, ReportPeriods.BucketLabel(next, 0, effective), 0m, 0));
            }
        }
        return points;
    }

    /// <summary>7×24 ısı haritası hücreleri (gün × saat); verisiz hücreler sıfırdır.</summary>
    private static List<HeatCellDto> BuildHeatCells(ExecPeriodData c)
    {
        // Weekday indexes the first dimension, so ReportPeriods.Weekday must return a value from 0
        // to 6 or the array access throws.
        var grid = new (decimal Net, int Orders)[7, 24];
        foreach (var r in c.DayHours)
        {
            int wd = ReportPeriods.Weekday(r.Date);
            // Hours outside 0 to 23 are folded into hour 0 or hour 23 rather than dropped.
            int hour = Math.Clamp(r.Hour, 0, 23);
            grid[wd, hour] = (grid[wd, hour].Net + r.Net, grid[wd, hour].Orders + r.Orders);
        }
        // Cells are always 168, ordered weekday first, then hour.
        var cells = new List<HeatCellDto>(7 * 24);
        for (int wd = 0; wd < 7; wd++)
            for (int h = 0; h < 24; h++)
                cells.Add(new HeatCellDto(wd, h, grid[wd, h].Net, grid[wd, h].Orders));
        return cells;
    }

    /// <summary>
    /// Groups products by category id. Products with no category mapping form one null group, which
    /// is labelled with Strings.ExecUncategorized.
    /// </summary>
    private static IReadOnlyList<CategoryShareDto> BuildCategoryShares(
        IReadOnlyList<ExecSalesData.ProductAgg> aggs,
        Dictionary<Guid, Guid> productCategory,
        Dictionary<Guid, string> categoryNames)
    {
        // Groups are ordered by net descending, then by id. A null id sorts before any Guid.
        var grouped = aggs
            .GroupBy(a => productCategory.TryGetValue(a.ProductId, out var cid) ? (Guid?)cid : null)
            .Select(g => new { Id = g.Key, Qty = g.Sum(a => a.Quantity), Net = g.Sum(a => a.NetSales) })
            .OrderByDescending(x => x.Net)
            .ThenBy(x => x.Id)
            .ToList();
        // Shares are computed after the sort, so each index matches its group. Negative group nets
        // are passed through unchanged here.
        var shares = ExecMoney.Percentages(grouped.Select(x => x.Net).ToList());
        return grouped.Select((x, i) => new CategoryShareDto(
                x.Id, x.Id is { } id && categoryNames.TryGetValue(id, out var nm) ? nm : Strings.ExecUncategorized,
                x.Qty, x.Net, shares[i]))
            .ToList();
    }
}
