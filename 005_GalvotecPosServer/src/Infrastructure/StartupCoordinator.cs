using Galvotec.Pos.Server.Services;
using Microsoft.Extensions.Options;

namespace Galvotec.Pos.Server.Infrastructure;

/// <summary>
/// Kabuğun GERÇEK açılışı (UI gösterildikten SONRA): DB hazırlığı + Migrator, sonra gecikmeli
/// hosted service'leri (scheduler'lar) sırayla etkinleştirir. Hedefler:
///  • Thread sayısı, hazırlanan servis sayısı değil disk-limitli I/O tarafından belirlenir (seri).
///  • Migrator çalışmadan HİÇBİR ağır sorgu başlamaz (DB yaratma/şema geriden gelir) — yarış yok.
///  • Bir servis düşerse DİĞERLERİ ölmez; düşen servis backoff ile yeniden dener ve söner halde
///    kalınmaz (ASP.NET'te BackgroundService düşerse uygulama kapanır — bunu önlüyoruz).
/// </summary>
public sealed partial class StartupCoordinator : IHostedService
{
    /// <summary>Testler için değiştirilebilir (canlı: 15 sn); yeniden başlatma gecikmesinin tabanı.</summary>
    public static TimeSpan RestartBaseDelay { get; set; } = TimeSpan.FromSeconds(15);

    private readonly IServiceProvider services;
    private readonly ServerStartupState state;
    private readonly DeferredHostedServices deferred;
    private readonly IOptions<StartupOptions> options;
    private readonly IHostApplicationLifetime lifetime;
    private readonly IHostEnvironment environment;
    private readonly ILogger<StartupCoordinator> logger;
    private readonly CancellationTokenSource shutdown = new();

    // Tüm Task referansları aynı lock altında okunur; tekrar StopAsync çağrısı aynı Task'i alır.
    private readonly List<IHostedService> launchedServices = new();
    private readonly object stopGate = new();
    private Task? backgroundRun;
    private bool stopRun;
    private Task? stopTask;

    public StartupCoordinator(IServiceProvider services, ServerStartupState state,
        DeferredHostedServices deferred, IOptions<StartupOptions> options,
        IHostApplicationLifetime lifetime, IHostEnvironment environment,
        ILogger<StartupCoordinator> logger)
    {
        this.services = services; this.state = state; this.deferred = deferred;
        this.options = options; this.lifetime = lifetime; this.environment = environment; this.logger = logger;
    }

