/*
 * Keeps the clock of one time-billed line: start, pauses, stop and a start correction, each
 * changed through an internal method. Pause, Resume and Stop throw a DomainException when called
 * in the wrong state. State follows only from which of StoppedAt and PausedAt are set. Used turns
 * these timestamps into elapsed time, and Units passes it to the rule rebuilt from the three
 * stored rule values.
 */
using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Core.Orders;

/// <summary>
/// Süreye göre ücretlendirilen satırın sayaç durumu; faturalanan birim sayısı
/// <see cref="OrderLine.Quantity"/> üzerinde tutulur. Başlatma ve değişiklikler <see cref="Order"/> üzerinden yapılır.
/// </summary>
public sealed class LineTimeCharge
{
    private LineTimeCharge()
    {
    }

    /// <summary>
    /// Validates the rule first, so an invalid rule throws before any value is set. The rule is
    /// then kept as three plain values, and Rule rebuilds it on demand.
    /// </summary>
    internal LineTimeCharge(TimeChargeRule rule, DateTimeOffset startedAt)
    {
        rule.Validate();
        UnitMinutes = rule.UnitMinutes;
        ToleranceMinutes = rule.ToleranceMinutes;
        MinimumUnits = rule.MinimumUnits;
        StartedAt = startedAt;
    }

    /// <summary>Sayaç başlangıcı; <see cref="AdjustStart"/> ile düzeltilebilir.</summary>
    public DateTimeOffset StartedAt { get; private set; }

    /// <summary>Duraklatılma anı; duraklatılmamışsa null.</summary>
    public DateTimeOffset? PausedAt { get; private set; }

    /// <summary>Önceki duraklamaların toplam süresi (saniye).</summary>
    public int PausedSeconds { get; private set; }

    /// <summary>Durdurulma anı; açık sayaçta null.</summary>
    public DateTimeOffset? StoppedAt { get; private set; }

    public int UnitMinutes { get; private set; }

    public int ToleranceMinutes { get; private set; }

    public int MinimumUnits { get; private set; }

    public Guid? AdjustedByUserId { get; private set; }

    public string? AdjustReason { get; private set; }

    public TimeChargeRule Rule => new(UnitMinutes, ToleranceMinutes, MinimumUnits);

    public TimeChargeState State => StoppedAt is not null
        ? TimeChargeState.Stopped
        : (PausedAt is not null ? TimeChargeState.Paused : TimeChargeState.Running);

    public bool IsOpen => StoppedAt is null;

    /// <summary>Kullanılan süre — duraklamalar düşülür, negatif olmaz.</summary>
    public TimeSpan Used(DateTimeOffset now)
    {
        // The end point is the stop time, else the current pause start, else now, so a stopped or
        // paused clock stops growing. Example: started 10:00 with earlier pauses of 600 seconds,
        // running at 11:00, gives 60 − 10 = 50 minutes.
        var ongoing = (StoppedAt ?? PausedAt ?? now) - StartedAt - TimeSpan.FromSeconds(PausedSeconds);
        return ongoing < TimeSpan.Zero ? TimeSpan.Zero : ongoing;
    }

    /// <summary><see cref="Used"/> süresinin faturalanan birim sayısı.</summary>
    public int Units(DateTimeOffset now) => Rule.BillableUnits(Used(now));

    internal void Pause(DateTimeOffset now)
    {
        if (State != TimeChargeState.Running)
        {
            throw new DomainException("time_charge_state");
        }

        // Clamped to StartedAt, so a now earlier than the start cannot place the pause before the
        // clock began.
        PausedAt = Max(now, StartedAt);
    }

    internal void Resume(DateTimeOffset now)
    {
        switch (State)
        {
            case TimeChargeState.Paused:
                // Only the closing pause is added, truncated to whole seconds and never negative.
                PausedSeconds += (int)Math.Max(0, (Max(now, PausedAt!.Value) - PausedAt.Value).TotalSeconds);
                PausedAt = null;
                break;
            case TimeChargeState.Stopped:
                // Reopening does not add the stopped interval to PausedSeconds, so that interval
                // counts as used time. If the clock was stopped while paused, PausedAt is still
                // set and the charge returns to Paused, not Running.
                StoppedAt = null;
                break;
            default:
                throw new DomainException("time_charge_state");
        }
    }

    internal void Stop(DateTimeOffset now)
    {
        switch (State)
        {
            case TimeChargeState.Running:
                StoppedAt = Max(now, StartedAt);
                break;
            case TimeChargeState.Paused:
                // Ends the clock at the pause start, so the current pause is never billed;
                // PausedAt is left set.
                StoppedAt = PausedAt;
                break;
            default:
                throw new DomainException("time_charge_state");
        }
    }

    /// <summary>Başlangıç zamanını düzeltir; durdurma/duraklatma anından sonrası kabul edilmez.</summary>
    internal void AdjustStart(DateTimeOffset startedAt, Guid userId, string reason, DateTimeOffset now)
    {
        var boundary = StoppedAt ?? PausedAt ?? now;
        // A start later than the stop, pause or current time is rejected. Each accepted correction
        // overwrites the previous user and reason.
        if (startedAt > boundary)
        {
            throw new DomainException("validation_failed");
        }

        StartedAt = startedAt;
        AdjustedByUserId = userId;
        AdjustReason = reason;
    }

    /// <summary>
    /// A shallow member copy whose values RestoreFrom can write back.
    /// </summary>
    internal LineTimeCharge Copy() => (LineTimeCharge)MemberwiseClone();

    internal void RestoreFrom(LineTimeCharge s)
    {
        // Restores the clock and adjustment fields only; the three rule values are left as they
        // are.
        StartedAt = s.StartedAt; PausedAt = s.PausedAt; PausedSeconds = s.PausedSeconds; StoppedAt = s.StoppedAt;
        AdjustedByUserId = s.AdjustedByUserId; AdjustReason = s.AdjustReason;
    }

    private static DateTimeOffset Max(DateTimeOffset a, DateTimeOffset b) => a > b ? a : b;
}
