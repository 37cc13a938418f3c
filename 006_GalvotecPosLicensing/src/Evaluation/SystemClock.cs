/*
 * Two ISystemClock implementations: one reads the live UTC time, the other holds a settable time
 * that moves only when set or advanced.
 */
namespace Galvotec.Pos.Licensing.Evaluation;

public sealed class SystemClock : ISystemClock
{
    public static SystemClock Instance { get; } = new();
    public DateTime UtcNow => DateTime.UtcNow;
}

public sealed class FakeClock(DateTime utcNow) : ISystemClock
{
    public DateTime UtcNow { get; set; } = utcNow;

    /// <summary>
    /// A negative span moves the clock backwards.
    /// </summary>
    public void Advance(TimeSpan by) => UtcNow = UtcNow.Add(by);
}
