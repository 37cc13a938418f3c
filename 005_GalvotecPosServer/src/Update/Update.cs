namespace Galvotec.Pos.Server.Update;

/// <summary>
/// A release the detected backup rolled back from, up to this process's retention; `At` is when
/// the detection ran (the next boot's reconcile, at the latest). `Notice` is the one sentence
/// the dashboard and the terminals' update screen show.
/// </summary>
public sealed record RollbackHaltInfo(string? FromVersion, string? ToVersion, string Detail, DateTimeOffset At)
{
    /// <summary>
    /// FromVersion falls back to generic wording when it is null; ToVersion does not and shows
    /// empty.
    /// </summary>
    public string Notice => $"Актуализацията към {ToVersion} бе върната назад — започна да се използва {FromVersion ?? "предишната версия"}. Обаждане към поддръжка.";
}

/// <summary>A terminal's last update-state report as this server holds it, with when it arrived.</summary>
public sealed record TerminalSeen(string? Version, DateTimeOffset SeenAt);

/// <summary>
/// A release staged and adopted but still on hold — because the producer ran the destructive
/// migration step, or because the station's database holds orders that would be lost. Kept here
/// rather than released straight away: releasing would fire the blocking notification while
/// those orders are still open, and a station with nothing to lose should not wait for it.
/// Applied at the producer's next `All closed` idle tick.
/// </summary>
public sealed record StagedPick(string Version, Guid ReleaseId, string FileName, long Size, string Sha256, string DeltaBase,
    bool Mandatory, string? Label, string? Notes);

/// <summary>
/// Holds the <see cref="ServerUpdateState"/> in memory and writes every change back to the
/// central server's own state file (<c>server/state.json</c>); read once on first use, so a restart
/// keeps the offered release, the fleet's reported versions and the staged cohort.
/// </summary>
public sealed class UpdateStateStore
{
    private Galvotec.Update.UpdatePaths _paths;
    private readonly object _gate = new();
    private ServerUpdateState? _state;
    private string? _writeError;

    public UpdateStateStore(Galvotec.Update.UpdatePaths paths)
    {
        _paths = paths;
    }

    public string FilePath => Path.Combine(_paths.StateRoot, "state.json");

    /// <summary>
    /// Set when the last write of <c>server/state.json</c> failed (a locked share, a missing
    /// directory) and null once one lands again — without it a central server whose update host
    /// can't be written looks fine and silently loses offers and terminal versions on restart.
    /// The dashboard and the health check read it.
    /// </summary>
    public string? WriteError
    {
        get => _writeError;
        private set => _writeError = value;
    }

    public ServerUpdateState Get()
    {
        lock (_gate)
        {
            // The file is read at most once per instance; later changes on disk are not picked up.
            return _state ??= Galvotec.Update.JsonFile.Read<ServerUpdateState>(FilePath) ?? new ServerUpdateState();
        }
    }

    /// <summary>
    /// Applies a change and writes the result back. Callers return a new instance through
    /// <c>with</c>; the pass itself runs while no one else changes the state.
    /// </summary>
    public ServerUpdateState Update(Func<ServerUpdateState, ServerUpdateState> change)
    {
        lock (_gate)
        {
            // Loads the file on first use just as Get does, so an update that comes before any
            // read still starts from the saved state; a missing or unreadable file starts from a
            // fresh default.
            var current = _state
                ?? (_state = Galvotec.Update.JsonFile.Read<ServerUpdateState>(FilePath) ?? new ServerUpdateState());
            // Runs inside the lock, so the change must not call back into this store.
            var next = change(current);

            try
            {
                Galvotec.Update.JsonFile.Write(FilePath, next);
                // Cleared on every successful write, so one good save ends an earlier failure
                // report.
                _writeError = null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only IO and access failures are caught here; any other exception from the write,
                // or from the change itself, leaves the held state as it was and reaches the
                // caller.
                _writeError = ex.Message;
            }

            // The in-memory state moves to the new value even when the write failed, so readers
            // see the change while the file keeps the old one until a later write lands.
            _state = next;

            return next;
        }
    }
}
