using Galvotec.Pos.Fiscal;
using Galvotec.Pos.Fiscal.Models;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Fiscal;
using Galvotec.Pos.Server.Integration.Licensing;

namespace Galvotec.Pos.Server.Health;

/// <summary>
/// Yazarkasa bağlantısı koptuğunda yeniden bağlanmayı dener. Sunucu hazır olduktan sonra
/// belirli aralıklarla yoklar; denemeler arası bekleme 1 dk ×2^n, üst sınır
/// FiscalMaxBackoffMinutes; başarıdan sonra sıfırlanır.
/// </summary>
public sealed class FiscalReconnectWatchdog : BackgroundService
{
    private readonly IServiceProvider services;
    private readonly ServerStartupState startup;
    private readonly SelfHealJournal journal;
    private readonly IOptions<HealthOptions> options;
    private readonly TimeProvider time;
    private readonly ILogger<FiscalReconnectWatchdog> logger;

    /// <summary>
    /// This counts consecutive failed attempts. It goes back to zero only on success or when the
    /// device is found Connected or Degraded.
    /// </summary>
    private int failures;
    private DateTimeOffset nextAttempt = DateTimeOffset.MinValue;

    public FiscalReconnectWatchdog(
        IServiceProvider services,
        ServerStartupState startup,
        SelfHealJournal journal,
        IOptions<HealthOptions> options,
        TimeProvider time,
        ILogger<FiscalReconnectWatchdog> logger)
    {
        this.services = services;
        this.startup = startup;
        this.journal = journal;
        this.options = options;
        this.time = time;
        this.logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!options.Value.FiscalReconnectEnabled)
            return;

        // Sunucu tamamen hazır olmadan yazarkasaya dokunma.
        try { await startup.WhenReady.WaitAsync(stoppingToken); }
        catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            // The poll interval is clamped to 5..3600 seconds.
            try { await Task.Delay(TimeSpan.FromSeconds(Math.Clamp(options.Value.FiscalCheckSeconds, 5, 3600)), time, stoppingToken); }
            catch (OperationCanceledException) { break; }
            // Errors other than cancellation are logged at debug level and the loop keeps polling.
            try { await TickAsync(stoppingToken); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogDebug(ex, "Yazarkasa gözcü turu hata aldı.");
            }
        }
    }

    /// <summary>
    /// Gerçek bir yeniden bağlanma denemesi yapıldıysa (başarılı ya da değil) <see langword="true"/>;
    /// simülatör, lisans engeli, zaten bağlı ya da sıradaki denemenin zamanı gelmemişse
    /// <see langword="false"/>.
    /// </summary>
    public async Task<bool> TickAsync(CancellationToken ct)
    {
        // With no gateway, or a simulator gateway, there is nothing to reconnect.
        if (services.GetService<IFiscalGateway>() is not { IsSimulator: false })
            return false;

        // Lisansta yazarkasa bağlantısı kapalıysa yazarkasaya dokunma.
        if (services.GetService<ServerLicense>() is { FiscalLinkClosed: true })
            return false;

        if (services.GetService<IFiscalDevice>() is not { } device)
            return false;

        // Seeing the device connected also clears any pending backoff.
        if (device.ConnectionState is FiscalConnectionState.Connected)
        {
            failures = 0;
            nextAttempt = DateTimeOffset.MinValue;
            return false;
        }

        DateTimeOffset now = time.GetUtcNow();
        // Still inside the backoff window; no attempt is made on this tick.
        if (now < nextAttempt)
            return false;

        try
        {
            FiscalStatus status;
            // Pairing stays suppressed only while ConnectAsync runs. The scope ends whether the
            // call returns or throws.
            using (FiscalPairing.Suppress())
            {
                status = await device.ConnectAsync(ct);
            }
            // Success is judged by the device state after the call, not by the returned status.
            // Any other state falls through to the failure path.
            if (device.ConnectionState is FiscalConnectionState.Connected)
            {
                journal.Record("fiscal.reconnect", "ok", $"Yazarkasa {failures + 1}. denemede yeniden bağlandı.");
                logger.LogInformation("Yazarkasa yeniden bağlandı (deneme {Attempt}, {ConnectionState}).", failures + 1, status.ConnectionState);
                failures = 0;
                nextAttempt = DateTimeOffset.MinValue;
                return true;
            }
        }
        catch (FiscalException hold) when (hold.Code == FiscalErrorCode.DeviceBusy)
        {
            // A busy device is not counted as a failure and leaves nextAttempt as it was, so the
            // next tick tries again.
            return false;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogDebug(ex, "Yeniden bağlanma denemesi hata aldı.");
        }

        failures++;
        // The wait is min(max(1, cap), 2^(failures-1)) minutes, with the exponent capped at 10.
        // With a cap of 30 the waits are 1, 2, 4, 8, 16, 30, 30…
        TimeSpan wait = TimeSpan.FromMinutes(Math.Min(
            Math.Max(1, options.Value.FiscalMaxBackoffMinutes),
            Math.Pow(2, Math.Min(failures - 1, 10))));
        nextAttempt = now + wait;
        // The journal gets a record only at the 1st, 5th and 20th consecutive failure, so it is
        // not flooded.
        if (failures is 1 or 5 or 20)
            journal.Record("fiscal.reconnect", "uyarı", $"Yazarkasa {failures}. denemede de bağlanamadı; sonraki deneme {wait.TotalMinutes:F0} dk sonra.");
        // This returns true even on failure, because a real attempt was made.
        return true;
    }
}
