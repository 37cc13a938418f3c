using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Desktop.Services.Update;

/// <summary>
/// Hands the update to the updater: runs its scheduled task, asks it to verify a manifest and to
/// reopen the till after an update.
/// </summary>
public sealed class UpdateTaskTrigger(ILogger<UpdateTaskTrigger> log) : IUpdateTaskTrigger
{
    /// <summary>The updater's scheduled task, as setup registers it.</summary>
    public const string TaskName = @"\GALVOTEC\Kod16Updater";

    /// <summary>The updater program installed beside the till.</summary>
    public static string UpdaterPath => Path.Combine(AppContext.BaseDirectory, "Galvotec.Updater.exe");

    public bool CanRelaunch => File.Exists(UpdaterPath);

    public bool Trigger() => Run("schtasks.exe", $"/run /tn \"{TaskName}\"") == 0;

    public async Task<bool> VerifyAsync(string manifestJson, string currentVersion, CancellationToken ct)
    {
        if (!File.Exists(UpdaterPath) || string.IsNullOrWhiteSpace(manifestJson)) return false;
        var file = Path.Combine(Path.GetTempPath(), $"galvotec-manifest-{Guid.NewGuid():N}.json");
        try
        {
            await File.WriteAllTextAsync(file, manifestJson, ct).ConfigureAwait(false);
            using var process = Process.Start(new ProcessStartInfo(UpdaterPath,
                $"check --manifest \"{file}\" --current {currentVersion} --component desktop")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            if (process is null) return false;
            await process.WaitForExitAsync(ct).ConfigureAwait(false);
            // The updater answers 10 when the signed manifest brings a newer version.
            return process.ExitCode == 10;
        }
        catch (Exception ex) when (ex is Win32Exception or IOException or InvalidOperationException)
        {
            log.LogWarning(ex, "Güncelleme bildirimi doğrulanamadı");
            return false;
        }
        finally
        {
            try { File.Delete(file); } catch (IOException) { }
        }
    }

    public bool StartRelaunch(string fromVersion) =>
        CanRelaunch && Start(UpdaterPath, $"relaunch --from {fromVersion}");

    private int Run(string file, string arguments)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, CreateNoWindow = true });
            if (process is null) return -1;
            process.WaitForExit(10_000);
            return process.HasExited ? process.ExitCode : -1;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            log.LogWarning(ex, "Güncelleyici görevi başlatılamadı");
            return -1;
        }
    }

    private bool Start(string file, string arguments)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, CreateNoWindow = true });
            return process is not null;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            log.LogWarning(ex, "Güncelleyici başlatılamadı");
            return false;
        }
    }
}
