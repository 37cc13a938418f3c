namespace Galvotec.Pos.Server.Infrastructure;

public sealed class StartupOptions
{
    /// <summary>
    /// Nullable so an unset value can be told apart from an explicit false.
    /// </summary>
    public bool? Blocking { get; set; }
    /// <summary>
    /// Retry delays are in seconds and stored as double, so fractions such as 0.5 are allowed.
    /// </summary>
    public double InitialDatabaseRetrySeconds { get; set; } = 1;
    public double MaxDatabaseRetrySeconds { get; set; } = 10;
    public double FailedRetrySeconds { get; set; } = 60;
    public int ProbeConnectTimeoutSeconds { get; set; } = 5;
    public int RetryAfterSeconds { get; set; } = 5;

    public const string Section = "Pos:Startup";
}

/// <summary>
/// eng: Why the server is not ready, in a form an operator reads instead of a line in a log file: a code and a message.
/// tr: Sunucunun neden hazır olmadığı; log dosyasındaki bir satır yerine operatörün okuyacağı biçimde: bir kod ve bir mesaj.
/// </summary>
public sealed record StartupNotice(string Code, string Message);

/// <summary>
/// eng: Whether the server is ready to take requests, readable by request threads and /health while startup runs.
/// tr: Sunucunun istek kabul etmeye hazır olup olmadığı; başlangıç sürerken istek iş parçacıkları ve /health tarafından okunabilir.
/// </summary>
public sealed class ServerStartupState
{
    /// <summary>
    /// Stored as an int because volatile cannot be applied to an enum field; Phase casts it back.
    /// </summary>
    private volatile int phase;
    private volatile string? errorCode;
    private readonly TimeProvider time;
    private readonly DateTimeOffset startedAt;
    /// <summary>
    /// Not volatile, so a concurrent reader may see a stale count; it is only a progress figure.
    /// </summary>
    private int databaseAttempts;
    private volatile StartupNotice? notice;
    /// <summary>
    /// RunContinuationsAsynchronously keeps code awaiting WhenReady from running inline on the
    /// thread that calls Set.
    /// </summary>
    private readonly TaskCompletionSource readySignal = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public ServerStartupState(TimeProvider? time = null)
    {
        this.time = time ?? TimeProvider.System;
        // The start is stamped from the injected clock, so tests with a fake TimeProvider get
        // stable elapsed times.
        startedAt = this.time.GetUtcNow();
    }

    private TimeProvider Time => time;

    public StartupPhase Phase => (StartupPhase)phase;
    public bool IsReady => Phase == StartupPhase.Ready;
    public string? ErrorCode => errorCode;
    public DateTimeOffset StartedAt => startedAt;
    public DateTimeOffset? ReadyAt { get; private set; }

    /// <summary>
    /// eng: Database probe attempts so far.
    /// tr: Şu ana kadarki veritabanı yoklama denemeleri.
    /// </summary>
    public int DatabaseAttempts { get => databaseAttempts; internal set => databaseAttempts = value; }

    /// <summary>
    /// eng: Completes exactly once, when readiness is reached.
    /// tr: Hazırlık sağlanınca tam bir kez tamamlanır.
    /// </summary>
    public Task WhenReady => readySignal.Task;

    /// <summary>
    /// Stops growing once ReadyAt is set; for example, a start at 10:00:00 and ready at 10:00:12
    /// reports 12 seconds from then on.
    /// </summary>
    public double ElapsedSeconds => ((ReadyAt ?? Time.GetUtcNow()) - StartedAt).TotalSeconds;

    /// <summary>
    /// eng: The recorded reason why startup stopped, or null when there is none.
    /// tr: Başlangıcın neden durduğuna dair kaydedilmiş neden; yoksa null.
    /// </summary>
    public StartupNotice? Notice => notice;

    /// <summary>eng: Records why startup is stopping. tr: Başlangıcın neden durduğunu kaydeder.</summary>
    public void SetNotice(string code, string message) => notice = new(code, message);

    /// <summary>eng: Clears the recorded reason. tr: Kaydedilmiş nedeni temizler.</summary>
    public void ClearNotice() => notice = null;

    /// <summary>
    /// eng: Moves to a phase and records its error code; reaching Ready also stamps ReadyAt and completes <see cref="WhenReady"/>.
    /// tr: Bir faza geçer ve hata kodunu kaydeder; Ready'ye ulaşmak ReadyAt'i de damgalar ve <see cref="WhenReady"/>'yi tamamlar.
    /// </summary>
    internal void Set(StartupPhase phase, string? code = null)
    {
        // The code is overwritten on every transition, so moving to a phase without a code clears
        // an earlier error.
        errorCode = code;
        if (phase == StartupPhase.Ready)
        {
            ReadyAt = time.GetUtcNow();
            // eng: Order is load-bearing: the volatile PHASE write goes last, so any thread observing
            // Phase == Ready is guaranteed to also see ReadyAt (a reader seeing Ready without ReadyAt
            // would report a wrong ElapsedSeconds).
            // tr: Sıra çok önemlidir: volatile PHASE yazması en sonda gider; böylece Phase == Ready gözlemleyen
            // her iş parçacığının ReadyAt'i de göreceği garanti edilir (ReadyAt olmadan Ready gören bir okuyucu yanlış ElapsedSeconds bildirirdi).
            this.phase = (int)phase;
            // TrySetResult keeps a second move to Ready from throwing; WhenReady stays completed
            // with the first result, while ReadyAt is stamped again.
            readySignal.TrySetResult();
            return;
        }
        // Leaving Ready afterwards changes Phase but cannot reset WhenReady, which stays
        // completed.
        this.phase = (int)phase;
    }

    /// <summary>eng: Phase name for the console and /health. tr: Konsol ve /health için faz adı.</summary>
    public static string PhaseName(StartupPhase phase) => phase switch
    {
        StartupPhase.WaitingForDatabase => "waiting-for-database",
        StartupPhase.Initializing => "initializing",
        StartupPhase.Ready => "ready",
        StartupPhase.Failed => "failed",
        _ => "starting",
    };
}
