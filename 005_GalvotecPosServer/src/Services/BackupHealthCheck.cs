namespace Galvotec.Pos.Server.Services;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;

/// <summary>
/// Reports the backup's own health level as a health check.
/// </summary>
public sealed class BackupHealthCheck : IHealthCheck
{
    private IServiceScopeFactory Scopes;

    public BackupHealthCheck(IServiceScopeFactory scopes)
    {
        Scopes = scopes;
    }

    /// <remarks>
    /// A scope per probe, so the services it uses are released after every read rather than being held.
    /// </remarks>
    public async Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default)
    {
        // The scope is disposed after each probe, so no BackupManager instance outlives a single
        // check.
        using var scope = Scopes.CreateScope();
        var manager = scope.ServiceProvider.GetRequiredService<BackupManager>();

        var (available, reason) = manager.Health(
            await manager.LoadSettingsAsync(cancellationToken),
            await manager.LoadStateAsync(cancellationToken));

        // A backup problem reports Degraded rather than Unhealthy, so the service stays reported
        // as up while the backup needs attention.
        return available
            ? HealthCheckResult.Healthy(reason)
            : HealthCheckResult.Degraded(reason);
    }
}
