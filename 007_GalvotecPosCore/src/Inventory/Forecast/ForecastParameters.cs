namespace Galvotec.Pos.Core.Inventory.Forecast;

/// <summary>
/// Forecast tool parameters, fixed values.
/// </summary>
public static class ForecastParameters
{
    /// <summary>Days without a delivery until the supplier's next one, a default until supplier lead times are recorded.</summary>
    public const int DefaultLeadTimeDays = 1;

    /// <summary>Days of cover the order suggestion aims for.</summary>
    public const int DefaultCoverageDays = 7;

    /// <summary>Demand window for the basic forecast.</summary>
    public const int RecentWindowDays = 15;

    /// <summary>Comparison window.</summary>
    public const int LevelWindowDays = 30;

    /// <summary>Weekday profile window.</summary>
    public const int PatternWindowDays = 56;

    /// <summary>Minimum observed days in the window for a weekday profile to be trusted.</summary>
    public const int MinDaysForWeekday = 28;

    /// <summary>Minimum observed days for outlier detection to be meaningful at all.</summary>
    public const int MinDaysForOutliers = 7;

    /// <summary>Minimum observed days for sigma to be worth using at all, below it sigma stays zero.</summary>
    public const int MinDaysForSigma = 7;

    /// <summary>Window for the last-year seasonal comparison.</summary>
    public const int SeasonWindowDays = 30;

    /// <summary>Default service level for stock maintenance, the share of normal days the on-hand stock must cover.</summary>
    public static readonly decimal DefaultServiceLevelPercent = 95m;

    /// <summary>Weight of the recent demand window in the basic blend.</summary>
    public static readonly decimal RecentWeight = 0.6m;

    /// <summary>Weight of the earlier demand window in the basic blend.</summary>
    public static readonly decimal PreviousWeight = 0.4m;

    /// <summary>MAD multiplier for dropping a faulty consumption day.</summary>
    public static readonly decimal OutlierMadMultiplier = 3m;

    /// <summary>MAD times 1.4826 gives an estimated sigma for normally distributed days.</summary>
    public static readonly decimal MadToSigma = 1.4826m;

    /// <summary>Minimum last-year factor before seasonal adjustment is applied.</summary>
    public static readonly decimal SeasonMin = 0.5m;

    /// <summary>Maximum last-year factor before seasonal adjustment is applied.</summary>
    public static readonly decimal SeasonMax = 2.0m;

    /// <summary>Minimum observed days in the comparison year for a last-year factor to be trusted.</summary>
    public const int MinDaysForSeason = 395;

    /// <summary>Minimum registered purchase dates over the whole history before the arrival rhythm is trusted at all.</summary>
    public const int MinPurchasesForRhythm = 3;

    /// <summary>Recent purchases inspected for a firm quantity in the suggestion, the last typical quantities.</summary>
    public const int RhythmLookbackPurchases = 10;

    /// <summary>Days of registered history below which an item counts as new, with no recorded consumption and no firm advice.</summary>
    public const int NewItemDays = 7;

    /// <summary>Receipts listed on the drill-down.</summary>
    public const int LastPurchasesShown = 10;

    /// <summary>Longest depletion estimate forwards, beyond which the dash becomes a date that can mean anything.</summary>
    public const int MaxDepletionDays = 365;
}
