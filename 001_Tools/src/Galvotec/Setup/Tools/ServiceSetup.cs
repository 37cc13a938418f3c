using System.ServiceProcess;
using Microsoft.Win32;

namespace Galvotec.Setup.Tools;

/// <summary>
/// Sunucu hizmeti (Kod16PosServer): kayıt (sc.exe), kurtarma eylemleri, gecikmeli başlatma, ortam
/// değişkenleri, başlatma/durdurma ve kaldırma.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class ServiceSetup
{
    public const string ServiceName = "Kod16PosServer";

    private readonly Log _log;

    public ServiceSetup(Log log)
    {
        _log = log;
    }

    /// <summary>Only Windows has a service manager, so elsewhere no service exists.</summary>
    public static bool Exists() =>
        OperatingSystem.IsWindows()
        && ServiceController.GetServices().Any(s => string.Equals(s.ServiceName, ServiceName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Registers the service (or rewrites its path), restarts it on failure, starts it delayed and
    /// hands it the data and secrets folders the way configure-server hands them to migration.
    /// </summary>
    public void Install(string serverExe, string dataDir, string secretsDir)
    {
        if (!File.Exists(serverExe))
        {
            throw new FileNotFoundException("Sunucu exe bulunamadı: " + serverExe, serverExe);
        }

        var binPath = $"binPath= \"\\\"{serverExe}\\\"\" start= delayed-auto";
        Sc(Exists()
            ? $"config {ServiceName} {binPath}"
            : $"create {ServiceName} {binPath} DisplayName= \"GALVOTEC Adisyon Sunucu\"");
        Sc($"failure {ServiceName} reset= 86400 actions= restart/10000/restart/30000/restart/60000");

        using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + ServiceName, writable: true)
                         ?? throw new InvalidOperationException("Servis kayıt anahtarı açılamadı: " + ServiceName))
        {
            key.SetValue("Environment",
                new[] { "Pos__DataDirectory=" + dataDir, "Pos__SecretsDirectory=" + secretsDir },
                RegistryValueKind.MultiString);
        }

        _log.Ok($"Servis kaydedildi: {ServiceName} ({serverExe}; gecikmeli otomatik başlatma, kurtarma eylemleri, ortam).");
    }

    /// <summary>Delayed automatic start; a local SQL Server becomes a dependency, otherwise none is kept.</summary>
    public void ApplyStartupConfiguration(string? localSqlService)
    {
        Sc($"config {ServiceName} start= delayed-auto depend= {localSqlService ?? "/"}");
        _log.Ok("Servis başlatma ayarı: gecikmeli otomatik" + (localSqlService != null ? ", bağımlılık " + localSqlService : "") + ".");
    }

    public void Uninstall(int stopTimeoutSeconds)
    {
        if (!Exists())
        {
            _log.Info("Servis kayıtlı değil: " + ServiceName + " (atlandı).");
            return;
        }

        Stop(stopTimeoutSeconds);
        Sc("delete " + ServiceName);
        _log.Ok("Servis kaldırıldı: " + ServiceName);
    }

    public void Start(int timeoutSeconds)
    {
        using var sc = new ServiceController(ServiceName);
        if (sc.Status is not (ServiceControllerStatus.Running or ServiceControllerStatus.StartPending))
        {
            sc.Start();
        }

        sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(timeoutSeconds));
        _log.Ok("Servis çalışıyor: " + ServiceName);
    }

    /// <summary>A service that is not registered counts as stopped (purge runs after uninstall too).</summary>
    public void Stop(int timeoutSeconds)
    {
        if (!Exists())
        {
            _log.Info("Servis kayıtlı değil: " + ServiceName + " (durdurma atlandı).");
            return;
        }

        using var sc = new ServiceController(ServiceName);
        if (sc.Status is not (ServiceControllerStatus.Stopped or ServiceControllerStatus.StopPending))
        {
            sc.Stop();
        }

        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(timeoutSeconds));
        _log.Ok("Servis durdu: " + ServiceName);
    }

    private void Sc(string arguments) => Program.RunProcess(Path.Combine(Environment.SystemDirectory, "sc.exe"), arguments, _log);
}
