using System.Globalization;

namespace Galvotec.Pos.Contracts.Reports;

/// <summary>
/// "Ürün Bazlı Satış Raporu"nu (Hesaplar + Satış Bilgileri) ham satış gerçeklerinden
/// üretir. Saf ve durumsuz: gerçekleri alır, indirgenmiş raporu döndürür.
///
/// Her iki host da (yerel SQL ve bulut Mongo) aynı <c>ProductSalesFact</c> listesini
/// toplar; <b>indirgeme mantığının tamamı burada, tek yerde</b> yaşar.
///
/// Dönem anahtarı takvim haftası (Pzt–Paz) / takvim ayı / yıl olarak üretilir;
/// hafta etiketleri ISO haftasını kullanır.
/// </summary>
public static class ProductSalesReportBuilder
{
    /// <summary>Aralık üst sınırı (gün) — büyük bir raporu istekle indirmeye karşı emniyet.</summary>
    public const int MaxRangeDays = 366;

    private static readonly StringComparer NameComparer = CreateNameComparer();

    /// <summary>Türkçe kültürle büyük/küçük harf duyarsız ad ölçütü (ör. "ÖZEL" = "özel").</summary>
    private static StringComparer CreateNameComparer()
    {
        try
        {
            return StringComparer.Create(CultureInfo.GetCultureInfo("tr-TR"), ignoreCase: true);
        }
        catch (CultureNotFoundException)
        {
            return StringComparer.OrdinalIgnoreCase;   // ICU'suz yerel emniyet ağı
        }
    }

    /// <summary>Bir gün için dönem başlangıcı (hafta Pazartesi başlar).</summary>
    public static DateOnly PeriodStart(DateOnly day, ProductSalesGrouping grouping) => grouping switch
    {
        ProductSalesGrouping.Week => day.AddDays(-(((int)day.DayOfWeek + 6) % 7)),   // DayOfWeek: Paz=0..Cmt=6 → Pzt başlangıç
        ProductSalesGrouping.Month => new DateOnly(day.Year, day.Month, 1),
        ProductSalesGrouping.Year => new DateOnly(day.Year, 1, 1),
        _ => day
    };

    /// <summary>Dönemin son günü (aralıkla kırpılmamış).</summary>
    private static DateOnly PeriodEnd(DateOnly start, ProductSalesGrouping grouping) => grouping switch
    {
        ProductSalesGrouping.Week => start.AddDays(6),
        ProductSalesGrouping.Month => start.AddMonths(1).AddDays(-1),
        ProductSalesGrouping.Year => start.AddYears(1).AddDays(-1),
        _ => start
    };

    private static readonly string[] MonthNames =
    {
        "Ocak", "Şubat", "Mart", "Nisan", "Mayıs", "Haziran",
        "Temmuz", "Ağustos", "Eylül", "Ekim", "Kasım", "Aralık"
    };

