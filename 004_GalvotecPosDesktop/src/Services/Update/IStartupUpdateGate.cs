namespace Galvotec.Pos.Desktop.Services.Update;

/// <summary>Installs a waiting update while the till starts.</summary>
public interface IStartupUpdateGate
{
    /// <summary>The outcome of the update run at the last start, read once.</summary>
    StartupUpdateOutcome ConsumeOutcome(out string? version);

    Task<bool> TryStartAsync(Action<StartupUpdatePhase, string?> phase, bool isMain, CancellationToken ct);
}
