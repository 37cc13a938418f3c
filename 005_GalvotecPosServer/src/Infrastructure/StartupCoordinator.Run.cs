
namespace Galvotec.Pos.Server.Infrastructure;

public sealed partial class StartupCoordinator
{
    /// <summary>
    /// Açılış sırası: port dinlemesi başladıktan sonra veritabanı yoklanır (geçici hatada artan
    /// bekleme ile, kalıcı hatada Failed fazında uzun bekleme ile yeniden denenir), sonra
    /// <see cref="IServerInitializer"/> çalışır, faz Ready olur ve ertelenen hosted service'ler
    /// sırayla başlatılır; düşen servis backoff ile yeniden başlatılır.
    /// </summary>
    private async Task RunAsync(CancellationToken ct)
    {
        if (!await WaitForApplicationStartedAsync(ct)) return;
        LogStartupTiming("açılış başladı");

        var o = options.Value;
        var initialDelay = TimeSpan.FromSeconds(Math.Max(0.1, o.InitialDatabaseRetrySeconds));
        var maxDelay = TimeSpan.FromSeconds(Math.Max(o.InitialDatabaseRetrySeconds, o.MaxDatabaseRetrySeconds));
        var delay = initialDelay;
        while (true)
        {
            try
            {
                state.Set(StartupPhase.WaitingForDatabase, state.ErrorCode);
                state.DatabaseAttempts++;
                await services.GetRequiredService<IDatabaseProbe>().ProbeAsync(ct);

                state.Set(StartupPhase.Initializing);
                await services.GetRequiredService<IServerInitializer>().InitializeAsync(ct);
                break;
            }
            catch (Exception) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex) when (IsTransientDatabaseFailure(ex))
            {
                // The database is not there yet (service still starting, network): keep waiting.
                state.Set(StartupPhase.WaitingForDatabase, "db_unreachable");
                logger.LogWarning("Veritabanına ulaşılamadı ({Error}); {Delay}s sonra yeniden denenecek.",
                    OneLine(ex), delay.TotalSeconds);
                if (!await DelayAsync(delay, ct)) return;
                delay = TimeSpan.FromTicks(Math.Min(maxDelay.Ticks, delay.Ticks * 2));
            }
            catch (Exception ex)
            {
                state.Set(StartupPhase.Failed, "startup_failed");
                logger.LogCritical(ex, "Sunucu açılışı başarısız: {Error}", OneLine(ex));
                if (!await DelayAsync(TimeSpan.FromSeconds(Math.Max(1, o.FailedRetrySeconds)), ct)) return;
                delay = initialDelay;
            }
        }

        state.Set(StartupPhase.Ready);
        LogStartupTiming("hazır");

        foreach (var service in deferred.Resolve(services))
        {
            if (ct.IsCancellationRequested) return;
            lock (stopGate)
                launchedServices.Add(service);
            try
            {
                await service.StartAsync(ct);
                WatchBackgroundService(service, 0);
            }
            catch (Exception) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                logger.LogCritical(ex, "Arka plan servisi başlatılamadı: {Service}", service.GetType().Name);
                ScheduleRestart(service, 1);
            }
        }
    }
}
