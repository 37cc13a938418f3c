using System;
using Galvotec.Pos.Server.Realtime;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Server.QrMenu;

/// <summary>
/// Uses the scope factory to resolve scoped services such as the database context. It broadcasts
/// through the hub context and reads time from TimeProvider.
/// </summary>
public sealed class QrRequestIngestor
{
    private readonly IServiceScopeFactory _scopes;
    private readonly Microsoft.AspNetCore.SignalR.IHubContext<PosHub, Contracts.Realtime.IPosHubClient> _hub;
    private readonly TimeProvider _time;
    private readonly ILogger<QrRequestIngestor> _log;

    public QrRequestIngestor(
        IServiceScopeFactory scopes,
        Microsoft.AspNetCore.SignalR.IHubContext<PosHub, Contracts.Realtime.IPosHubClient> hub,
        TimeProvider time,
        ILogger<QrRequestIngestor> log)
    {
        _scopes = scopes;
        _hub = hub;
        _time = time;
        _log = log;
    }
}
