using System.Text.Json.Serialization;

namespace Galvotec.Pos.Licensing;

/// <summary>
/// Plan sınırları — kapı plan adına değil sınır sayılarına bakar; sınırlar lisans dosyasında taşınır.
/// </summary>
public sealed record PlanLimits
{
    /// <summary>Geçerli bir uyarı yüzdesi verilmediğinde kullanılan varsayılan (%80).</summary>
    public const int DefaultWarnPercent = 80;

    /// <summary>Menü kalemi sınırı.</summary>
    public int MaxProducts { get; init; }

    /// <summary>Aylık sipariş yumuşak sınırı.</summary>
    public int MonthlyOrderSoftLimit { get; init; }

    /// <summary>Geçmiş rapor saklama günü.</summary>
    public int ReportHistoryDays { get; init; }

    /// <summary>Bulut yedekleme aralığı (gün).</summary>
    public int CloudBackupIntervalDays { get; init; }

    /// <summary>Eşzamanlı terminal sınırı.</summary>
    public int MaxTerminals { get; init; }

    public bool QrMenuBasic { get; init; }

    public DateTime? QrMenuBasicUntil { get; init; }

    /// <summary>
    /// Omitted from JSON when zero; zero means EffectiveMonthlyLimit falls back to
    /// MonthlyOrderSoftLimit.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int MonthlyOrderLimit { get; init; }

    /// <summary>
    /// Omitted from JSON when zero; zero or any value outside 1–99 makes OrderWarnAt use
    /// DefaultWarnPercent.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int OrderWarnPercent { get; init; }

    /// <summary>
    /// Null means hard limits apply as soon as full access ends; a later date delays them until
    /// that moment.
    /// </summary>
    public DateTime? OrderLimitHardFrom { get; init; }

    public int? MaxPrinters { get; init; }

    public DateTime? FullAccessUntil { get; init; }

    public string? SampleMenu { get; init; }

    /// <summary><see cref="FullAccessUntil"/> doluysa ve henüz geçilmediyse tam erişim vardır.</summary>
    public bool IsFullAccess(DateTime nowUtc) => FullAccessUntil is { } until && nowUtc < until;

    /// <summary>Tam erişim yoksa ve <see cref="OrderLimitHardFrom"/> boş ya da geçilmişse sert sınırlar etkindir.</summary>
    public bool HardLimitsActive(DateTime nowUtc) =>
        !IsFullAccess(nowUtc) && (OrderLimitHardFrom is not { } hardFrom || nowUtc >= hardFrom);

    /// <summary><see cref="MonthlyOrderLimit"/> &gt; 0 ise o, değilse <see cref="MonthlyOrderSoftLimit"/>.</summary>
    public int EffectiveMonthlyLimit => MonthlyOrderLimit > 0 ? MonthlyOrderLimit : MonthlyOrderSoftLimit;

    /// <summary>Uyarı eşiği: etkin aylık sınırın <see cref="OrderWarnPercent"/> (geçersizse <see cref="DefaultWarnPercent"/>) yüzdesi, yukarı yuvarlanır.</summary>
    public int OrderWarnAt
    {
        get
        {
            // No limit means no warning threshold, so callers get 0 rather than a percentage of
            // zero.
            if (EffectiveMonthlyLimit <= 0)
                return 0;
            // Only 1–99 is accepted; 0 or 100 and above use 80.
            var percent = OrderWarnPercent is > 0 and < 100 ? OrderWarnPercent : DefaultWarnPercent;
            // Dividing by a decimal keeps the fraction before rounding up: 333 at 80% is 266.4,
            // giving 267; 1500 at the default gives 1200.
            return (int)Math.Ceiling(EffectiveMonthlyLimit * percent / 100m);
        }
    }

    /// <summary>Ücretsiz paket varsayılan sınırları.</summary>
    public static PlanLimits FreeDefaults { get; } = new()
    {
        MaxProducts = 150,
        MonthlyOrderSoftLimit = 1500,
        ReportHistoryDays = 31,
        CloudBackupIntervalDays = 0,
        MaxTerminals = 1,
    };

    /// <summary>
    /// Sets both order limits to 500, so the effective limit stays 500 whichever field is read,
    /// warning at 400.
    /// </summary>
    public static PlanLimits Karar209Defaults { get; } = new()
    {
        MaxProducts = 50,
        MonthlyOrderSoftLimit = 500,
        MonthlyOrderLimit = 500,
        OrderWarnPercent = 80,
        ReportHistoryDays = 31,
        CloudBackupIntervalDays = 0,
        MaxTerminals = 1,
        MaxPrinters = 0,
        QrMenuBasic = false,
    };
}
