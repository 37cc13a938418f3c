/*
 * Shared reservation time arithmetic: the lock window opens lockLeadMinutes before the reserved
 * time, and a pending booking turns overdue graceMinutes after it. PhaseOf classifies a
 * reservation from its status and these two boundaries, Overlaps tests same-table collisions, and
 * LeadText formats lead times.
 */
namespace Galvotec.Pos.Contracts.Floor;

/// <summary>
/// Rezervasyon zamanlama matematiği — tek kaynak.
/// </summary>
public static class ReservationTiming
{
    /// <summary>Picker granülarıtesi (dk).</summary>
    public const int PickerStepMinutes = 15;
    public const int MaxLockLeadMinutes = 720; // 12 saat

    public static DateTimeOffset LockStart(DateTimeOffset reservedFor,
                                           int lockLeadMinutes) =>
        reservedFor.AddMinutes(-lockLeadMinutes);

    public static DateTimeOffset NoShowAfter(DateTimeOffset reservedFor,
                                             int graceMinutes) =>
        reservedFor.AddMinutes(graceMinutes);

    /// <summary>
    /// Checks run in order, so Overdue wins over Locked: reserved 19:00, lead 60, grace 15 gives
    /// Overdue at 19:20, Locked at 18:30, Waiting at 17:50.
    /// </summary>
    public static ReservationPhase PhaseOf(ReservationStatus status,
                                           DateTimeOffset reservedFor,
                                           int lockLeadMinutes,
                                           int graceMinutes,
                                           DateTimeOffset now) =>
        status != ReservationStatus.Pending ? ReservationPhase.Closed
        : now >= NoShowAfter(reservedFor, graceMinutes) ? ReservationPhase.Overdue
        : now >= LockStart(reservedFor, lockLeadMinutes) ? ReservationPhase.Locked
        : ReservationPhase.Waiting;

    /// <summary>
    /// Aynı masa süresinde örtüşme (<c>|Δ|&lt;d</c>); tam <c>d</c> fark
    /// örtüşme sayılmaz.
    /// </summary>
    public static bool Overlaps(DateTimeOffset a, DateTimeOffset b, int durationMinutes) =>
        Math.Abs((a - b).TotalMinutes) < durationMinutes;

    /// <summary>
    /// For example, 90 gives "1 sa 30 dk" and 120 gives "2 sa"; zero or negative gives the on-time
    /// text.
    /// </summary>
    public static string LeadText(int minutes) => minutes switch
    {
        <= 0 => "Tam saatinde",
        < 60 => $"{minutes} dk",
        _ => minutes % 60 == 0 ? $"{minutes / 60} sa"
                               : $"{minutes / 60} sa {minutes % 60} dk",
    };

    /// <summary>Formun teklif ettiği hazırlık süreleri (dk).</summary>
    public static readonly IReadOnlyList<int> LeadPresets = [30, 60, 120, 180];
}
