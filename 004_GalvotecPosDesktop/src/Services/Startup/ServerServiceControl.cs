using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Desktop.Services.Startup;

/// <summary>The POS server's Windows service on this machine; starting it asks for elevation.</summary>
public sealed class ServerServiceControl(ILogger<ServerServiceControl> log) : IServerServiceControl
{
    /// <summary>Name the setup tools install the server service under.</summary>
    public const string ServiceName = "Kod16PosServer";

    /// <summary>The user cancelled the elevation prompt.</summary>
    private const int ErrorCancelled = 1223;

    public TimeSpan Uptime => TimeSpan.FromMilliseconds(Environment.TickCount64);

    public Task<LocalServiceState> QueryAsync(CancellationToken ct) => Task.Run(Query, ct);

    public async Task<ServiceStartResult> StartAsync(CancellationToken ct)
    {
        if (await QueryAsync(ct).ConfigureAwait(false) == LocalServiceState.NotInstalled)
            return ServiceStartResult.NotInstalled;
        try
        {
            using var process = Process.Start(new ProcessStartInfo("sc.exe", $"start {ServiceName}")
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            });
            if (process is not null) await process.WaitForExitAsync(ct).ConfigureAwait(false);
            return ServiceStartResult.Started;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        {
            return ServiceStartResult.Denied;
        }
        catch (Win32Exception ex)
        {
            log.LogWarning(ex, "Sunucu hizmeti başlatılamadı");
            return ServiceStartResult.Denied;
        }
    }

    private static LocalServiceState Query()
    {
        try
        {
            using var service = new ServiceController(ServiceName);
            return service.Status switch
            {
                ServiceControllerStatus.Running => LocalServiceState.Running,
                ServiceControllerStatus.StartPending or ServiceControllerStatus.ContinuePending => LocalServiceState.Starting,
                ServiceControllerStatus.Stopped or ServiceControllerStatus.StopPending
                    or ServiceControllerStatus.Paused or ServiceControllerStatus.PausePending => LocalServiceState.Stopped,
                _ => LocalServiceState.Unknown,
            };
        }
        catch (InvalidOperationException)
        {
            // ServiceController throws this for a service that is not installed.
            return LocalServiceState.NotInstalled;
        }
        catch (Exception ex) when (ex is Win32Exception or PlatformNotSupportedException)
        {
            return LocalServiceState.Unknown;
        }
    }
}
