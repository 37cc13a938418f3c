using System.Diagnostics;
using Galvotec.Setup.Tools;
using Galvotec.Update;

partial class Program
{
    // ---------------------------------------------------------------- updater-recover

    /// <summary>
    /// Güncelleyici klasörü değişimini günlüğüne göre tamamlar ya da geri alır (zamanlanmış görevin ilk
    /// eylemi ve repair-permissions'ın başlattığı yardımcı). 0 = yapılacak yok, tamamlandı, geri alındı
    /// ya da sonraki çalıştırmaya kaldı; 1 = kurulum kökü/klasörü güvensiz ya da değişim başarısız.
    /// </summary>
    static async Task<int> UpdaterRecover(SetupOptions o, Log log)
    {
        if (o.AfterPid is { } pid)
        {
            try
            {
                using var process = Process.GetProcessById(pid);
                await process.WaitForExitAsync();
            }
            catch (ArgumentException)
            {
                // Already gone.
            }
        }

        var paths = ResolveInstallRoot(log);
        if (paths is null)
        {
            return 1;
        }

        var result = UpdaterSelfUpdate.Recover(paths, UpdaterRepairOptions(paths, log), TimeSpan.FromSeconds(o.WaitSeconds));
        switch (result.Outcome)
        {
            case UpdaterRecoveryOutcome.Nothing:
            case UpdaterRecoveryOutcome.Completed:
                return 0;
            case UpdaterRecoveryOutcome.RolledBack:
            case UpdaterRecoveryOutcome.Deferred:
                log.Warn(result.Detail ?? result.Outcome.ToString());
                return 0;
            default:
                log.Warn($"Güncelleyici değişimi yapılmadı ({result.Outcome}): {result.Detail}"
                         + (result.Writable.Count > 0 ? " — yazılabilir: " + string.Join(", ", result.Writable) : ""));
                return 1;
        }
    }
}
