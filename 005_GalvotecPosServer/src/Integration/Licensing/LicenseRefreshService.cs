using Galvotec.Pos.Server.Plans;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Licensing.Hardware;
using Microsoft.Extensions.Options;

namespace Galvotec.Pos.Server.Integration.Licensing;

/// <summary>
/// The background license refresh. Periodically re-evaluates the license, refreshes it online<br/>
/// when recommended or while an upgrade is awaited, fetches the commercial terms when none are<br/>
/// held, and logs a restricted or invalid license.
/// </summary>
public sealed class LicenseRefreshService : BackgroundService
{
    private readonly ServerLicense _license;
    private readonly IOptions<LicensingOptions> _options;
    private readonly ILogger<LicenseRefreshService> _logger;
    private readonly TrialSupportRequests? _upgrades;

    public LicenseRefreshService(
        ServerLicense license,
        IOptions<LicensingOptions> options,
        ILogger<LicenseRefreshService> logger,
        TrialSupportRequests? upgrades = null)
    {
        _upgrades = upgrades;
        _license = license;
        _options = options;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // A 20-second head start for the host; a stop during it ends the service before the
            // first check.
            await Task.Delay(TimeSpan.FromSeconds(20), stoppingToken); // let the host finish starting
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // Each pass reevaluates, optionally refreshes online and fetches terms, then waits; a
        // failure in one pass never stops the loop.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var status = await _license.ReevaluateAsync();
                // Watching means an upgrade was requested but the plan is still free, which forces
                // an online refresh every pass.
                var watching = _upgrades?.UpgradeWatchActive == true && _license.IsFreePlan;
                // Once the plan is no longer free the intent is cleared, ending the one-minute
                // polling.
                if (_upgrades?.UpgradeWatchActive == true && !_license.IsFreePlan)
                {
                    _upgrades.ClearUpgradeIntent(); // the upgrade landed
                }
                var needRefresh = status.RefreshRecommended || watching;
                if (needRefresh && _license.CanActivate)
                {
                    status = await _license.RefreshOnlineAsync(stoppingToken);
                    // While watching, the refresh runs every minute, so its log line is suppressed
                    // to avoid noise.
                    if (!watching)
                    {
                        _logger.LogInformation("Licensing: refreshed ({State})", status.State);
                    }
                }

                // Fetch the commercial terms when none are held yet.
                if (_license.CloudCommercial is null && _license.CanActivate)
                {
                    await _license.RefreshCommercialAsync(stoppingToken);
                }

                // The status logged is the refreshed one when a refresh ran, otherwise the local
                // reevaluation.
                if (status.IsRestricted)
                {
                    _logger.LogWarning("Licensing: license invalidated — {Message}", status.Message);
                }
                else if (!status.IsOperational)
                {
                    _logger.LogError("Licensing: no valid license — {Message}", status.Message);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !stoppingToken.IsCancellationRequested)
            {
                // Only a cancellation during shutdown escapes; any other failure, including a
                // timeout cancellation, is logged and the loop continues.
                _logger.LogWarning(ex, "Licensing: background refresh failed — keeping the current snapshot.");
            }

            // Check every minute on a free plan, so an upgrade is picked up quickly.
            var delay = _license.IsFreePlan ? 1 : Math.Max(1, _options.Value.RefreshCheckMinutes);
            try
            {
                await Task.Delay(TimeSpan.FromMinutes(delay), stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation during the wait ends the loop without another check.
                break;
            }
        }
    }
}
