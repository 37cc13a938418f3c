/*
 * Computes billable time for a timed charge. Used measures elapsed time less pauses, Units turns
 * that into billed units, and UntilNextUnit says when a running charge bills again. The area and
 * table records carry the same settings.
 */
namespace Galvotec.Pos.Contracts.Orders;

public sealed record TimeChargeDto(
    TimeChargeState State,
    DateTimeOffset StartedAt,
    DateTimeOffset? PausedAt,
    int PausedSeconds,
    DateTimeOffset? StoppedAt,
    int UnitMinutes,
    int ToleranceMinutes,
    int MinimumUnits,
    string? AdjustReason = null)
{
    public TimeSpan Used(DateTimeOffset now)
    {
        // Counting freezes at stop, else at pause; accumulated pause seconds are then subtracted
        // and negative results become zero.
        var at = StoppedAt ?? PausedAt ?? now;
        var used = at - StartedAt - TimeSpan.FromSeconds(PausedSeconds);
        return used < TimeSpan.Zero ? TimeSpan.Zero : used;
    }

    public int Units(DateTimeOffset now)
    {
        var seconds = Math.Max(0L, (long)Math.Floor(Used(now).TotalSeconds));
        var unit = Math.Max(1, UnitMinutes) * 60L;
        var units = seconds / unit;
        // A partial unit bills only when its remainder exceeds the tolerance: with 60-minute units
        // and 10 minutes tolerance, 70 minutes bills 1 and 71 bills 2; the total is raised to
        // MinimumUnits and capped at 9999.
        if (seconds % unit > ToleranceMinutes * 60L) units++;
        return (int)Math.Max(MinimumUnits, Math.Min(units, 9999));
    }

    public TimeSpan? UntilNextUnit(DateTimeOffset now)
    {
        if (State != TimeChargeState.Running) return null;
        var seconds = (long)Math.Floor(Used(now).TotalSeconds);
        var unit = Math.Max(1, UnitMinutes) * 60L;
        // With those settings at 30 minutes, Units is 1, so remain is 3600 + 600 - 1800 = 2400
        // seconds.
        var remain = Units(now) * unit + ToleranceMinutes * 60L - seconds;
        return remain > 0 ? TimeSpan.FromSeconds(remain) : TimeSpan.Zero;
    }
}

public sealed record AreaTimeChargeDto(
    Guid? ProductId,
    int UnitMinutes,
    int ToleranceMinutes,
    int MinimumUnits,
    bool AutoStart);

public sealed record TableTimeChargeDto(
    Guid LineId,
    string Name,
    decimal UnitPrice,
    TimeChargeDto Charge);
