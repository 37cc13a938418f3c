namespace Galvotec.Update;

/// <summary>
/// Enforce writes the markers. The next run decides whether to hold through ConsumeHold.
/// </summary>
public static class InstallFolderSecurity
{
    /// <summary>
    /// Marker left by a run that found the install folder unsafe; the next
    /// run consumes it.
    /// </summary>
    public static string HoldFile(UpdatePaths paths) =>
        System.IO.Path.Combine(paths.SystemStateDirectory, "hold-install.json");

    /// <summary>
    /// Result code for an install volume that cannot hold permissions at all.
    /// </summary>
    public const string NoPermissionsCode = "security_no_acl";

    private static string NoPermissionsNoteFile(UpdatePaths paths) =>
        System.IO.Path.Combine(paths.SystemStateDirectory, "note-no-acl.json");

    /// <summary>
    /// One pass of the install-folder policy: a safe folder passes, a volume
    /// without permissions is reported once, a writable folder is repaired
    /// and the run stops, and any other finding stops the run without
    /// touching the permissions. Returns the report and the result to send,
    /// null when there is nothing to report.
    /// </summary>
    public static (InstallFolderReport Report, ApplyResult? Result) Enforce(
        UpdatePaths paths,
        IInstallFolderGuard guard,
        Action<string>? log,
        DateTimeOffset now,
        bool markHold = true,
        Action? afterRepair = null)
    {
        // Inspect decides the state. Only the Writable branch ever calls Repair.
        var report = guard.Inspect(paths.InstallRoot);
        switch (report.State)
        {
            case InstallFolderState.Safe:
                return (report, null);

            case InstallFolderState.NoPermissions:
                // Reported once; the note file marks it as done.
                if (System.IO.File.Exists(NoPermissionsNoteFile(paths)))
                    return (report, null);
                log?.Invoke("Güvenlik: kurulum sürücüsü izinleri desteklemiyor (FAT/exFAT); izin onarımı denenmedi, güncellemeler sürüyor.");
                // If this write fails silently, the note file stays missing and the next run
                // reports again.
                WriteSecurityMarker(paths, NoPermissionsNoteFile(paths),
                    new HoldMarker(now, report.Summary), log);
                // No hold marker: updates go on.
                return (report, UpdaterSelfUpdate.SecurityResult(
                    SetupToolsVersion(paths),
                    code: NoPermissionsCode,
                    error: "kurulum sürücüsü izinleri desteklemiyor (FAT/exFAT); kurulum klasörü korunamıyor, güncellemeler engellenmedi.",
                    now));

            case InstallFolderState.Writable:
                log?.Invoke("Güvenlik: kurulum klasörü yönetici olmayan kullanıcılarca yazılabilir (" + report.Summary + ").");
                var repaired = true;
                try
                {
                    // The log is wrapped so Repair always receives a non-null delegate, even when
                    // log is null.
                    guard.Repair(paths.InstallRoot, m => log?.Invoke(m));
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException or SystemException)
                {
                    // Any caught failure counts as not repaired, and the copies are then kept.
                    repaired = false;
                    log?.Invoke("Güvenlik: izinler onarılamadı: " + e.Message);
                }

                if (repaired)
                {
                    // Copies placed while the folder was writable cannot be
                    // trusted.
                    afterRepair?.Invoke();
                    PurgeUntrustedCopies(paths, log);
                }

                // This run still found the folder writable, so nothing is
                // installed. Best-effort: a state folder that cannot be
                // written must not fail the run.
                if (markHold)
                    WriteSecurityMarker(paths, HoldFile(paths),
                        new HoldMarker(now, "writable"), log);
                var message = "kurulum klasörü yönetici olmayan kullanıcılarca yazılabilir durumdaydı ("
                    + report.Summary + "); " + (repaired ? "izinler onarıldı, önceden konmuş güncelleyici kopyaları silindi" : "izinler onarılamadı")
                    + ", bu tetikte hiçbir şey kurulmadı ve çalıştırılmadı.";
                return (report, UpdaterSelfUpdate.SecurityResult(
                    SetupToolsVersion(paths), code: "security_acl", error: message, now));

            default:
                {
                    // A report without a code falls under "security_acl".
                    var cause = report.Code ?? "security_acl";
                    // A finding with a corrective step is reported as a note
                    // naming that step.
                    var explained = InstallRootCheck.Explain(cause);
                    log?.Invoke("Güvenlik: kurulum klasörü güvensiz (" + report.Summary + "); izinlere dokunulmadı, hiçbir şey kurulmadı." + (explained is null ? "" : " " + explained));
                    if (markHold)
                        WriteSecurityMarker(paths, HoldFile(paths),
                            new HoldMarker(now, "unsafe"), log);
                    // Without a corrective step the code carries a hash of the
                    // summary, so a changed finding is reported again.
                    var code = explained is null
                        ? "unsafe-" + cause + "-"
                            + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(report.Summary)))[..16]
                        : "unsafe-" + cause;
                    // ShouldReport deduplicates on the longer code, e.g. "unsafe-" + cause + "-" +
                    // the first 16 hex characters (8 bytes) of SHA-256 over the UTF-8 summary. The
                    // result itself carries only cause as its code.
                    if (!UpdateNotes.ShouldReport(paths.SystemStateDirectory, code, now))
                        return (report, null);
                    // Re-sent only when the finding changes, at the standard cadence.
                    return (report, explained is null
                        ? UpdaterSelfUpdate.SecurityResult(
                            SetupToolsVersion(paths), code: cause,
                            error: "kurulum klasörü güvensiz (" + report.Summary + "); izinlere dokunulmadı, hiçbir şey kurulmadı ve çalıştırılmadı.", now)
                        : UpdateNotes.Note(paths, cause, explained + " (" + report.Summary + ")", now));
                }
        }
    }

    /// <summary>How long a hold marker counts.</summary>
    public static readonly TimeSpan HoldLifetime = TimeSpan.FromMinutes(15);

    /// <summary>
    /// ConsumeHold checks only At. Reason is kept for whoever reads the file.
    /// </summary>
    private sealed record HoldMarker(DateTimeOffset At, string Reason);

    /// <summary>
    /// Reads and deletes the hold marker; true when it was written within
    /// HoldLifetime and not more than a minute ahead of now.
    /// </summary>
    public static bool ConsumeHold(UpdatePaths paths, DateTimeOffset now)
    {
        var file = HoldFile(paths);
        if (!System.IO.File.Exists(file))
            return false;
        HoldMarker? marker = null;
        try
        {
            marker = JsonFile.Read<HoldMarker>(file);
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // A file that cannot be read is deleted too (below).
        }
        try
        {
            // The marker is deleted even when it is unreadable or expired, so a marker that was
            // read is consumed.
            System.IO.File.Delete(file);
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
        {
            // Left in place: the hold still counts only within HoldLifetime.
        }
        // A marker stamped at minute 0 counts until minute 15, HoldLifetime. One stamped up to a
        // minute ahead of now also counts. One stamped further ahead is ignored.
        return marker is not null
            && marker.At <= now + TimeSpan.FromMinutes(1)
            && now - marker.At <= HoldLifetime;
    }

    /// <summary>
    /// Deletes the updater's Updater.new and Updater.old copies: they are
    /// executed files, and one written while the folder was writable cannot
    /// be told from the updater's own.
    /// </summary>
    public static void PurgeUntrustedCopies(UpdatePaths paths, Action<string>? log)
    {
        var root = paths.InstallRoot;
        var removed = false;
        foreach (var directory in new[] { UpdaterSelfUpdate.NewDirectory(root), UpdaterSelfUpdate.OldDirectory(root) })
        {
            if (!System.IO.Directory.Exists(directory))
                continue;
            removed = true;
            try
            {
                System.IO.Directory.Delete(directory, recursive: true);
            }
            // A copy that cannot be deleted is logged.
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                log?.Invoke("Güvenlik: " + directory + " silinemedi: " + e.Message);
            }
        }
        // A journal left without its Updater.new copy would point a later
        // run at files that are gone.
        var journal = UpdaterSelfUpdate.JournalFile(paths);
        // This is checked after the deletes, so a failed delete of Updater.new keeps the journal.
        if (System.IO.File.Exists(journal) && !System.IO.Directory.Exists(UpdaterSelfUpdate.NewDirectory(root)))
        {
            try { System.IO.File.Delete(journal); }
            catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException) { }
        }

        if (removed)
            log?.Invoke("Güvenlik: önceden konmuş güncelleyici kopyaları (Updater.new, Updater.old) silindi.");
    }

    private static string SetupToolsVersion(UpdatePaths paths)
        => paths.InstalledVersion("setup-tools") ?? UpdaterSelfUpdate.InstalledVersion(paths.InstallRoot)?.ToString() ?? "0.0.0";

    /// <summary>
    /// Best-effort write of a security marker: a state folder that cannot be
    /// written must not fail the run.
    /// </summary>
    private static void WriteSecurityMarker<T>(
        UpdatePaths paths, string file, T value, Action<string>? log)
    {
        try
        {
            // EnsureSystemOnly runs before every write. If it throws an IO or access error,
            // nothing is written and the run goes on.
            SecureDirectory.EnsureSystemOnly(paths.SystemStateDirectory);
            JsonFile.Write(file, value);
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
        {
            log?.Invoke("Güvenlik işareti yazılamadı: " + e.Message);
        }
    }
}
