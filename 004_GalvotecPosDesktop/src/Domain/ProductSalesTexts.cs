/*
 * Supplies the Turkish labels, option lists and period logic for the product sales report. Each
 * option list pairs a display label with the value it selects, and its order is the order the
 * choices are listed in. BaseChannels builds the channel list from the areas it is given. Range
 * turns a period preset into an inclusive from/to pair of dates, and returns null for Custom so
 * that the caller supplies the dates.
 */
using Galvotec.Pos.Contracts;

namespace Galvotec.Pos.Desktop.Domain;

/// <summary>Satış ürün raporunun seçenekleri ve metinleri.</summary>
/// <remarks>Adet, kapanan satırlardan gelir ve ikram dahil olmak üzere sayılır. İptal edilen satırlar satıştan düşürülür, ayrı olarak gösterilir. Fiş iptali yapılan adisyon yeniden kapanana kadar rapora girmez.</remarks>
public static class ProductSalesTexts
{
    public const string Period = "Dönem";
    public const string Category = "Kategori";
    public const string Search = "Ürün ara";
    public const string SearchHint = "Ürün adında geçen metin";
    public const string User = "Kullanıcı";
    public const string Channel = "Kanal / bölüm";
    public const string GroupBy = "Kırılım";
    public const string Sort = "Sıralama";
    public const string Direction = "Yön";
    public const string Top = "Göster";
    public const string CellMetric = "Hücrede";
    public const string ExportCsv = "CSV'ye aktar";
    public const string ExportCsvTip = "Tabloyu Excel'de açılan CSV dosyası olarak kaydeder (Türkçe karakterler korunur).";
    public const string CsvFilter = "CSV — Excel, noktalı virgül ayraçlı (*.csv)|*.csv";
    /// <summary>
    /// Format string: {0} takes a count of products and {1} takes the second value, shown after the
    /// colon.
    /// </summary>
    public const string ExportDone = "{0} ürün kaydedildi: {1}";
    public const string ExportEmpty = "Aktarılacak satır yok. Önce raporu gösterin.";
    public const string All = "Tümü";
    public const string ClearFilters = "Süzgeçleri temizle";
    public const string ColCategory = "Kategori";
    public const string ColPaid = "Ücretli";
    public const string ColVoided = "İptal";
    public const string ColTotal = "Toplam";
    public const string Product = "Ürün";
    public const string Totals = "{0} ürün · {1} adet (ikram {2}, iptal {3}) · {4}";
    /// <summary>
    /// Takes the same {0}–{4} arguments as Totals plus a sixth, {5}, for how many rows are shown,
    /// so both strings can be filled from one argument list.
    /// </summary>
    public const string TotalsTop = "İlk {5} gösteriliyor · toplam {0} ürün · {1} adet (ikram {2}, iptal {3}) · {4}";
    public const string Note = "Adet: kapanan adisyonların iptal edilmemiş satırları (ikram dahil). İptal edilen satırlar satıştan düşülür, ayrı sütundadır. Fiş iptali yapılan adisyon yeniden kapanana kadar rapora girmez.";

    /// <summary>The period chips, in display order.</summary>
    public static IReadOnlyList<ReportOption<ProductSalesPreset>> Presets { get; } =
    [
        new("Bugün", ProductSalesPreset.Today),
        new("Dün", ProductSalesPreset.Yesterday),
        new("Bu hafta", ProductSalesPreset.ThisWeek),
        new("Bu ay", ProductSalesPreset.ThisMonth),
        new("Geçen ay", ProductSalesPreset.LastMonth),
        new("Bu yıl", ProductSalesPreset.ThisYear),
        new("Özel aralık", ProductSalesPreset.Custom),
    ];

    public static IReadOnlyList<ReportOption<Galvotec.Pos.Contracts.Reports.ProductSalesGrouping>> Groupings { get; } =
    [
        new("Ürün", Galvotec.Pos.Contracts.Reports.ProductSalesGrouping.ByProduct),
        new("Kategori", Galvotec.Pos.Contracts.Reports.ProductSalesGrouping.ByCategory),
        new("Kullanıcı", Galvotec.Pos.Contracts.Reports.ProductSalesGrouping.ByUser),
        new("Kanal / bölüm", Galvotec.Pos.Contracts.Reports.ProductSalesGrouping.ByChannel),
        new("Saat", Galvotec.Pos.Contracts.Reports.ProductSalesGrouping.ByHour),
    ];

