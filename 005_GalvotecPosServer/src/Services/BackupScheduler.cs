namespace Galvotec.Pos.Server.Services;

using System.Globalization;
using Galvotec.Pos.Contracts.Backup;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Data.Auditing;
using Galvotec.Pos.Server.Integration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

/// <summary>
/// Drives <see cref="BackupManager"/>: the daily nightly backup, the retry of a failed remote upload, and
/// backups requested through the trigger.
/// </summary>
/// <remarks>
/// Every tick opens a fresh scope and reads settings and state each time, so a change is picked up on the next
/// tick — nothing is trusted to still be true from the last one.
/// </remarks>
public sealed class BackupScheduler : BackgroundService
{
    private IServiceScopeFactory Scopes;
    private BackupTrigger trigger;
    private TimeProvider time;
    private ILogger<BackupScheduler> logger;

    /// <summary>
    /// The running upload retry, so an upload that outlives its tick cannot start a second one.
    /// </summary>
    private Task? pendingRetry;

    public BackupScheduler(IServiceScopeFactory scopes, BackupTrigger trigger, TimeProvider time, ILogger<BackupScheduler> logger)
    {
        Scopes = scopes;
        this.trigger = trigger;
        this.time = time;
        this.logger = logger;
    }

    /// <summary>
    /// Exposed so the same-process test can wait for an attempt without racing the schedule.
    /// </summary>
    internal Task? PendingRetryTask
    {
        get => pendingRetry;
        private set => pendingRetry = value;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        /*
         * Temporary files left behind by a backup that died with the process are cleaned up at startup. A file
         * system error here is only logged.
         */
        try
        {
            using var startupScope = Scopes.CreateScope();
            var startupDirectory = startupScope.ServiceProvider.GetRequiredService<BackupDirectory>().Path;
            // Only files older than ten minutes are removed, which leaves alone a temporary file
            // that another writer may still be using.
            BackupService.CleanupLeftovers(startupDirectory, TimeSpan.FromMinutes(10), time.GetUtcNow().UtcDateTime, logger);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning(exception, "Čišćenje privremenih fajlova bekapa nije uspjelo.");
        }

        // Not time-critical, so let the rest of the service come up first.
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(20), stoppingToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Each tick runs before the trigger is read, so a scheduled backup and a retry are
                // considered at least once a minute.
                await TickAsync(stoppingToken);
            }
            catch (Exception exception) when (exception is not OperationCanceledException || !stoppingToken.IsCancellationRequested)
            {
                // One bad tick must not leave the device without backups.
                logger.LogWarning(exception, "Bekap greška.");
            }

            using var wait = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            /*
             * Times out too, so a failed upload is reconsidered even if no backup is requested.
             */
            wait.CancelAfter(TimeSpan.FromMinutes(1));
            try
            {
                // Only one request is taken per loop pass; any others stay queued for later
                // passes, with a tick running between each.
                var kind = await trigger.Reader.ReadAsync(wait.Token);
                await CreateOnceAsync(kind, stoppingToken);
            }
            catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested)
            {
                // The minute timeout above, not a real cancellation.
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception exception)
            {
                logger.LogWarning(exception, "Bekap zahtjev nije obrađen.");
            }
        }
    }

    /// <summary>
    /// One tick of the schedule. Public so a test can drive it without the hosted service's real wall-clock
    /// timer involved.
    /// </summary>
    public async Task TickAsync(CancellationToken ct)
    {
        using var scope = Scopes.CreateScope();
        IntegrationContext.Stamp(scope.ServiceProvider.GetRequiredService<AuditContext>(), Guid.Empty,
            "Bekap pozadinska provera", "Pozadipiske bekap провера");

        // During maintenance nothing runs: no scheduled backup, no health evaluation and no upload
        // retry.
        if (scope.ServiceProvider.GetRequiredService<MaintenanceMode>().Active)
        {
            return;
        }

        var backups = scope.ServiceProvider.GetRequiredService<BackupManager>();
        var settings = await backups.LoadSettingsAsync(ct);
        var state = await backups.LoadStateAsync(ct);

        var now = time.GetLocalNow();
        // If DailyTime cannot be parsed, the scheduled backup is skipped, but health and retry
        // still run.
        if (TimeOnly.TryParse(settings.DailyTime, CultureInfo.InvariantCulture, out var at)
            && ScheduledBackupDue(now, at, state.LastScheduledDate))
        {
            /*
             * An attempt within the last 15 minutes already recorded itself; creating another one right away
             * would just repeat the same thing.
             */
            var recent = state.LastAttemptAt.HasValue
                && time.GetUtcNow() - state.LastAttemptAt.Value <= TimeSpan.FromMinutes(15);
            if (!recent)
            {
                try
                {
                    await backups.CreateAsync(BackupKind.Scheduled, null, ct);
                }
                catch (DomainException exception) when (exception.Code == BackupService.ErrorAlreadyRunning)
                {
                    // Another backup is already running; that is not a failure.
                    logger.LogInformation("Zakazan bekap preskočen: rezervna kopija već u toku.");
                }
                catch (DomainException exception)
                {
                    // Already recorded as a failed attempt.
                    logger.LogWarning("Zakazan bekap nije uspio: {Message}", exception.Message);
                }
            }
        }

        /*
         * Re-evaluate the level even without a new backup, since time has passed since the last check.
         */
        await backups.EvaluateHealthAsync(ct);

        /*
         * The upload can outlive its tick; no second one starts while it runs.
         */
        var pending = pendingRetry;
        if (pending is not null && !pending.IsCompleted)
        {
            return;
        }

        try
        {
            // A null result keeps the previous, already completed task, so PendingRetryTask does
            // not fall back to null after a retry has run.
            pendingRetry = await backups.StartPendingUploadRetryAsync(time.GetUtcNow(), ct) ?? pendingRetry;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            logger.LogDebug(exception, "Ponovni slanje bez neslane kopije preskočen.");
        }
    }

    /// <summary>
    /// Whether the scheduled backup is due: none has been taken for the most recent scheduled day.
    /// </summary>
    /// <remarks>
    /// The scheduled time is read as local wall-clock.
    /// </remarks>
    public static bool ScheduledBackupDue(DateTimeOffset localNow, TimeOnly at, DateOnly? lastScheduled)
    {
        // The local wall-clock time is used on purpose, so the offset does not move the scheduled
        // day.
        var today = DateOnly.FromDateTime(localNow.DateTime);
        // Example: with the time at 02:00, at 09:00 and today the 10th, the scheduled day is the
        // 9th, so a backup recorded for the 9th is not due again.
        var scheduledDay = TimeOnly.FromDateTime(localNow.DateTime) >= at
            ? today
            : today.AddDays(-1);

        // A null lastScheduled means no scheduled backup has ever been taken, so one is always
        // due.
        return lastScheduled is not { } last || last < scheduledDay;
    }

    internal async Task CreateOnceAsync(BackupKind kind, CancellationToken ct)
    {
        using var scope = Scopes.CreateScope();
        IntegrationContext.Stamp(scope.ServiceProvider.GetRequiredService<AuditContext>(), Guid.Empty,
            "Bekap zahtjev", "Zahtev za pozadipisku");

        if (scope.ServiceProvider.GetRequiredService<MaintenanceMode>().Active)
        {
            return;
        }

        await scope.ServiceProvider.GetRequiredService<BackupManager>().CreateAsync(kind, null, ct);
    }
}
