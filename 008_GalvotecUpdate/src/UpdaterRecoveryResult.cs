/*
 * Carries the recovery outcome, the Writable list and optional detail.
 */
namespace Galvotec.Update;

public sealed record UpdaterRecoveryResult(
    UpdaterRecoveryOutcome Outcome,
    IReadOnlyList<string> Writable,
    string? Detail = null);
