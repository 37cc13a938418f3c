using System.ComponentModel;
using System.Diagnostics;

namespace Galvotec.Setup.Tools;

/// <summary>Bu süreç bittikten sonra da çalışmayı sürdürecek bir yardımcı süreç başlatır (beklenmez).</summary>
internal static class DetachedProcess
{
    public static bool TryStart(string exe, string arguments, Action<string> log)
    {
        try
        {
            // No redirected streams: the child must not depend on this process's pipes.
            using var process = Process.Start(new ProcessStartInfo(exe, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(exe) ?? ""
            });
            log($"Yardımcı süreç başlatıldı: {Path.GetFileName(exe)} {arguments} (pid {process?.Id})");
            return process is not null;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
        {
            log($"Yardımcı süreç başlatılamadı ({exe} {arguments}): {ex.Message}");
            return false;
        }
    }
}
