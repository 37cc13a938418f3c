namespace Galvotec.Pos.Desktop.Services;

/// <summary>Finds POS servers on the local network.</summary>
public interface IServerDiscovery
{
    Task<DiscoveredServer?> ProbeAsync(string url, CancellationToken ct);

    Task ScanAsync(IProgress<DiscoveredServer> found, IProgress<int>? percent, CancellationToken ct);
}
