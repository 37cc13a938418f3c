/*
 * Holds the server's update bookkeeping as one immutable record: check timing, cloud offers and
 * directives, downloaded picks, deferral and install requests, apply progress, terminal sightings,
 * pending reports, holds and mobile app data.
 */
using System;
using System.Collections.Generic;
using Galvotec.Pos.Contracts.Update;
namespace Galvotec.Pos.Server.Update;
/// <summary>
/// A `with` copy is shallow, so its lists and dictionaries are the same instances as the source's,
/// and mutating one changes both.
/// </summary>
public sealed record ServerUpdateState
{
    public DateTimeOffset? LastCheckAt { get; init; }
    public DateTimeOffset? NextCheckAt { get; init; }
    public string? CheckedServerVersion { get; init; }
    public string? LastError { get; init; }
    /// <summary>
    /// The collections start empty rather than null, unless an initializer sets them to null.
    /// </summary>
    public List<CloudOffer> Offers { get; init; } = new();
    public List<CloudDirective> Directives { get; init; } = new();
    /// <summary>
    /// Keys compare case-insensitively, so "A" and "a" address one entry.
    /// </summary>
    public Dictionary<string, StagedPick> Downloaded { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> ReportedDownloads { get; init; } = new();
    public DateTimeOffset? DeferredUntil { get; init; }
    public string? DeferredBy { get; init; }
    public bool InstallNow { get; init; }
    public string? InstallNowBy { get; init; }
    public DateTimeOffset? StartupInstallAt { get; init; }
    public DateTimeOffset? ApplyLaunchedAt { get; init; }
    public string? ApplyVersion { get; init; }
    public DateTimeOffset? LastClientLaunchAt { get; init; }
    public UpdateResultDto? LastResult { get; init; }
    /// <summary>
    /// Terminal keys are case-insensitive too.
    /// </summary>
    public Dictionary<string, TerminalSeen> Terminals { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public List<CloudReportItem> PendingReports { get; init; } = new();
    public List<string> FailedVersions { get; init; } = new();
    public List<string> NoDelta { get; init; } = new();
    /// <summary>
    /// A new state starts as Idle.
    /// </summary>
    public UpdateState State { get; init; } = UpdateState.Idle;
    public List<string> Blockers { get; init; } = new();
    public List<string> WorkBlockers { get; init; } = new();
    public string? ClientHold { get; init; }
    public InstallHoldInfo? InstallHold { get; init; }
    public RollbackHaltInfo? RollbackHalt { get; init; }
    public List<CloudMobileApp> MobileApps { get; init; } = new();
    public DateTimeOffset? MobileAppsAt { get; init; }
}
/// <summary>
/// Being a positional record, two holds are equal when their code, text and time all match.
/// </summary>
public sealed record InstallHoldInfo(string Code, string Text, DateTimeOffset At);