    /// <summary>Dönem etiketi — haftalar ISO yılı ve hafta numarasıyla yazılır.</summary>
    public static string PeriodLabel(DateOnly start, ProductSalesGrouping grouping)
    {
        var dateTime = start.ToDateTime(TimeOnly.MinValue);
        return grouping switch
        {
            ProductSalesGrouping.Week => $"{ISOWeek.GetYear(dateTime)} / {ISOWeek.GetWeekOfYear(dateTime)}. hafta",
            ProductSalesGrouping.Month => $"{MonthNames[start.Month - 1]} {start.Year}",
            ProductSalesGrouping.Year => start.Year.ToString(CultureInfo.InvariantCulture),
            _ => start.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)
        };
    }

    /// <summary>
    /// [from, to] aralığının dönemleri: takvim sırasıyla, sınırları aralıkla kırpılmış.
    /// Gruplamasızken, günlük gruplamada ya da ters aralıkta boş döner.
    /// </summary>
    public static IReadOnlyList<ProductSalesPeriodDto> Periods(DateOnly from, DateOnly to, ProductSalesGrouping grouping)
    {
        // No time grouping and Day grouping yield no periods, so lines carry no per-period cells
        // and the report's Periods is null.
        if (grouping is ProductSalesGrouping.None or ProductSalesGrouping.Day || to < from) return Array.Empty<ProductSalesPeriodDto>();

        var periods = new List<ProductSalesPeriodDto>();
        // Each next start is the day after the previous period's end, so months of 28–31 days and
        // leap years advance correctly.
        for (var start = PeriodStart(from, grouping); start <= to; start = PeriodEnd(start, grouping).AddDays(1))
        {
            var periodFrom = start < from ? from : start;                       // ilk dönem sola taşar → kırp
            var periodTo = PeriodEnd(start, grouping) > to ? to : PeriodEnd(start, grouping);   // son dönem sağa taşar
            // The label uses the unclipped start so a clipped first week still shows its own ISO
            // week. The Day branch never runs, because Day returns early above.
            periods.Add(new ProductSalesPeriodDto(periodFrom, periodTo, grouping == ProductSalesGrouping.Day ? PeriodLabel(periodFrom, grouping) : PeriodLabel(start, grouping)));
        }
        return periods;
    }

    /// <summary>
    /// Gerçekleri indirger. <paramref name="from"/>/<paramref name="to"/> isteğin aralığıdır;
    /// aralık dışındaki gerçekler atılır.
    /// </summary>
    public static ProductSalesReportDto Build(
        DateOnly from,
        DateOnly to,
        IEnumerable<ProductSalesFact> facts,
        ProductSalesQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);
        var grouping = query.GroupBy;

        var periods = Periods(from, to, grouping);
        // Keys are the clipped period starts; they are unique because periods never overlap.
        var index = periods.Select((p, i) => (p.Start, i)).ToDictionary(x => x.Start, x => x.i);

        int? CellOf(DateOnly d)
        {
            if (d < from || d > to) return null;
            // The first period's key is clipped to from, so the raw period start is clipped the
            // same way before lookup; e.g. from = Wed 2024-01-03 with Week grouping gives start
            // Mon 2024-01-01, stored under 2024-01-03.
            return index.TryGetValue(Clip(PeriodStart(d, grouping), from), out var i) ? i : null;
        }

        // Aralık dışı gerçekler burada atılır (from/to dahil).
        var kept = facts.Where(f => f.Date >= from && f.Date <= to).ToList();

        // Grouping by id and name together means one id sold under two names gives two lines.
        var lines = kept.GroupBy(f => (f.ProductId, f.ProductName))
            .Select(g =>
            {
                ProductSalesCellDto[]? cells = null;
                if (periods.Count > 0)
                {
                    var qty = new decimal[periods.Count];
                    var amt = new decimal[periods.Count];
                    foreach (var f in g)
                    {
                        if (CellOf(f.Date) is { } i) { qty[i] += f.Quantity; amt[i] += f.Amount; }
                    }
                    cells = qty.Select((q, i) => new ProductSalesCellDto(q, amt[i])).ToArray();
                }
                // The first fact carrying any category supplies both category fields for the line.
                var rep = g.FirstOrDefault(f => f.CategoryId is not null || f.CategoryName is not null);
                return new ProductSalesLineDto(
                    g.Key.ProductId, g.Key.ProductName,
                    g.Sum(f => f.Quantity), g.Sum(f => f.Amount), g.Sum(f => f.CompQuantity), g.Sum(f => f.VoidedQuantity),
                    rep?.CategoryId, rep?.CategoryName, cells);
            })
            .Where(l => l.Quantity != 0 || l.VoidedQuantity != 0 || l.Amount != 0)   // tamamen sıfır satırlar atılır
            .ToList();

        // Totals are taken before the top cut, so they cover every kept product, not just the
        // shown ones.
        var totals = new ProductSalesTotalsDto(
            lines.Count,
            lines.Sum(l => l.Quantity), lines.Sum(l => l.Amount), lines.Sum(l => l.CompQuantity), lines.Sum(l => l.VoidedQuantity),
            periods.Count == 0 ? null : Enumerable.Range(0, periods.Count)
                .Select(i => new ProductSalesCellDto(lines.Sum(l => l.Cells![i].Quantity), lines.Sum(l => l.Cells![i].Amount)))
                .ToList());

        var ordered = Sort(lines, query.Sort, query.Ascending);
        // A null, zero or negative Top keeps every line.
        if (query.Top is > 0) ordered = ordered.Take(query.Top.Value);

        return new ProductSalesReportDto(from, to, ordered.ToList(), grouping, periods.Count == 0 ? null : periods, totals);
    }

    private static DateOnly Clip(DateOnly d, DateOnly from) => d < from ? from : d;

    public static IEnumerable<ProductSalesLineDto> Sort(IEnumerable<ProductSalesLineDto> lines, ProductSalesSort sort, bool ascending) =>
        (sort switch
        {
            ProductSalesSort.Amount => ascending
                ? lines.OrderBy(l => l.Amount).ThenBy(l => l.Quantity)
                : lines.OrderByDescending(l => l.Amount).ThenByDescending(l => l.Quantity),
            ProductSalesSort.Name => ascending
                ? lines.OrderBy(l => l.ProductName, NameComparer)
                : lines.OrderByDescending(l => l.ProductName, NameComparer),
            _ => ascending
                ? lines.OrderBy(l => l.Quantity).ThenBy(l => l.Amount)
                : lines.OrderByDescending(l => l.Quantity).ThenByDescending(l => l.Amount)
        }).ThenBy(l => l.ProductName, NameComparer).ThenBy(l => l.ProductId);
}
