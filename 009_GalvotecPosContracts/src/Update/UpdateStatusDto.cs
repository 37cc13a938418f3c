namespace Galvotec.Pos.Contracts.Update;

/// <summary>
/// Snapshot of the machine's current update-pipeline state, rendered by
/// the settings update row and consumed by the approval flow. All
/// timestamps are UTC.
/// </summary>
public sealed record UpdateStatusDto(
    UpdateState State,
    string ServerVersion,
    string DesktopVersion,
    string Channel,
    UpdatePendingDto? Pending,
    /// <summary>Open tickets that block the install.</summary>
    IReadOnlyList<string> Blockers,
    DateTimeOffset? DeferredUntil,
    DateTimeOffset? LastCheckAt,
    string? LastError,
    UpdateResultDto? LastResult,
    /// <summary>
    /// Operator-configured maintenance window, e.g. <c>"03:00-05:00"</c>; null
    /// when unset.
    /// </summary>
    string? MaintenanceWindow,
    /// <summary>
    /// True when an immediate install has been requested.
    /// </summary>
    bool InstallNowRequested,
    /// <summary>
    /// Currently-open work items that blocked an install. Disjoint from
    /// <see cref="Blockers"/> (open tickets). Optional in the positional
    /// constructor (defaults to null) so older callers need no change.
    /// </summary>
    IReadOnlyList<string>? WorkBlockers = null,
    /// <summary>
    /// Install-apply progress: the current phase name during an in-flight
    /// install, else null. Optional in the positional constructor (default null).
    /// </summary>
    string? ApplyPhase = null,
    /// <summary>
    /// The exact version being installed right now; null when nothing is
    /// in-flight. Optional in the positional constructor (default null).
    /// </summary>
    string? ApplyVersion = null,
    /// <summary>
    /// The version the machine will end on after the running update; null when
    /// unknown. Optional in the positional constructor (default null).
    /// </summary>
    string? TerminalTargetVersion = null)
{
    /// <summary>The component name of the till (desktop) in a pending update.</summary>
    public const string PosClientComponent = UpdateComponents.Desktop;
}
