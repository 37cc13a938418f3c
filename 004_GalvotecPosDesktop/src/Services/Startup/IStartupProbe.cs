namespace Galvotec.Pos.Desktop.Services.Startup;

/// <summary>Startup checks: the server, the cloud and pairing with a server on this machine.</summary>
public interface IStartupProbe
{
    Task<ServerCheck> CheckServerAsync(CancellationToken ct);

    Task<bool> CheckCloudAsync(CancellationToken ct);

    Task<LocalPairResult> PairLocalAsync(CancellationToken ct);
}
