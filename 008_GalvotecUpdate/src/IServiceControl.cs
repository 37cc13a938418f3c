namespace Galvotec.Update;

/// <summary>Sunucu hizmetini durdurma/başlatma.</summary>
public interface IServiceControl
{
    bool Exists(string serviceName);

    Task StopAsync(string serviceName, TimeSpan timeout, CancellationToken ct);

    Task StartAsync(string serviceName, TimeSpan timeout, CancellationToken ct);
}
