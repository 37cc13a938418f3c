namespace Galvotec.Pos.Server.Plans;

/// <summary>
/// Keeps in memory when a fiscal support request was made and when an upgrade was requested
/// during a trial.
/// </summary>
public sealed class TrialSupportRequests
{
    /// <summary>
    /// How long an upgrade request stays active for UpgradeWatchActive.
    /// </summary>
    public static readonly TimeSpan UpgradeWatch = TimeSpan.FromHours(6);
    private readonly TimeProvider _time;
    /// <summary>
    /// Stored as ticks so reads and writes are atomic with Interlocked; zero means nothing
    /// recorded.
    /// </summary>
    private long _fiscalRequestedAtTicks;
    private long _upgradeIntentAtTicks;

    public TrialSupportRequests(TimeProvider time) => _time = time;

    public DateTime? FiscalRequestedAt => ReadIfAny(ref _fiscalRequestedAtTicks);

    public DateTime? UpgradeIntentAt => ReadIfAny(ref _upgradeIntentAtTicks);

    public DateTime RequestFiscalSupport()
    {
        var at = _time.GetUtcNow().UtcDateTime;
        Interlocked.Exchange(ref _fiscalRequestedAtTicks, at.Ticks);
        return at;
    }

    public void MarkUpgradeIntent() =>
        Interlocked.Exchange(ref _upgradeIntentAtTicks, _time.GetUtcNow().UtcDateTime.Ticks);

    /// <summary>
    /// Whether an upgrade was requested within the <see cref="UpgradeWatch"/> window.
    /// </summary>
    public bool UpgradeWatchActive
    {
        get
        {
            var at = UpgradeIntentAt;
            // Strictly under six hours; a request exactly six hours old is no longer active.
            return at is { } t && _time.GetUtcNow().UtcDateTime - t < UpgradeWatch;
        }
    }

    /// <summary>
    /// Forgets the recorded upgrade request.
    /// </summary>
    public void ClearUpgradeIntent() => Interlocked.Exchange(ref _upgradeIntentAtTicks, 0);

    private static DateTime? ReadIfAny(ref long field)
    {
        var ticks = Interlocked.Read(ref field);
        // A tick value of zero reads as null, so a request recorded at DateTime.MinValue would be
        // indistinguishable from none.
        return ticks == 0 ? null : new DateTime(ticks, DateTimeKind.Utc);
    }
}
