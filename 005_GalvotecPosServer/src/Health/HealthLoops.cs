/*
 * Starts four health background workers resolved from the service provider and later stops them.
 * Start runs each worker's StartAsync synchronously under one shared cancellation token and keeps
 * only those that started. Stop records a clean shutdown, cancels that token and stops the kept
 * workers in start order.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Galvotec.Pos.Server.Health;

public sealed class HealthLoops
{
    private readonly IServiceProvider _services;
    private readonly RunHistory _runs;
    private readonly ILogger<HealthLoops> _logger;
    private readonly List<BackgroundService> _workers = new();
    private CancellationTokenSource? _cts;

    public HealthLoops(IServiceProvider services, RunHistory runs, ILogger<HealthLoops> logger)
    {
        _services = services;
        _runs = runs;
        _logger = logger;
    }

    public void Start()
    {
        _cts = new CancellationTokenSource();
        // GetRequiredService throws if this type is unregistered, which ends Start before any
        // worker starts.
        _ = _services.GetRequiredService<PermissionRepairRequester>();
        var watchdog = _services.GetRequiredService<SqlWatchdog>();
        var janitor = _services.GetRequiredService<DiskJanitor>();
        var fiscal = _services.GetRequiredService<FiscalReconnectWatchdog>();
        var reporter = _services.GetRequiredService<HealthReporter>();

        foreach (BackgroundService svc in new BackgroundService[] { watchdog, janitor, fiscal, reporter })
        {
            try
            {
                svc.StartAsync(_cts.Token).GetAwaiter().GetResult();
                // Only workers added here are stopped later.
                _workers.Add(svc);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "health worker start failed {Worker}", svc.GetType().Name);
            }
        }
    }

    public void Stop()
    {
        _runs.MarkCleanShutdown();
        // Calling Stop before Start still records the clean shutdown.
        if (_cts is null) return;
        _cts.Cancel();
        foreach (BackgroundService svc in _workers)
        {
            // After five seconds the loop moves on to the next worker without waiting further;
            // errors arrive wrapped in an AggregateException.
            try { svc.StopAsync(CancellationToken.None).Wait(TimeSpan.FromSeconds(5)); }
            catch (Exception ex) { _logger.LogDebug(ex, "health worker stop issue {Worker}", svc.GetType().Name); }
        }
    }
}
