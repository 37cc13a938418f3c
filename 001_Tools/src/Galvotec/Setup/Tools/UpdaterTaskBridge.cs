using Galvotec.Update;

namespace Galvotec.Setup.Tools;

/// <summary>
/// Güncelleyici klasörü değişmeden önce zamanlanmış görevin ilk eyleminin updater-recover olmasını sağlar:
/// yarıda kalan bir değişimi ancak bu eylem tamamlar ya da geri alır.
/// </summary>
internal static class UpdaterTaskBridge
{
    /// <summary>
    /// True when the task runs updater-recover first (already, or after it was re-registered); false
    /// means the switch must wait.
    /// </summary>
    public static bool EnsureRecoveryAction(string installRoot, Func<bool?> hasRecoveryAction,
        Func<string, int> install, Action<string> log, UpdatePaths paths)
    {
        if (hasRecoveryAction() == true)
        {
            return true;
        }

        var updaterExe = Path.Combine(UpdaterSelfUpdate.TargetDirectory(installRoot), UpdaterSelfUpdate.ExeName);
        var tools = Path.Combine(paths.ComponentDirectory(UpdateFormat.ComponentSetupTools),
            UpdatePaths.ComponentExe(UpdateFormat.ComponentSetupTools));
        // The recovery action calls this tool at its installed place; without it there is nothing
        // that could finish a half-done switch.
        if (UpdaterScheduledTask.RecoveryAction(updaterExe) is null || !File.Exists(tools))
        {
            log("Görevin kurtarma eylemi kurulamıyor (" + tools + "); güncelleyici değişimi ertelendi.");
            return false;
        }

        if (install(updaterExe) != 0)
        {
            log("Zamanlanmış görev yenilenemedi; güncelleyici değişimi ertelendi.");
            return false;
        }

        return hasRecoveryAction() == true;
    }
}
