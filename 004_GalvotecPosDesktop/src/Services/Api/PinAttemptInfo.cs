using Galvotec.Pos.Contracts.Common;

namespace Galvotec.Pos.Desktop.Services.Api;

/// <summary>
/// Dodatkowy kontekst limitu PIN-u niesiony przez wyjątek API.
/// </summary>
/// <remarks>
/// Puste pola nie są dokładane do wyjątku.
/// </remarks>
public sealed record PinAttemptInfo(int? RemainingAttempts, DateTimeOffset? LockedUntil, int? RetryAfterSeconds)
{
    /// <summary>
    /// Key of the entry in Exception.Data; Attach and From must use the same one.
    /// </summary>
    private const string Key = "galvotec.pin-attempts";

    public bool IsEmpty => RemainingAttempts is null && LockedUntil is null && RetryAfterSeconds is null;

    /// <summary>
    /// Kontekst z wyjątku, jeśli nim niósł(a) zdarzenie PIN-u.
    /// </summary>
    public static PinAttemptInfo? From(Exception ex)
        => ex.Data[Key] as PinAttemptInfo;

    /// <summary>
    /// Nothing is attached without problem details or when all three fields are null. A non-null
    /// From therefore always has at least one field set.
    /// </summary>
    internal static void Attach(Exception ex, PosProblemDetails? problem)
    {
        if (problem is null)
            return;

        var info = new PinAttemptInfo(problem.RemainingAttempts, problem.LockedUntil, problem.RetryAfterSeconds);

        if (!info.IsEmpty)
            ex.Data[Key] = info;
    }
}
