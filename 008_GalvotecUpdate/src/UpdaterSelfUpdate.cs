using System.Diagnostics;

namespace Galvotec.Update;

/// <summary>
/// Güncelleyicinin kendi güncellemesi. Yeni güncelleyici Setup Tools paketinin içinde taşınır
/// (Tools\SetupTools\Updater). Kurulu Setup Tools manifestinin imzalı dosya listesiyle doğrulanır,
/// Tools\Updater.new altına hazırlanır ve güncelleyici çalışmıyorken (görevin ilk eylemi,
/// updater-recover) Tools\Updater ile değiştirilir. Değişim günlüğü yarıda kalan değişimi tamamlar ya da
/// geri alır.
/// </summary>
public static class UpdaterSelfUpdate
{
    public const string ExeName = "Galvotec.Updater.exe";

    /// <summary>Folder of the carried updater inside the Setup Tools install, as the manifest lists it.</summary>
    public const string PayloadFolder = "Updater";

    public static string TargetDirectory(string installRoot) => Path.Combine(installRoot, "Tools", "Updater");
    public static string NewDirectory(string installRoot) => TargetDirectory(installRoot) + ".new";
    public static string OldDirectory(string installRoot) => TargetDirectory(installRoot) + ".old";

    public static string PayloadDirectory(string installRoot) =>
        Path.Combine(installRoot, UpdatePaths.ComponentFolder(UpdateFormat.ComponentSetupTools), PayloadFolder);

    public static string JournalFile(UpdatePaths paths) => Path.Combine(paths.SystemStateDirectory, "updater-swap.json");

    /// <summary>File version of the installed updater; null when it is missing or carries none.</summary>
    public static Version? InstalledVersion(string installRoot)
    {
        var exe = Path.Combine(TargetDirectory(installRoot), ExeName);
        return File.Exists(exe) && Version.TryParse(FileVersionInfo.GetVersionInfo(exe).FileVersion, out var v) ? v : null;
    }

    /// <summary>A security finding as a result entry; nothing was installed, so from and to are equal.</summary>
    public static ApplyResult SecurityResult(string version, string code, string error, DateTimeOffset now) => new()
    {
        Component = UpdateFormat.ComponentSetupTools,
        FromVersion = version,
        ToVersion = version,
        Outcome = UpdateOutcome.Rejected,
        Code = code,
        Detail = error,
        StartedAt = now,
        FinishedAt = now,
    };

    /// <summary>Writes a security result, at most once per <see cref="UpdateNotes.DefaultInterval"/> for a code.</summary>
    public static void ReportSecurity(UpdatePaths paths, string code, string detail, Action<string>? log)
    {
        var now = DateTimeOffset.UtcNow;
        if (!UpdateNotes.ShouldReport(paths.SystemStateDirectory, code, now))
            return;
        var version = paths.InstalledVersion(UpdateFormat.ComponentSetupTools)
            ?? InstalledVersion(paths.InstallRoot)?.ToString() ?? "0.0.0";
        TryWriteResult(paths, SecurityResult(version, code, detail, now), log);
    }

    /// <summary>
    /// repair-permissions: the install folder policy runs first (a writable folder is repaired), then
    /// the carried updater is verified and staged. UpdaterReady is true when Updater.new waits for the
    /// switch.
    /// </summary>
    public static (UpdaterSelfUpdateResult Result, bool UpdaterReady) RepairPermissionsBridge(
        UpdatePaths paths, UpdaterSelfUpdateOptions o)
    {
        var (report, note) = InstallFolderSecurity.Enforce(paths, o.Guard, o.Log, DateTimeOffset.UtcNow, markHold: false);
        if (note is not null)
            TryWriteResult(paths, note, o.Log);
        // A writable folder was repaired by Enforce; it counts only when it now holds.
        var state = report.State == InstallFolderState.Writable ? o.Guard.Inspect(paths.InstallRoot) : report;
        if (!state.Holds && state.State != InstallFolderState.NoPermissions)
        {
            var from = InstalledVersion(paths.InstallRoot)?.ToString();
            return (new UpdaterSelfUpdateResult(UpdaterSelfUpdateOutcome.Failed, from, null,
                "kurulum klasörü güvensiz, güncelleyici hazırlanmadı: " + state.Summary, state.Code ?? "security_acl"), false);
        }

        var result = Stage(paths, o);
        return (result, result.Outcome == UpdaterSelfUpdateOutcome.Staged);
    }

