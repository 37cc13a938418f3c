using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Options;

namespace Galvotec.Pos.Server.Insights;

/// <summary>
/// Settings for the Insights upload (configuration section <c>Insights</c>). The pump is on by default: with
/// <see cref="Enabled"/> = false, or no entitled InsightsSync license, nothing is sent. The cloud base URL comes
/// from the active license's ConnectedAppClients — never from this options alone.
/// </summary>
public sealed class InsightsOptions
{
    /// <summary>
    /// Name of the configuration section these options bind from.
    /// </summary>
    public const string Section = "Insights";

    /// <summary>Master switch.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Cloud API base URL override. Normally unset → the embedded InsightsSync ConnectedAppClients link is used.
    /// </summary>
    public string? CloudBaseUrl { get; set; }

    /// <summary>Loop interval — the live snapshot is recomputed and send-decided every N seconds.</summary>
    public int CheckSeconds { get; set; } = 5;

    /// <summary>Minimum gap between two uploads while data is changing.</summary>
    public int MinIntervalSeconds { get; set; } = 15;

    /// <summary>Re-heartbeat with an unchanged payload after this long so the cloud's last-seen stays fresh.</summary>
    public int HeartbeatSeconds { get; set; } = 300;

    /// <summary>How many closed days the history uploader re-reads each pass.</summary>
    public int DayCloseLookbackDays { get; set; } = 7;

    /// <summary>Startup grace before the first upload attempt.</summary>
    public int InitialDelaySeconds { get; set; } = 20;

    /// <summary>
    /// How long the cached fiscal status stays fresh. That endpoint may make a synchronous call to the
    /// printer service, so it is NOT called on every loop pass — the loop reuses the cached value until this
    /// limit passes.
    /// </summary>
    public int FiscalStatusCacheSeconds { get; set; } = 120;

    /// <summary>
    /// First backoff wait after a failed/busy attempt.
    /// </summary>
    public int RetryBaseSeconds { get; set; } = 15;

    /// <summary>
    /// How long the slower Insights bundles stay cached between pump passes. They cost more SQL aggregations
    /// than the live snapshot, so they refresh on a slower cadence.
    /// </summary>
    public int SlowDataCacheSeconds { get; set; } = 300;
}
