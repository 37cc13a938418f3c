namespace Galvotec.Pos.Desktop.Services.Startup;

/// <summary>Demo mode: the server is in memory, so its service is always running.</summary>
public sealed class DemoServerServiceControl : IServerServiceControl
{
    public TimeSpan Uptime => TimeSpan.FromMilliseconds(Environment.TickCount64);

    public Task<LocalServiceState> QueryAsync(CancellationToken ct) => Task.FromResult(LocalServiceState.Running);

    public Task<ServiceStartResult> StartAsync(CancellationToken ct) => Task.FromResult(ServiceStartResult.Started);
}
