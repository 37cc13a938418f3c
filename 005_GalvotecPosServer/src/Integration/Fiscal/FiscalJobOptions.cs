namespace Galvotec.Pos.Server.Integration.Fiscal;

/// <summary>
/// Timing settings read from the "Fiscal" configuration section; all values are in seconds except
/// the retention, which is in days.
/// </summary>
public sealed class FiscalJobOptions
{
    public const string Section = "Fiscal";

    // Senkron endpoint bekleme süresi. Aşılırsa 503 + job güncel durumu; yazar
    // arkaplanda bitirir, istemci polling ile alır.
    public int SyncWaitSeconds { get; set; } = 60;

    public int OrderLockWaitSeconds { get; set; } = 10;
    public int ShutdownGraceSeconds { get; set; } = 25;
    public int HeartbeatSeconds { get; set; } = 5;
    public int OrphanAfterSeconds { get; set; } = 30;
    /// <summary>
    /// Left at zero unless configured.
    /// </summary>
    public int JobTimeoutSeconds { get; set; }
    public int JobRetentionDays { get; set; } = 30;
}
