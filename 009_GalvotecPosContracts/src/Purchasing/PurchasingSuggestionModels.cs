namespace Galvotec.Pos.Contracts.Purchasing;

public enum ForecastConfidence
{
    /// <summary>
    /// Lower numbers mean higher confidence.
    /// </summary>
    High = 1,
    Medium = 2,
    Low = 3
}

/// <summary>One stable reason code per calculation step, so the UI can explain
/// a suggestion by its reason code rather than re-deriving the arithmetic.
/// Each step has its own limited, stable set of codes; this enum carries any of
/// them so a step's context reads naturally.</summary>
public enum ForecastNote
{
    /// <summary>
    /// A suggestion is explained by these codes, so a code's number must keep its meaning once the
    /// UI maps it to text.
    /// </summary>
    NewItem = 1,
    NoConsumption = 2,
    NoPurchases = 3,
    RhythmUnknown = 4,
    WeekdayUnavailable = 5,
    SeasonUnavailable = 6,
    OutliersClipped = 7,
    BelowMinimum = 8,
    SafetyFromMinimum = 9,
    InTransitDeducted = 10,
    RoundedToPack = 11
}