    /// <summary>
    /// Canlı/test runner'ların referans alabileceği gerçek sıra sonu. Blocking modda StartAsync döngüyü
    /// bekletir ve bu <see cref="Task"/> StartAsync dönmeden tamamlanmış olur.
    /// </summary>
    public Task? Running => backgroundRun;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        LogStartupTiming("port dinleme başladı");
        bool blocking = deferred.Blocking;
        // In blocking mode the host awaits the whole deferred run before StartAsync returns, so
        // Running is already complete by then. Otherwise StartAsync returns at once and the run
        // continues in the background.
        backgroundRun = Task.Run(RunAsync);
        return blocking ? backgroundRun : Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        lock (stopGate)
        {
            // Creating the task under the lock with ??= means every StopAsync call, concurrent or
            // repeated, gets the same Task, and the stop sequence runs only once.
            return stopTask ??= StopCoreAsync(cancellationToken);
        }
    }

    private async Task StopCoreAsync(CancellationToken cancellationToken)
    {
        // Host-managed deadline her zaman kazanır: background/startup job'lar ShutdownToken'a bakar.
        await shutdown.CancelAsync();
        if (backgroundRun != null)
        {
            // The host's token only limits how long we wait here. On its deadline we still go on
            // to stop the services that were launched.
            try { await backgroundRun.WaitAsync(cancellationToken); }
            catch (OperationCanceledException) { /* host deadline'ı: kapanış tamamlanmalı */ }
        }

        IHostedService[] toStop;
        lock (stopGate)
        {
            // Stop in reverse launch order, so a service stops before the ones started ahead of
            // it. The list is cleared under the lock so a second pass finds nothing to stop.
            toStop = launchedServices.AsEnumerable().Reverse().ToArray();
            launchedServices.Clear();
        }
        foreach (IHostedService s in toStop)
        {
            // One failing StopAsync is logged and does not keep the remaining services from being
            // stopped.
            try { await s.StopAsync(cancellationToken); }
            catch (Exception ex) { logger.LogError(ex, "Hosted service durdurulurken hata: {Svc}", s.GetType().Name); }
        }
    }

    private Task RunAsync() => RunAsync(shutdown.Token);

    /// <summary>Üstel backoff: taban gecikme × 2^(deneme-1), en çok 10 dakika.</summary>
    internal static TimeSpan RestartDelay(int attempt) =>
        TimeSpan.FromTicks(Math.Min(TimeSpan.FromMinutes(10).Ticks,
            RestartBaseDelay.Ticks * (1L << Math.Clamp(attempt - 1, 0, 10))));

    private void WatchBackgroundService(IHostedService service, int attempt)
    {
        // Only a BackgroundService whose ExecuteTask exists can be watched. Other hosted services,
        // or one whose execution has not begun, get no restart.
        if (service is not BackgroundService background || background.ExecuteTask is not { } execution)
            return;

        execution.ContinueWith(t =>
        {
            // A normal or cancelled completion is not restarted, and neither is a fault during
            // shutdown. Only a fault outside shutdown triggers a restart.
            if (!t.IsFaulted || shutdown.IsCancellationRequested) return;
            logger.LogCritical(t.Exception?.GetBaseException(),
                "Arka plan servisi düştü, yeniden başlatılacak: {Service}", service.GetType().Name);
            ScheduleRestart(service, attempt + 1);
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    private void ScheduleRestart(IHostedService service, int attempt)
    {
        // Worked numbers with the 15 s base: attempt 1 waits 15 s, attempt 2 waits 30 s, attempt 6
        // waits 480 s. From attempt 7 on (15 s × 64 = 960 s) the 10-minute cap applies. Attempts
        // of 0 or less use the base delay.
        TimeSpan delay = RestartDelay(attempt);
        Task.Run(async () =>
        {
            // When shutdown cancels the delay, we give up quietly with no restart.
            if (!await DelayAsync(delay, shutdown.Token)) return;
            try
            {
                // CancellationToken.None is passed so a restart is not cut short by a token tied
                // to the original start.
                await service.StartAsync(CancellationToken.None);
                logger.LogWarning("Arka plan servisi yeniden başlatıldı: {Service} (deneme {Attempt})",
                    service.GetType().Name, attempt);
                // Watch again with the same attempt number. The next fault schedules attempt + 1,
                // so the delay keeps growing across repeated failures.
                WatchBackgroundService(service, attempt);
            }
            catch (Exception ex) when (!shutdown.IsCancellationRequested)
            {
                // During shutdown the filter lets the exception through unlogged, and no further
                // restart is scheduled.
                logger.LogCritical(ex, "Arka plan servisi yeniden başlatılamadı: {Service} (deneme {Attempt})",
                    service.GetType().Name, attempt);
                ScheduleRestart(service, attempt + 1);
            }
        });
    }

    private async Task<bool> WaitForApplicationStartedAsync(CancellationToken ct)
    {
        CancellationToken started = lifetime.ApplicationStarted;
        // In blocking mode StartAsync is still waiting on this run, and ApplicationStarted fires
        // only after hosted services start. Waiting here would never finish, so we return
        // immediately.
        if (deferred.Blocking || !started.CanBeCanceled || started.IsCancellationRequested)
            return !ct.IsCancellationRequested;

        // RunContinuationsAsynchronously keeps the code after the await from running inline inside
        // the token callbacks.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using (started.Register(() => tcs.TrySetResult()))
        using (ct.Register(() => tcs.TrySetCanceled(ct)))
        {
            try
            {
                await tcs.Task;
                return true;
            }
            catch (OperationCanceledException)
            {
                // Returning false means shutdown came before the host finished starting.
                return false;
            }
        }
    }

    private static async Task<bool> DelayAsync(TimeSpan delay, CancellationToken ct)
    {
        try
        {
            await Task.Delay(delay, ct);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    private void LogStartupTiming(string phase)
    {
        double? elapsed;
        // Reading the process start time can throw on some platforms or without permission. In
        // that case -1 is logged in place of the elapsed time.
        try { elapsed = (DateTime.Now - System.Diagnostics.Process.GetCurrentProcess().StartTime).TotalSeconds; }
        catch (Exception ex) when (
            ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
        { elapsed = null; }
        logger.LogInformation("POS açılış zamanlaması: {Phase} — süreç açılışından sonra {Elapsed}s", phase,
            elapsed ?? -1);
    }

    private static string OneLine(Exception ex)
    {
        var sql = FindException<Microsoft.Data.SqlClient.SqlException>(ex);
        return sql is not null
            ? "SqlException " + sql.Number + ": " + sql.Message
            : ex.GetType().Name + ": " + ex.Message;
    }

    private static T? FindException<T>(Exception ex) where T : Exception
    {
        // First walk the InnerException chain. An AggregateException only exposes its first inner
        // exception that way, so all of its inner exceptions are then searched recursively.
        for (Exception? e = ex; e is not null; e = e.InnerException)
            if (e is T match) return match;
        if (ex is AggregateException aggregate)
            return aggregate.InnerExceptions.Select(FindException<T>).FirstOrDefault(x => x is not null);
        return null;
    }

    /// <summary>
    /// GEÇİCİ/kurtarılabilir hata mı? SqlException varsa: sınıfı ≥20 (bağlantıyı koparan hata) ya da
    /// bilinen bağlantı/zaman aşımı/oturum/deadlock kodlarından biri geçicidir. SqlException yoksa
    /// zaman aşımı veya Windows ağ/IO hatası (Win32Exception) aranır.
    /// </summary>
    internal static bool IsTransientDatabaseFailure(Exception ex)
    {
        var sql = FindException<Microsoft.Data.SqlClient.SqlException>(ex);
        if (sql is not null)
        {
            // Class 20 and above are severity levels at which the server drops the connection.
            // Those are treated as transient whatever the number is.
            bool transient = sql.Class >= 20 || sql.Number is
                -2 or -1 or 2 or 26 or 40 or 53 or 121    // zaman aşımı; sunucu bulunamadı/erişilemiyor; ağ/SSL transport
                or 233 or 258                             // connection initialization / bekleme zaman aşımı
                or 10053 or 10054 or 10060 or 10061       // WSAECONNABORTED/RESET, timeout, ECONNREFUSED
                or 11001 or 17142 or 18401 or 18456 or 4060 or 1205
                or 4064;                                  // DB yok/erişilemiyor, oturum, deadlock victim
            return transient;
        }
        // With no SqlException, any timeout or Win32Exception anywhere in the tree counts as
        // transient.
        return FindException<TimeoutException>(ex) is not null || FindException<System.ComponentModel.Win32Exception>(ex) is not null;
    }
}
