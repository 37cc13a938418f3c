using Galvotec.Pos.Server.Services;

namespace Galvotec.Pos.Server.Services;

/// <summary>
/// Short-circuits every request with a <see cref="MaintenanceException"/> while
/// <see cref="MaintenanceMode"/> is active. Health probes stay reachable so orchestrators
/// don't flap the service unit.
/// </summary>
public sealed class MaintenanceMiddleware
{
    public async Task InvokeAsync(HttpContext context)
    {
        // Both health prefixes stay open. StartsWithSegments matches whole segments, so
        // "/api/health/live" passes but "/api/healthcheck" is blocked.
        if (_mode.Active && !context.Request.Path.StartsWithSegments(HealthPath) && !context.Request.Path.StartsWithSegments(HealthzPath))
            throw new MaintenanceException(_mode.Kind ?? MaintenanceMode.KindRestore, _mode.Version);

        // Reached only when maintenance is off or the path is a health probe. The throw relies on
        // exception handling registered earlier in the pipeline.
        await _next(context);
    }
    private readonly MaintenanceMode _mode;
    private readonly RequestDelegate _next;
    private static readonly PathString HealthPath = new("/api/health");
    private static readonly PathString HealthzPath = new("/api/healthz");

    public MaintenanceMiddleware(RequestDelegate next, MaintenanceMode mode)
    {
        _next = next;
        _mode = mode;
    }
}
