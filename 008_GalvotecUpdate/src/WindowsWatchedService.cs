/*
 * Queries a Windows service's state and start mode, mapped to WatchedServiceStatus, and starts a
 * service and waits until it is running.
 */
using System.Runtime.Versioning;
using System.ServiceProcess;

namespace Galvotec.Update;

/// <summary>Gerçek Windows Service Control Manager.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsWatchedService : IWatchedService
{
    public (WatchedServiceStatus Status, bool AutoStart) Query(string serviceName)
    {
        try
        {
            using var sc = new ServiceController(serviceName);
            sc.Refresh();
            // Any state other than running or stopped, such as start pending, stop pending or
            // paused, is reported as Pending.
            var status = sc.Status switch
            {
                ServiceControllerStatus.Running => WatchedServiceStatus.Running,
                ServiceControllerStatus.Stopped => WatchedServiceStatus.Stopped,
                _ => WatchedServiceStatus.Pending,
            };
            return (status, sc.StartType == ServiceStartMode.Automatic);
        }
        catch (InvalidOperationException)
        {
            // An InvalidOperationException from the controller, raised when the service can't be
            // queried, becomes Missing with no automatic start.
            return (WatchedServiceStatus.Missing, false);
        }
    }

    public async Task StartAsync(string serviceName, TimeSpan timeout, CancellationToken ct)
    {
        using var sc = new ServiceController(serviceName);
        sc.Refresh();
        // A service that is already running or starting is not started again; the wait below still
        // runs in both cases.
        if (sc.Status is not (ServiceControllerStatus.Running or ServiceControllerStatus.StartPending))
        {
            sc.Start();
        }
        // ServiceController.WaitForStatus CancellationToken almıyor — iptal anında bir iş parçacığı
        // komutu kesip bırakamaz; iptali bekleyene ileter.
        await Task.Run(() => sc.WaitForStatus(ServiceControllerStatus.Running, timeout), ct);
    }
}
