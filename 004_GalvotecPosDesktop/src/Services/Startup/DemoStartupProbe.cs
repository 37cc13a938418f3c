using Galvotec.Pos.Desktop.Infrastructure;

namespace Galvotec.Pos.Desktop.Services.Startup;

/// <summary>Demo mode: the in-memory server is always up and this machine is always paired.</summary>
public sealed class DemoStartupProbe(ISettingsStore settings) : IStartupProbe
{
    public Task<ServerCheck> CheckServerAsync(CancellationToken ct) =>
        Task.FromResult(new ServerCheck(ServerReach.Ok, DatabaseOk: true));

    public Task<bool> CheckCloudAsync(CancellationToken ct) => Task.FromResult(true);

    public Task<LocalPairResult> PairLocalAsync(CancellationToken ct) =>
        Task.FromResult(new LocalPairResult(true, settings.Current.ServerUrl, null, ServerReach.Ok));
}