    public static IReadOnlyList<ReportOption<Galvotec.Pos.Contracts.Reports.ProductSalesSort>> Sorts { get; } =
    [
        new("Adet", Galvotec.Pos.Contracts.Reports.ProductSalesSort.Quantity),
        new("Toplam ₺", Galvotec.Pos.Contracts.Reports.ProductSalesSort.Amount),
        new("Ad", Galvotec.Pos.Contracts.Reports.ProductSalesSort.Name),
    ];

    /// <summary>
    /// The flag means ascending: "Artan" maps to true and "Azalan" maps to false.
    /// </summary>
    public static IReadOnlyList<ReportOption<bool>> Directions { get; } =
    [
        new("Azalan", false),
        new("Artan", true),
    ];

    /// <summary>
    /// Zero is paired with the All label, while every other entry's value matches its label.
    /// </summary>
    public static IReadOnlyList<ReportOption<int>> Tops { get; } =
    [
        new(All, 0),
        new("10", 10),
        new("20", 20),
        new("50", 50),
        new("100", 100),
    ];

    /// <summary>The two values the matrix's cell can show: quantity or revenue.</summary>
    public static IReadOnlyList<ReportOption<bool>> CellMetrics { get; } =
    [
        new("Adet", false),
        new("Toplam ₺", true),
    ];

    /// <summary>The channel list: every order type that exists, with a dine-in row per area.</summary>
    public static IReadOnlyList<ProductChannelOption> BaseChannels(
        IEnumerable<(Guid Id, string Name)> areas)
    {
        // The first row has no order type and no area, so it stands for every channel. The plain
        // "Salon" row covers dine-in across all areas.
        var options = new List<ProductChannelOption>
        {
            new("Tümü", null, null),
            new("Salon", OrderType.DineIn, null),
        };

        // Each area adds a dine-in row that carries the area's id and uses the prefix plus the
        // area's name. With no areas, only the fixed rows remain.
        options.AddRange(from area in areas
                          select new ProductChannelOption($"{ProductChannelLabels.DineInPrefix}{area.Name}", OrderType.DineIn, area.Id));

        // The non-dine-in types come after the area rows, so the list reads All, Salon, the Salon
        // areas, then Paket, Yolda and QR.
        options.AddRange(new[]
        {
            new ProductChannelOption("Paket", OrderType.TakeAway, null),
            new ProductChannelOption("Yolda", OrderType.Delivery, null),
            new ProductChannelOption("QR siparişi", OrderType.QrMenu, null),
        });

        return options.ToList();
    }

    /// <summary>The period a preset stands for, or <c>null</c> for Custom, which is read off the
    /// date pickers instead.</summary>
    public static (DateTime From, DateTime To)? Range(ProductSalesPreset preset, DateTime today)
    {
        // Drops the time of day so every bound is a whole date, and ranges such as Today run from
        // the date to itself.
        today = today.Date;

        // Every range ends on today except Yesterday and LastMonth. Any preset without a case
        // here, Custom included, falls to null.
        return preset switch
        {
            ProductSalesPreset.Today => (today, today),
            ProductSalesPreset.Yesterday => (today.AddDays(-1), today.AddDays(-1)),
            ProductSalesPreset.ThisWeek => (today.AddDays(-(((int)today.DayOfWeek + 6) % 7)), today),
            ProductSalesPreset.ThisMonth => (new DateTime(today.Year, today.Month, 1), today),
            ProductSalesPreset.LastMonth => (new DateTime(today.Year, today.Month, 1).AddMonths(-1),
                new DateTime(today.Year, today.Month, 1).AddDays(-1)),
            ProductSalesPreset.ThisYear => (new DateTime(today.Year, 1, 1), today),
            _ => null,
        };
    }
}
