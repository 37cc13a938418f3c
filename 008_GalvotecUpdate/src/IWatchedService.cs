namespace Galvotec.Update;

/// <summary>İzlenen Windows hizmeti: durumu ve başlatılması.</summary>
public interface IWatchedService
{
    (WatchedServiceStatus Status, bool AutoStart) Query(string serviceName);

    Task StartAsync(string serviceName, TimeSpan timeout, CancellationToken ct);
}

public enum WatchedServiceStatus
{
    Running,
    Stopped,
    Pending,
    Missing
}
