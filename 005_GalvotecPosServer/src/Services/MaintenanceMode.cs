namespace Galvotec.Pos.Server.Services;

/// <summary>
/// Process-wide flag for zero-downtime upload. While active, requests are rejected with a
/// <see cref="MaintenanceException"/>.
///
/// Two kinds of entry points exist:
///
/// • <see cref="TryEnter"/> — strict CAS that fails if maintenance is already active.
/// • <see cref="Enter"/> — unconditional write, for callers where a blind assignment is intentional.
///
/// Both return/accept an immutable <see cref="Entry"/> snapshot so release can be driven by
/// the same object the caller took (the matching-CAS release does not stomp a later nested
/// entry).
/// </summary>
public sealed class MaintenanceMode
{
    /// <summary>Kind marker written to <see cref="Entry.Kind"/> for restore maintenance.</summary>
    public const string KindRestore = "restore";

    /// <summary>Kind marker written to <see cref="Entry.Kind"/> for update maintenance.</summary>
    public const string KindUpdate = "update";

    /// <summary>
    /// Volatile so a request thread reading Active, Kind and Version sees the latest entry without
    /// locking. Each property reads the field separately, so a concurrent swap can mix values from
    /// two entries.
    /// </summary>
    private volatile Entry? _current;

    /// <summary>True while maintenance is active.</summary>
    public bool Active => _current is not null;

    /// <summary>Human-readable reason — surfaced to the next user who tries to write.</summary>
    public string? Reason => _current?.Reason;

    /// <summary>
    /// Machine-kind (<see cref="KindRestore"/> / <see cref="KindUpdate"/>). UI picks the
    /// translation — never parse via <see cref="Reason"/>, that string is culture-dependent.
    /// </summary>
    public string? Kind => _current?.Kind;

    /// <summary>
    /// Target version when <see cref="Kind"/> is <see cref="KindUpdate"/>, else <c>null</c>.
    /// </summary>
    public string? Version => _current?.Version;

    /// <summary>Unconditional write of restore maintenance.</summary>
    public void Enter(string reason) => _current = new Entry(reason, KindRestore, Version: null);

    /// <summary>
    /// Publish update maintenance with its structured <see cref="Kind"/> + <see cref="Version"/>
    /// fields. UI reads those — <see cref="Reason"/> stays purely for operator logs.
    /// </summary>
    public void EnterUpdate(string version) => _current = new Entry($"Update {version} in progress", KindUpdate, version);

    /// <summary>Clears maintenance unconditionally.</summary>
    public void Exit() => _current = null;

    /// <summary>Atomic enter — returns the entered <see cref="Entry"/> or <c>null</c> if maintenance is already active.</summary>
    public Entry? TryEnter(string reason)
    {
        // The entry is built before the CAS because its identity is the release token. Exit(entry)
        // compares by reference, so only this exact instance can clear it.
        var entry = new Entry(reason, KindRestore, Version: null);
        // Swaps only when nothing is active. A record with equal values still compares unequal to
        // the field by reference in CompareExchange, so two restores with the same reason cannot
        // both win.
        return Interlocked.CompareExchange(ref _current, entry, null) is null ? entry : null;
    }

    /// <summary>CAS-enter for the update path — returns <c>null</c> if another initiator beat us.</summary>
    public Entry? TryEnterUpdate(string version)
    {
        // Same rule as TryEnter, with update kind and version filled in. If a restore or update
        // already holds the flag, this returns null and leaves that entry untouched.
        var entry = new Entry($"Update {version} in progress", KindUpdate, version);
        return Interlocked.CompareExchange(ref _current, entry, null) is null ? entry : null;
    }

    /// <summary>
    /// Releases only if the given entry is still current. Prevents a stale nested release
    /// from clobbering a properly-scoped entry.
    /// </summary>
    public void Exit(Entry entry) => Interlocked.CompareExchange(ref _current, null, entry);

    /// <summary>Snapshot of the active maintenance state.</summary>
    public sealed record Entry(string Reason, string Kind, string? Version);
}
