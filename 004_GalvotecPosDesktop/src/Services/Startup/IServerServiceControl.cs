namespace Galvotec.Pos.Desktop.Services.Startup;

/// <summary>The POS server's Windows service on this machine.</summary>
public interface IServerServiceControl
{
    /// <summary>How long this computer has been up.</summary>
    TimeSpan Uptime { get; }

    Task<LocalServiceState> QueryAsync(CancellationToken ct);

    Task<ServiceStartResult> StartAsync(CancellationToken ct);
}
