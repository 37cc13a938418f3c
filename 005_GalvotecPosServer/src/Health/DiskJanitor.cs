/*
 * Background service that deletes `*.log` files from the logs directory and `*.bak` files from the
 * backup directory when the data drive's free space falls short of what
 * `DiskCleanupPlanner.BytesToFree` asks for. `ExecuteAsync` waits 30 seconds, then calls `RunOnce`
 * on a repeating timer. `RunOnce` measures the drive, lets the planner pick files, drops the names
 * `BackupGuard` protects, deletes the rest and writes one journal entry for each run that needed
 * cleanup. Delays and file ages come from the injected `TimeProvider`, so tests can drive them.
 */
using Galvotec.Pos.Server.Services;

namespace Galvotec.Pos.Server.Health;

/// <summary>
/// Disk doluysa artık logları ve gereğinden fazla yedeği siler. Raporlara, POS.db'ye, fiş
/// dosyalarına ve POS.lic'e dokunmaz; yalnızca [GALVOTEC]/_Loglar ve [GALVOTEC]/_Yedek.
/// </summary>
public sealed class DiskJanitor : BackgroundService
{
    private readonly HealthPaths paths;
    private readonly BackupDirectory backups;
    private readonly SelfHealJournal journal;
    private readonly IOptions<HealthOptions> options;
    private readonly TimeProvider time;
    private readonly ILogger<DiskJanitor> logger;

    public DiskJanitor(HealthPaths paths, BackupDirectory backups, SelfHealJournal journal, IOptions<HealthOptions> options, TimeProvider time, ILogger<DiskJanitor> logger)
    {
        this.paths = paths;
        this.backups = backups;
        this.journal = journal;
        this.options = options;
        this.time = time;
        this.logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!options.Value.DiskJanitorEnabled)
            return;

        // Açılışta silmeye hemen başlama; sunucu ayağa kalksın, ardından ilk tarama.
        try { await Task.Delay(TimeSpan.FromSeconds(30), time, stoppingToken); }
        catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            try { RunOnce(); }
            catch (Exception ex) { logger.LogWarning(ex, "Disk temizliği başarısız."); }
            // `DiskCheckMinutes` is clamped to 1..1440, so a setting of 0 still waits one minute
            // and 5000 waits one day.
            try { await Task.Delay(TimeSpan.FromMinutes(Math.Clamp(options.Value.DiskCheckMinutes, 1, 1440)), time, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Senkron; testler doğrudan çağırır. <paramref name="measure"/> diski ölçer.</summary>
    public DiskCleanupPlan? RunOnce(Func<(long Total, long Free)>? measure = null)
    {
        (long total, long free) = measure is not null ? measure() : MeasureDataDrive();
        // A result of zero or less means free space is sufficient; `RunOnce` then returns null
        // without touching files or the journal.
        long need = DiskCleanupPlanner.BytesToFree(total, free, options.Value);
        if (need <= 0)
            return null;

        DateTime now = time.GetUtcNow().UtcDateTime;
        DiskCleanupPlan plan = DiskCleanupPlanner.Plan(
            Collect(paths.LogsDirectory, "*.log"),
            Collect(backups.Path, "*.bak"),
            need, now);
        // Korunan yedeklere dokunma.
        IReadOnlySet<string> keep = BackupGuard.ProtectedNames(backups.Path);
        // Matching is by bare file name, so any planned file whose name is in the set is kept,
        // whether it came from the log list or the backup list.
        if (keep.Count > 0)
            plan = plan with { Files = [.. plan.Files.Where(f => !keep.Contains(Path.GetFileName(f)))] };

        int deleted = 0, failed = 0;
        long freedBytes = 0;
        foreach (string file in plan.Files)
        {
            try
            {
                // Size is read before deleting so `freedBytes` counts only files actually removed;
                // a file that vanished in between throws `FileNotFoundException`, an
                // `IOException`, and is counted as failed.
                long size = new FileInfo(file).Length;
                File.Delete(file);
                deleted++;
                freedBytes += size;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failed++; // kilitli/salt okunur; sonraki taramada tekrar denenir
            }
        }

        // `Math.Max` keeps a zero total from dividing by zero; for example, total 100 GB with 5 GB
        // free prints 95, and 2147483648 freed bytes prints as 2.0 GB.
        string summary = $"Disk %{100.0 * (total - free) / Math.Max(1L, total):F0} doluydu; {deleted} eski dosya silindi (~{freedBytes / 1024.0 / 1024 / 1024:F1} GB)." +
                         (failed > 0 ? $" {failed} dosya silinemedi." : "");
        // The status is "ok" only when at least one file was deleted; an empty plan gets its own
        // message instead of the summary.
        journal.Record("disk.janitor", deleted > 0 ? "ok" : plan.Files.Count == 0 ? "uyarı" : "uyarı", plan.Files.Count == 0 ? "Disk dolu ama silinecek güvenli dosya yok (yalnızca son yedek/POS.db/rapor bırakıldı)." : summary);
        logger.LogWarning("Disk temizliği: {Summary}", plan.Files.Count == 0 ? "silinecek dosya yok" : summary);
        // The plan is returned even when every file failed or was filtered out, so a caller sees
        // what was attempted.
        return plan;
    }

    private (long Total, long Free) MeasureDataDrive()
    {
        // Falls back to `C:\` if `GetPathRoot` returns null; `AvailableFreeSpace` is the space
        // available to the current account, not the raw free total.
        DriveInfo drive = new(Path.GetPathRoot(Path.GetFullPath(paths.DataDirectory)) ?? "C:\\");
        return (drive.TotalSize, drive.AvailableFreeSpace);
    }

    private static IReadOnlyList<DiskCleanupPlanner.FileItem> Collect(string directory, string pattern)
    {
        try
        {
            if (!Directory.Exists(directory))
                return [];
            // `ToList` runs the enumeration inside the try, so access errors met while listing
            // also yield an empty list; only the top level of the directory is searched.
            return new DirectoryInfo(directory).EnumerateFiles(pattern)
                .Select(f => new DiskCleanupPlanner.FileItem(f.FullName, f.Length, f.LastWriteTimeUtc)).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }
}
