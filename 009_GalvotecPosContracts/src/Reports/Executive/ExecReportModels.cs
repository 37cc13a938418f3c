using System.Text.Json.Serialization;

namespace Galvotec.Pos.Contracts.Reports.Executive;

/// <summary>Yönetim raporunun sekmeleri (yönetici paneli cephe sitesi de aynı ayrışımı kullanır).</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ExecReportTab
{
    /// <summary>
    /// The management panel uses the same tab split, and values travel as names.
    /// </summary>
    Summary = 0,
    Products = 1,
    Staff = 2,
    Tables = 3,
    Density = 4,
    StockCover = 5,
    Cash = 6,
    Purchasing = 7,
    QrMenu = 8
}

/// <summary>Hazır zaman aralıkları. <see cref="Custom"/> verilen Start/End'i kullanır.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ReportPreset
{
    /// <summary>
    /// Custom is 99, leaving room to add presets without shifting it.
    /// </summary>
    Today = 1,
    Yesterday = 2,
    ThisWeek = 3,       // Pazartesi-pazar, istasyonun gün başıyla
    LastWeek = 4,
    ThisMonth = 5,
    LastMonth = 6,
    Last3Months = 7,
    Last6Months = 8,
    ThisYear = 9,
    LastYear = 10,
    Custom = 99
}

/// <summary>Sade dil etiketi seçimi (PROMPT 05 "yönetim dili").</summary>
public enum MenuClass { Unknown, Star, Plowhorse, Puzzle, Dog }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum StockCoverState
{
    /// <summary>
    /// Lower numbers are more urgent. For example, with lead 3 and buffer 2, cover of 5 days or
    /// less or zero stock is Urgent, and 9 days or less is Soon.
    /// </summary>
    Urgent = 1,   // kırmızı — lead+buffer'ın içinde veya stok 0
    Soon = 2,     // turuncu — ≤ lead + buffer*2
    Ok = 3,
    NoData = 4    // tüketim grafiği yok → sipariş önerilemez
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ComparisonMode
{
    None = 0,
    PreviousPeriod = 1,
    SameLastYear = 2
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ExecAlertSeverity
{
    Info = 0,
    Warning = 1,
    Critical = 2
}

/// <summary>Ürün tablosu sıralaması — engine <c>SortBy</c> ile eşlenir.
/// "QuantityAscending"/"Margin" varsayılan öncelik %50'deki gibi satır kurtarmak içindir
/// ama yöneticinin asortiden düşürme kararı verebilmesi önemli.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ProductSort
{
    /// <summary>
    /// These map to the engine's SortBy, so values must stay aligned with it.
    /// </summary>
    Revenue = 0,
    Quantity = 1,
    Profit = 2,
    QuantityAscending = 3,
    Margin = 4,
    Name = 5
}

/// <summary>Kasa seansı rozeti.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CashSessionFlag
{
    None = 0,
    Overage = 1,
    Shortage = 2
}

/// <summary>Zaman ekseni kovası hangi büyüklükte. <see cref="Auto"/> aralığın
/// uzunluğuna göre seçer (≤ 2 gün saat, ≤ 31 gün gün, ≤ 12 hafta hafta, ≥ 13 hafta ay).</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ChartGranularity
{
    /// <summary>
    /// Auto picks the bucket size from the range length. For example, a 10-day range uses Day
    /// buckets and a 20-week range uses Month buckets.
    /// </summary>
    Auto = 0,
    Hour = 1,
    Day = 2,
    Week = 3,
    Month = 4
}

/// <summary>Yönetim raporu endpoint yolları.</summary>
public static class ExecReportRoutes
{
    /// <summary>
    /// Every executive report path hangs off this prefix. CashSessionTemplate takes the session id
    /// as {0}.
    /// </summary>
    public const string Base = "/api/v1/reports/pro";
    public const string Summary = Base + "/summary";
    public const string Products = Base + "/products";
    public const string Staff = Base + "/staff";
    public const string Tables = Base + "/tables";
    public const string Density = Base + "/density";
    public const string StockCover = Base + "/stock-cover";
    public const string Cash = Base + "/cash";
    public const string CashSessionTemplate = Base + "/cash/sessions/{0}";
    public const string CashStatement = Base + "/cash/statement";
    public const string Settings = Base + "/settings";
    public const string FilterOptions = Base + "/filter-options";
}
