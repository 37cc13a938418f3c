namespace Galvotec.Pos.Contracts.Insights;

/// <summary>
/// Anlık görüntü üzerindeki üç sağlık durumu: fiskal sicil, yazıcı,
/// teslimat.
/// </summary>
public sealed record InsightsHealth
{
    /// <summary>
    /// Each health part starts as a fresh default instance, so consumers can read Fiscal, Printer
    /// and Delivery without null checks.
    /// </summary>
    public InsightsFiscalHealth Fiscal { get; init; } = new();

    public InsightsPrinterHealth Printer { get; init; } = new();

    public InsightsDeliveryHealth Delivery { get; init; } = new();
}

/// <summary>
/// Tüm günün satış / operasyon anlık resmi.
///
/// Versiyonlama kuralı: alanlar yalnızca eklenir; var olan hiçbir alanın adı,
/// tipi veya anlamı değiştirilmez. <see cref="Schema"/> protokol sınırını taşır.
/// </summary>
public sealed record InsightsLiveSnapshot
{
    /// <summary>
    /// Raise only when a change crosses the protocol boundary; adding fields alone does not need a
    /// new value.
    /// </summary>
    public const int CurrentSchema = 1;

    /// <summary>
    /// Defaults to the current schema, so a snapshot built without setting it claims the version
    /// this code was compiled with.
    /// </summary>
    public int Schema { get; init; } = CurrentSchema;

    public Guid SnapshotId { get; init; }

    public DateTimeOffset GeneratedAt { get; init; }

    public DateOnly BusinessDate { get; init; }

    public bool IsDayClosed { get; init; }

    public int DayStartHour { get; init; }

    public int UtcOffsetMinutes { get; init; }

    /// <summary>
    /// Defaults to "TRY" when the producer does not set a currency.
    /// </summary>
    public string Currency { get; init; } = "TRY";

    /// <summary>Masaüstü/mobil kart başlığı; henüz hesap hazır değilken boş olabilir.</summary>
    public string BusinessName { get; init; } = string.Empty;

    public string? AppVersion { get; init; }

    public bool IsTrialPeriod { get; init; }

    public InsightsSales Sales { get; init; } = InsightsSales.Empty;

    /// <summary>Gün başlangıcından bugüne ödeme dağılımı.</summary>
    public List<Galvotec.Pos.Contracts.MultiBranch.BranchPaymentTotal> Payments { get; init; } = [];

    /// <summary>
    /// Collections default to empty lists, never null, so an empty day serializes as empty arrays.
    /// </summary>
    public List<InsightsHourBucket> Hourly { get; init; } = [];

    public InsightsOpenOrders Open { get; init; } = InsightsOpenOrders.Empty;

    public List<Galvotec.Pos.Contracts.MultiBranch.BranchProductSales> TopProducts { get; init; } = [];

    public List<InsightsChannelTotal> Channels { get; init; } = [];

    public List<InsightsOrderTypeTotal> OrderTypes { get; init; } = [];

    public InsightsStockState Stock { get; init; } = new();

    public List<InsightsStaffLine> Staff { get; init; } = [];

    public InsightsCashState Cash { get; init; } = new();

    public InsightsHealth Health { get; init; } = new();
}
