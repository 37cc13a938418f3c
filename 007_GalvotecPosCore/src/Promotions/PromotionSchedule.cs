namespace Galvotec.Pos.Core.Promotions;

/// <summary>
/// Daypart / date gating for a <see cref="Promotion"/>. An empty schedule
/// (no start/end date, no days, no time windows) means always-on.
/// </summary>
public sealed record PromotionSchedule
{
    public DateOnly? StartDate { get; init; }
    public DateOnly? EndDate { get; init; }

    /// <summary>Days of week the promo applies on. Empty = every day.</summary>
    public IReadOnlyList<DayOfWeek> Days { get; init; } = Array.Empty<DayOfWeek>();

    /// <summary>Time-of-day windows. Empty = any time of day.</summary>
    public IReadOnlyList<PromotionTimeWindow> TimeWindows { get; init; } = Array.Empty<PromotionTimeWindow>();

    /// <summary>True when the promo should be live at the supplied local moment.</summary>
    public bool IsActiveAt(DateTime local)
    {
        var date = DateOnly.FromDateTime(local);

        // Without time windows only the date range and day-of-week decide.
        if (TimeWindows.Count == 0)
        {
            return DayAllowed(date);
        }

        var time = TimeOnly.FromDateTime(local);
        foreach (var window in TimeWindows)
        {
            // Checked before CrossesMidnight, which is also true when Start equals End, so equal
            // bounds never take the overnight path.
            if (window.Start == window.End)
            {
                // 0-length window = always-on for the day, but the date gate
                // still applies (start/end date, day-of-week).
                if (DayAllowed(date)) return true;
                continue;
            }

            if (!window.CrossesMidnight)
            {
                // End is exclusive: a 09:00→17:00 window is off at exactly 17:00.
                if (time >= window.Start && time < window.End && DayAllowed(date)) return true;
                continue;
            }

            // Crosses midnight: today after start, OR after midnight before end
            // of a window that started on the previous day.
            if (time >= window.Start && DayAllowed(date)) return true;
            // The early-morning half of an overnight window belongs to the day it started, so the
            // day and date gates are checked against yesterday: a Friday-only 22:00→02:00 window
            // is live at 01:00 Saturday.
            if (time < window.End && DayAllowed(date.AddDays(-1))) return true;
        }
        return false;
    }

    public bool CoversDate(DateOnly date) =>
        (StartDate is null || date >= StartDate.Value) &&
        (EndDate is null || date <= EndDate.Value);

    /// <summary>
    /// A day passes only if it lies in the date range and, when Days is non-empty, is one of the
    /// listed weekdays.
    /// </summary>
    private bool DayAllowed(DateOnly date) =>
        CoversDate(date) &&
        (Days.Count == 0 || Days.Contains(date.DayOfWeek));
}

public sealed record PromotionTimeWindow(TimeOnly Start, TimeOnly End)
{
    /// <summary>True when the window wraps past midnight (e.g. 22:00 → 02:00).</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool CrossesMidnight => End <= Start;
}
