namespace Galvotec.Pos.Server.Update;

/// <summary>
/// A false result means the updater was not started.
/// </summary>
public interface IUpdaterLauncher
{
    /// <summary>false = the update was not launched.</summary>
    Task<bool> LaunchAsync(CancellationToken ct);
}
