/*
 * Runs the automatic day close on a thread-pool task, and concurrent callers share one run. Start
 * checks the setting unless told to skip it. Then, under a lock, it either hands back the
 * in-flight task or starts a new one and stores it. Current and IsRunning read that stored task
 * under the same lock. StartAndJoinAsync waits on the shared task with a time limit. RunAsync uses
 * its own service scope, fills the scoped audit context with the starting caller's identity, and
 * turns cancellation or failure into a null result.
 */
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Data.Auditing;

namespace Galvotec.Pos.Server.Services;

/// <summary>
/// Runs the automatic day close in the background. Returns nothing when the setting is off and
/// joins a run that is already in flight.
/// </summary>
public sealed class DayAutoCloseRunner
{
    private readonly IServiceScopeFactory scopes;
    private readonly IHostApplicationLifetime lifetime;
    private readonly IConfiguration configuration;
    private readonly ILogger<DayAutoCloseRunner> logger;

    public DayAutoCloseRunner(IServiceScopeFactory scopes, IHostApplicationLifetime lifetime,
        IConfiguration configuration, ILogger<DayAutoCloseRunner> logger)
    {
        this.scopes = scopes;
        this.lifetime = lifetime;
        this.configuration = configuration;
        this.logger = logger;
    }

    /// <summary>
    /// Makes the check-and-start in Start atomic, so two callers arriving together get the same
    /// task.
    /// </summary>
    private readonly object sync = new();
    /// <summary>
    /// Keeps the last run even after it completes, until the next Start replaces it.
    /// </summary>
    private Task<AutoCloseResultDto?>? currentRun;

    /// <summary>
    /// The most recent automatic close run, completed or not.
    /// </summary>
    public Task<AutoCloseResultDto?>? Current
    {
        get { lock (sync) { return currentRun; } }
    }

    /// <summary>Whether an automatic close run is currently in flight.</summary>
    public bool IsRunning
    {
        get { lock (sync) { return currentRun is { IsCompleted: false }; } }
    }

    public Task<AutoCloseResultDto?> Start(Guid userId, string userName, Guid? deviceId, bool ignoreSetting = false)
    {
        if (!ignoreSetting && !ReportService.IsAutoCloseEnabled(configuration))
        {
            // The disabled case returns a completed null result and leaves currentRun, Current and
            // IsRunning untouched.
            return Task.FromResult<AutoCloseResultDto?>(null);
        }

        lock (sync)
        {
            // A joining caller gets the running task's result even if its own user or device
            // differ. The audit identity stays that of the caller who started the run.
            if (currentRun is { IsCompleted: false } running)
            {
                return running;
            }

            // Task.Run queues RunAsync on the thread pool, so its synchronous start does not
            // execute while the lock is held.
            return currentRun = Task.Run(() => RunAsync(userId, userName, deviceId));
        }
    }

    /// <summary>
    /// Triggers the automatic close and waits for the queued run to complete at most for the given time.
    /// </summary>
    public async Task<AutoCloseResultDto?> StartAndJoinAsync(Guid userId, string userName, Guid? deviceId,
        TimeSpan wait, CancellationToken ct, bool ignoreSetting = false)
    {
        var run = Start(userId, userName, deviceId, ignoreSetting);
        try
        {
            // WaitAsync only limits this caller's wait. On timeout or cancellation of ct the run
            // itself keeps going, and cancellation reaches the caller as an exception.
            return await run.WaitAsync(wait, ct);
        }
        catch (TimeoutException)
        {
            logger.LogInformation(ReportText.AutoCloseJoinTimeoutLogFormat, wait.TotalSeconds);
            // A timed-out caller gets a result with no closed days and the active-users blocked
            // code, while the real run continues in the background.
            return new AutoCloseResultDto([], 0, Messages.ZReportBlockedByActiveUsers,
                DomainMessages.Format(Messages.ZReportBlockedByActiveUsers), DateTimeOffset.Now);
        }
    }

    private async Task<AutoCloseResultDto?> RunAsync(Guid userId, string userName, Guid? deviceId)
    {
        try
        {
            // A fresh scope gives the background run its own scoped services, apart from any
            // request that triggered it.
            await using var scope = scopes.CreateAsyncScope();
            var audit = scope.ServiceProvider.GetRequiredService<AuditContext>();
            audit.UserId = userId;
            audit.UserName = userName;
            audit.DeviceId = deviceId;
            audit.Operation = AuditOperations.ZReportAutoCloseRun;

            // ApplicationStopping ties the close to host shutdown. If that surfaces as
            // OperationCanceledException, the run ends with null below.
            var result = await scope.ServiceProvider.GetRequiredService<ReportService>()
                .TryAutoCloseAsync(userId, userName, deviceId, lifetime.ApplicationStopping);
            if (result.ClosedDays.Count > 0)
            {
                logger.LogInformation(ReportText.AutoCloseCompletedLogFormat, result.Message);
            }
            else if (result.BlockedCode is not null)
            {
                logger.LogWarning(ReportText.AutoCloseBlockedAssertedLogFormat, result.BlockedCode, result.Message);
            }
            return result;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, ReportText.AutoCloseRunFailedLog);
            return null;
        }
    }
}
