/*
 * Persisted purchase-assistant settings: the default lead time, coverage days, service level, a
 * waste flag, and per-supplier lead-time exceptions stored as JSON text. Every change goes through
 * Update, which checks all values before assigning any, so a rejected call leaves the previous
 * state intact. LeadTimeFor resolves one supplier's lead time, and ToForecastSettings copies the
 * defaults into the forecast's settings.
 */
using System.Text.Json;
using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Core.Inventory.Forecast;

/// <summary>Alım-asistanı ayarları: varsayılan teslim süresi + satıcı bazlı istisnalar.</summary>
public sealed class PurchaseAssistantSettings : Entity
{
    public const int MaxLeadTimeDays = 60;

    public const int MaxCoverageDays = 90;

    public const decimal MinServiceLevel = 80m;

    public const decimal MaxServiceLevel = 99.5m;

    /// <summary>
    /// Seeds the JSON with "{}" so SupplierLeadTimes yields an empty map. The public constructor
    /// runs this first.
    /// </summary>
    private PurchaseAssistantSettings()
    {
        SupplierLeadTimesJson = "{}";
    }

    public PurchaseAssistantSettings(int defaultLeadTimeDays, int defaultCoverageDays, decimal serviceLevelPercent, bool includeWaste)
        : this()
    {
        // Construction goes through Update, so it gets the same validation and starts with no
        // supplier exceptions.
        Update(defaultLeadTimeDays, defaultCoverageDays, serviceLevelPercent, includeWaste, new Dictionary<Guid, int>());
    }

    /// <summary>
    /// Defaults are a 1-day lead time, 7-day coverage, 95% service level, and waste included.
    /// </summary>
    public static PurchaseAssistantSettings CreateDefault() => new(1, 7, 95m, true);

    public int DefaultLeadTimeDays { get; private set; }

    public int DefaultCoverageDays { get; private set; }

    public decimal ServiceLevelPercent { get; private set; }

    public bool IncludeWasteInDemand { get; private set; }

    public string SupplierLeadTimesJson { get; private set; }

    /// <summary>
    /// Deserialized on each access, so edits to the returned dictionary are never stored. A JSON
    /// "null" yields an empty map.
    /// </summary>
    public IReadOnlyDictionary<Guid, int> SupplierLeadTimes =>
        JsonSerializer.Deserialize<Dictionary<Guid, int>>(SupplierLeadTimesJson) ?? new Dictionary<Guid, int>();

    public void Update(int defaultLeadTimeDays, int defaultCoverageDays, decimal serviceLevelPercent, bool includeWaste,
                      IReadOnlyDictionary<Guid, int> supplierLeadTimes)
    {
        // Allowed ranges are lead time 0–60, coverage 1–90 and service level 80–99.5.
        if (defaultLeadTimeDays is < 0 or > MaxLeadTimeDays)
        {
            throw new DomainException("validation_failed");
        }

        if (defaultCoverageDays is < 1 or > MaxCoverageDays)
        {
            throw new DomainException("validation_failed");
        }

        if (serviceLevelPercent < MinServiceLevel || serviceLevelPercent > MaxServiceLevel)
        {
            throw new DomainException("percent_invalid");
        }

        if (supplierLeadTimes.Count > 500
            || supplierLeadTimes.Values.Any(v => v is < 0 or > MaxLeadTimeDays))
        {
            throw new DomainException("validation_failed");
        }

        DefaultLeadTimeDays = defaultLeadTimeDays;
        DefaultCoverageDays = defaultCoverageDays;
        // Rounding happens after the range check, so 95.45 becomes 95.5 while 99.56 has already
        // been rejected.
        ServiceLevelPercent = Math.Round(serviceLevelPercent, 1, MidpointRounding.AwayFromZero);
        IncludeWasteInDemand = includeWaste;
        // Keys are sorted so the same map always serializes to identical text.
        SupplierLeadTimesJson = JsonSerializer.Serialize(supplierLeadTimes.OrderBy(kv => kv.Key).ToDictionary(kv => kv.Key, kv => kv.Value));
    }

    /// <summary>
    /// A null supplier or a missing entry falls back to the default. An explicit 0 entry is
    /// honoured.
    /// </summary>
    public int LeadTimeFor(Guid? supplierId)
        => supplierId is { } id && SupplierLeadTimes.TryGetValue(id, out var days) ? days : DefaultLeadTimeDays;

    /// <summary>
    /// Supplier exceptions are not copied here; per-supplier lead time comes only from LeadTimeFor.
    /// </summary>
    public ForecastSettings ToForecastSettings() => new()
    {
        DefaultLeadTimeDays = DefaultLeadTimeDays,
        DefaultCoverageDays = DefaultCoverageDays,
        ServiceLevelPercent = ServiceLevelPercent,
        IncludeWasteInDemand = IncludeWasteInDemand
    };
}
