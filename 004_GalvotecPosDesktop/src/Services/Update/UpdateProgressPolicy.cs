/*
 * Maps one observation of a running update, plus the server's reported status, to a progress step
 * and a verdict. It is meant to be called repeatedly, passing the step from the previous call back
 * in as current. Network observations set the step from how long the host has been unreachable.
 * Otherwise the apply phase, the last recorded result and a lenient version comparison decide.
 */
using Galvotec.Pos.Contracts.Update;

namespace Galvotec.Pos.Desktop.Services.Update;

/// <summary>
/// Detailed-update-progress observation -> step index + verdict.
/// </summary>
public static class UpdateProgressPolicy
{
    // After the host has been unreachable for this long, the step moves from Files to Restart.
    public static readonly TimeSpan FilesPhaseEstimate = TimeSpan.FromSeconds(25);

    public static readonly TimeSpan GiveUpAfter = TimeSpan.FromMinutes(15);

    public static (UpdateStep? Step, UpdateVerdict Verdict) Evaluate(
        UpdateObservation obs,
        UpdateStatusDto? status,
        string? targetVersion,
        UpdateStep? current,
        TimeSpan unreachableFor)
    {
        // Maintenance, Starting and Unreachable are settled from the observation alone and never
        // end the update; other observations fall through to the status checks.
        switch (obs)
        {
            case UpdateObservation.Maintenance:
                return (Floor(current, UpdateStep.Files), UpdateVerdict.InProgress);
            case UpdateObservation.Starting:
                return (Floor(current, UpdateStep.Restart), UpdateVerdict.InProgress);
            case UpdateObservation.Unreachable:
                // For example, 30 s unreachable gives Restart and 10 s gives Files; Floor keeps
                // any step already past that.
                var step = unreachableFor >= FilesPhaseEstimate ? UpdateStep.Restart : UpdateStep.Files;
                return (Floor(current, step), UpdateVerdict.InProgress);
        }

        if (status is null)
            return (current, UpdateVerdict.InProgress);

        if (status.ApplyPhase == UpdateStatusPhase.Applying)
            return (Floor(current, UpdateStep.Backup), UpdateVerdict.InProgress);
        if (status.ApplyPhase == UpdateStatusPhase.Staging)
            return (Floor(current, UpdateStep.Files), UpdateVerdict.InProgress);

        var result = status.LastResult;
        var settled = result is not null
            && targetVersion is not null
            && Compare(result.ToVersion, targetVersion) == 0
            && result.Outcome is UpdateOutcomes.RolledBack;

        // A recorded result for this target with this outcome ends the update as failed.
        if (settled)
            return (current, UpdateVerdict.Failed);

        if (targetVersion is not null
                ? Compare(status.ServerVersion, targetVersion) >= 0
                // Target unknown: the step has already reached at least Files.
                : current is >= UpdateStep.Files)
        {
            // Succeeded comes only when the previous call already returned Verify, so success
            // needs two qualifying evaluations in a row.
            return (UpdateStep.Verify,
                current == UpdateStep.Verify ? UpdateVerdict.Succeeded : UpdateVerdict.InProgress);
        }

        if (status.State == UpdateState.UpdateAvailable)
            return (Floor(current, UpdateStep.Backup), UpdateVerdict.InProgress);

        // Reached when the update is idle, no rollback is recorded for the target, the server is
        // below the target and no update is offered.
        return (current, UpdateVerdict.Failed);
    }

    // The step only advances.
    private static UpdateStep Floor(UpdateStep? current, UpdateStep floor) =>
        current is { } c && c > floor ? c : floor;

    public static int Compare(string? a, string? b) => Version(a).CompareTo(Version(b));

    internal static Version Version(string? v)
    {
        // For example, "3-beta" gives head "3", then "3.0"; null and text that fails to parse
        // become 0.0 and so compare equal.
        var head = (v ?? string.Empty).Split('-', '+')[0];
        return System.Version.TryParse(head.Contains('.') ? head : head + ".0", out var parsed)
            ? parsed
            : new Version(0, 0);
    }
}
