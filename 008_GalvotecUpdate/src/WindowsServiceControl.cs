using System.ServiceProcess;
using TimeoutException = System.TimeoutException;

namespace Galvotec.Update;

/// <summary>
/// Windows hizmet yönetimi.
/// <para>
/// Hizmet "durdu" bildirse de süreç <b>hâlâ çıkıyor</b> olabilir ve dosyalar kilitli kalır. Bu yüzden
/// durdurma yalnız hizmet durumuna bakmaz: sunucu süreci gerçekten çıkana kadar beklenir.
/// </para>
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsServiceControl(IProcessInspector processes, string serverExePath) : IServiceControl
{
    public bool Exists(string serviceName) =>
        ServiceController.GetServices().Any(s =>
            string.Equals(s.ServiceName, serviceName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Stop is not re-sent while already stopping; the wait covers both cases.
    /// </summary>
    public async Task StopAsync(string serviceName, TimeSpan timeout, CancellationToken ct)
    {
        using var sc = new ServiceController(serviceName);
        sc.Refresh();
        if (sc.Status is not (ServiceControllerStatus.Stopped or ServiceControllerStatus.StopPending))
            sc.Stop();
        // A WaitForStatus timeout raises System.ServiceProcess.TimeoutException; the state
        // re-check below covers a wait that returns without it.
        await Task.Run(() => sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout), ct);
        sc.Refresh();
        if (sc.Status != ServiceControllerStatus.Stopped)
            throw new TimeoutException($"{serviceName} {timeout.TotalSeconds:0} sn içinde durmadı.");

        // "Durdu" demek sürecin çıktığı demek değildir; süreç çıkmadan dosyalar kilitli kalır.
        if (!await processes.WaitForExitAsync(serverExePath, TimeSpan.FromSeconds(30), ct))
            throw new TimeoutException("Sunucu süreci durduktan sonra çıkmadı (dosyalar kilitli kalır).");
    }

    /// <summary>
    /// Start is skipped when already running or starting; only the wait confirms Running.
    /// </summary>
    public async Task StartAsync(string serviceName, TimeSpan timeout, CancellationToken ct)
    {
        using var sc = new ServiceController(serviceName);
        sc.Refresh();
        if (sc.Status is not (ServiceControllerStatus.Running or ServiceControllerStatus.StartPending))
            sc.Start();
        await Task.Run(() => sc.WaitForStatus(ServiceControllerStatus.Running, timeout), ct);
    }
}
