using System.Text.Json;
using Galvotec.Pos.Desktop.Infrastructure;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Desktop.Services.Update;

/// <summary>
/// Installs a waiting till package while the till starts: the offer is refreshed, the local
/// settings are backed up and the updater is started. A marker remembers the version, so the
/// next start can tell whether it was installed.
/// </summary>
public sealed class StartupUpdateGate(IUpdateNotice notice, ILogger<StartupUpdateGate> log) : IStartupUpdateGate
{
    public static string MarkerPath => Path.Combine(AppPaths.Root, "startup-update.json");

    public static string SettingsBackupPath => AppPaths.Settings + ".bak";

    public StartupUpdateOutcome ConsumeOutcome(out string? version)
    {
        version = null;
        try
        {
            if (!File.Exists(MarkerPath)) return StartupUpdateOutcome.None;
            version = JsonSerializer.Deserialize<Marker>(File.ReadAllText(MarkerPath))?.Version;
            File.Delete(MarkerPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return StartupUpdateOutcome.None;
        }

        if (version is null) return StartupUpdateOutcome.None;
        return UpdateReminderPolicy.IsNewer(version, DesktopUpdateAgent.CurrentVersion())
            ? StartupUpdateOutcome.NotInstalled
            : StartupUpdateOutcome.Updated;
    }

    public async Task<bool> TryStartAsync(Action<StartupUpdatePhase, string?> phase, bool isMain, CancellationToken ct)
    {
        phase(StartupUpdatePhase.Checking, null);
        await notice.RefreshAsync(ct).ConfigureAwait(false);
        if (!notice.IsAvailable || notice.Version is not { } version) return false;
        phase(StartupUpdatePhase.Verified, version);
        try
        {
            if (File.Exists(AppPaths.Settings)) File.Copy(AppPaths.Settings, SettingsBackupPath, overwrite: true);
            phase(StartupUpdatePhase.BackedUp, null);
            AppPaths.EnsureDirectory(MarkerPath);
            File.WriteAllText(MarkerPath, JsonSerializer.Serialize(new Marker(version)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log.LogWarning(ex, "Açılış güncellemesi için yerel yedek alınamadı");
            return false;
        }

        phase(StartupUpdatePhase.Installing, version);
        if (notice.TriggerNow()) return true;
        try { File.Delete(MarkerPath); } catch (IOException) { }
        return false;
    }

    /// <summary>Puts back the settings backed up before an update when the settings file no longer reads.</summary>
    public static void RestoreLocalDataIfDamaged(ILogger log)
    {
        try
        {
            if (!File.Exists(AppPaths.Settings) || !File.Exists(SettingsBackupPath)) return;
            using (var doc = JsonDocument.Parse(File.ReadAllText(AppPaths.Settings)))
            {
                return;
            }
        }
        catch (JsonException)
        {
            try
            {
                File.Copy(SettingsBackupPath, AppPaths.Settings, overwrite: true);
                log.LogWarning("settings.json okunamadı; güncelleme öncesi yedeği geri yüklendi");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                log.LogWarning(ex, "settings.json yedeği geri yüklenemedi");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log.LogWarning(ex, "settings.json okunamadı");
        }
    }

    private sealed record Marker(string Version);
}