    /// <summary>
    /// Copies the carried updater to Updater.new when it differs from the installed one. The carried
    /// files must match the signed Setup Tools manifest, and the copy must match it again.
    /// </summary>
    public static UpdaterSelfUpdateResult Stage(UpdatePaths paths, UpdaterSelfUpdateOptions o)
    {
        var root = paths.InstallRoot;
        var from = InstalledVersion(root)?.ToString();
        var payload = PayloadDirectory(root);
        var target = TargetDirectory(root);
        if (!Directory.Exists(payload))
            return new(UpdaterSelfUpdateOutcome.Current, from, from, "Setup Tools içinde taşınan güncelleyici yok.");
        if (Directory.Exists(target) && FileTree.Scan(target).SequenceEqual(FileTree.Scan(payload)))
            return new(UpdaterSelfUpdateOutcome.Current, from, from, "Güncelleyici güncel.");

        List<UpdateFileEntry> files;
        string to;
        try
        {
            (files, to) = SignedPayloadFiles(paths, o.Ring);
            FileTree.VerifyExact(payload, files);
        }
        catch (UpdateRejectedException e)
        {
            return new(UpdaterSelfUpdateOutcome.Failed, from, null,
                "taşınan güncelleyici doğrulanamadı: " + e.Message, "updater_unverified");
        }

        var staged = NewDirectory(root);
        var journal = new UpdaterSwapJournal { FromVersion = from, ToVersion = to, Files = files, UpdatedAt = DateTimeOffset.UtcNow };
        try
        {
            SecureDirectory.EnsureSystemOnly(paths.SystemStateDirectory);
            // The journal is written before the copy, so a copy that stops half way is discarded by recovery.
            JsonFile.Write(JournalFile(paths), journal);
            if (Directory.Exists(staged))
                Directory.Delete(staged, recursive: true);
            foreach (var file in files)
            {
                var copy = SafePath.Combine(staged, file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                File.Copy(SafePath.Combine(payload, file.Path), copy);
            }
            FileTree.VerifyExact(staged, files);
            JsonFile.Write(JournalFile(paths), journal with { Phase = UpdaterSwapJournal.PhaseStaged, UpdatedAt = DateTimeOffset.UtcNow });
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or UpdateRejectedException)
        {
            Discard(paths);
            return new(UpdaterSelfUpdateOutcome.Failed, from, to, "güncelleyici hazırlanamadı: " + e.Message, "updater_stage_failed");
        }

        o.Step?.Invoke("güncelleyici hazırlandı");
        o.Log?.Invoke($"Yeni güncelleyici hazırlandı ({from ?? "-"} → {to}): {staged}");
        return new(UpdaterSelfUpdateOutcome.Staged, from, to, "Yeni güncelleyici hazırlandı; güncelleyici kapalıyken değiştirilecek.");
    }

    /// <summary>
    /// Completes or rolls back the switch the journal describes. While BeforeSwitch says no, it is
    /// asked again every RetryInterval until <paramref name="wait"/> has passed; locked folders are
    /// retried for the same time.
    /// </summary>
    public static UpdaterRecoveryResult Recover(UpdatePaths paths, UpdaterSelfUpdateOptions o, TimeSpan wait)
    {
        var root = paths.InstallRoot;
        var journal = JsonFile.Read<UpdaterSwapJournal>(JournalFile(paths));
        if (journal is null)
            return new(UpdaterRecoveryOutcome.Nothing, []);

        var report = o.Guard.Inspect(root);
        if (!report.Holds && report.State != InstallFolderState.NoPermissions)
            return new(UpdaterRecoveryOutcome.Unsafe,
                report.State == InstallFolderState.Writable ? report.Findings : [], report.Summary);

        if (journal.Phase == UpdaterSwapJournal.PhaseStaging)
        {
            Discard(paths);
            return new(UpdaterRecoveryOutcome.RolledBack, [], "Yarım kalan güncelleyici hazırlığı silindi.");
        }

        var target = TargetDirectory(root);
        var staged = NewDirectory(root);
        var old = OldDirectory(root);
        var deadline = DateTime.UtcNow + wait;
        var swapper = new DirectorySwapper(new ActionLog(o.Log), wait);
        try
        {
            if (!Matches(target, journal.Files))
            {
                if (Matches(staged, journal.Files))
                {
                    while (o.BeforeSwitch?.Invoke() == false)
                    {
                        if (DateTime.UtcNow >= deadline)
                            return new(UpdaterRecoveryOutcome.Deferred, [], "Güncelleyici kullanımda; değişim sonraki çalıştırmaya kaldı.");
                        Thread.Sleep(o.RetryInterval);
                    }
                    // The old file list is taken once, before the first move; a retried switch keeps it.
                    if (journal.Phase == UpdaterSwapJournal.PhaseStaged)
                    {
                        journal = journal with
                        {
                            Phase = UpdaterSwapJournal.PhaseSwitching,
                            OldFiles = Directory.Exists(target) ? FileTree.Scan(target) : [],
                            OldPath = old,
                            UpdatedAt = DateTimeOffset.UtcNow,
                        };
                        JsonFile.Write(JournalFile(paths), journal);
                    }
                    o.Step?.Invoke("güncelleyici değiştiriliyor");
                    swapper.SwapIn(target, staged, old);
                }
                else if (journal.Phase == UpdaterSwapJournal.PhaseSwitching && journal.OldPath is { } oldPath
                         && Matches(oldPath, journal.OldFiles))
                {
                    swapper.Revert(target, oldPath);
                    Discard(paths);
                    return new(UpdaterRecoveryOutcome.RolledBack, [], "Güncelleyici değişimi geri alındı; önceki güncelleyici yerinde.");
                }
                else
                {
                    Discard(paths);
                    return new(UpdaterRecoveryOutcome.Failed, [], "Hazırlanan güncelleyici imzalı listeyle uyuşmuyor; silindi.");
                }
            }
        }
        catch (UpdateLockedException e)
        {
            return new(UpdaterRecoveryOutcome.Deferred, [], e.Message);
        }

        try
        {
            File.Delete(JournalFile(paths));
            swapper.DeleteWithRetry(old);
            swapper.DeleteWithRetry(staged);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or UpdateLockedException)
        {
            o.Log?.Invoke("Eski güncelleyici kopyası silinemedi (sonra temizlenir): " + e.Message);
        }
        o.Log?.Invoke($"Güncelleyici değiştirildi: {journal.FromVersion ?? "-"} → {journal.ToVersion ?? "-"}.");
        return new(UpdaterRecoveryOutcome.Completed, [], $"Güncelleyici {journal.ToVersion} sürümüne geçti.");
    }

    /// <summary>
    /// The carried updater's entries of the installed Setup Tools manifest, relative to the payload
    /// folder; the saved manifest's signature is checked again, its age is not.
    /// </summary>
    private static (List<UpdateFileEntry> Files, string Version) SignedPayloadFiles(UpdatePaths paths, UpdateKeyRing ring)
    {
        var file = paths.SavedManifestFile(UpdateFormat.ComponentSetupTools);
        if (!File.Exists(file))
            throw new UpdateRejectedException("bad_files", "kurulu Setup Tools manifesti yok");
        var manifest = ManifestVerifier.Verify(File.ReadAllText(file), ring,
            new ManifestVerifyOptions { Component = UpdateFormat.ComponentSetupTools, CheckExpiry = false });
        var prefix = PayloadFolder + "/";
        var files = (manifest.Payload.Files ?? [])
            .Where(f => f.Path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .Select(f => f with { Path = f.Path[prefix.Length..] })
            .ToList();
        if (files.Count == 0)
            throw new UpdateRejectedException("bad_files", "Setup Tools manifestinde güncelleyici dosyası yok");
        return (files, manifest.Payload.Version);
    }

    private static bool Matches(string directory, IReadOnlyList<UpdateFileEntry> files)
    {
        if (!Directory.Exists(directory) || files.Count == 0)
            return false;
        try
        {
            FileTree.VerifyExact(directory, files);
            return true;
        }
        catch (UpdateRejectedException)
        {
            return false;
        }
    }

    /// <summary>Removes Updater.new and the journal; failures are left for the next run.</summary>
    private static void Discard(UpdatePaths paths)
    {
        try
        {
            var staged = NewDirectory(paths.InstallRoot);
            if (Directory.Exists(staged))
                Directory.Delete(staged, recursive: true);
            File.Delete(JournalFile(paths));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static void TryWriteResult(UpdatePaths paths, ApplyResult result, Action<string>? log)
    {
        try
        {
            UpdateApplier.WriteResult(paths, result);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            log?.Invoke("Bildirim yazılamadı: " + e.Message);
        }
    }

    private sealed class ActionLog(Action<string>? log) : IUpdateLog
    {
        public void Info(string message) => log?.Invoke(message);
        public void Warn(string message) => log?.Invoke(message);
        public void Error(string message, Exception? ex = null) => log?.Invoke(ex is null ? message : message + " " + ex.Message);
    }
}

/// <summary>Güncelleyici hazırlığının sonucu.</summary>
public enum UpdaterSelfUpdateOutcome
{
    Current,
    Staged,
    Failed
}

/// <summary>Güncelleyici değişimini tamamlama ya da geri almanın sonucu.</summary>
public enum UpdaterRecoveryOutcome
{
    Nothing,
    Completed,
    RolledBack,
    Deferred,
    Unsafe,
    Failed
}
