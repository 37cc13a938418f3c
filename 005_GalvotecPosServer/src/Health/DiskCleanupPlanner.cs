using Galvotec.Pos.Contracts.Backup;
using Galvotec.Pos.Server.Services;

namespace Galvotec.Pos.Server.Health;

/// <summary>Plan czyszczenia dysku — czysta, testowalna logika (bez IO). Najpierw logi, potem najstarsze kopie.</summary>
public static class DiskCleanupPlanner
{
    /// <summary>
    /// Ile bajtów zwolnić. 0 = dysk OK (zostaw go w spokoju). Powyżej punktu wyzwolenia
    /// (≥ <see cref="HealthOptions.DiskCleanupPercent"/> zajęte, lub nie więcej niż DiskMinFreeMb wolne)
    /// — czyścimy do celu (większy z DiskTargetFreeMb i DiskTargetFreePercent), nie do samego progu.
    /// </summary>
    public static long BytesToFree(long totalBytes, long freeBytes, HealthOptions o)
    {
        // Guards the percentage division against a zero or unknown total.
        if (totalBytes <= 0) return 0;
        bool usedHigh = 100.0 * (totalBytes - freeBytes) / totalBytes >= o.DiskCleanupPercent;
        // Cast before multiplying so the MB to bytes conversion is done in long, not int.
        bool freeLow = freeBytes <= (long)o.DiskMinFreeMb * 1024 * 1024;
        if (!usedHigh && !freeLow) return 0; // dysk w normie
        long anyTarget = Math.Max((long)o.DiskTargetFreeMb * 1024 * 1024,
                                  (long)(totalBytes * o.DiskTargetFreePercent / 100.0));
        // Example: 100 GB total, 2 GB free, targets of 5120 MB and 10% give 10 GB, so this returns
        // 8 GB. It is 0 when the trigger fires but free space already meets the target.
        return Math.Max(0, anyTarget - freeBytes);
    }

    /// <summary>Pozycja planu: ścieżka + bajty + mtime.</summary>
    public sealed record FileItem(string Path, long Bytes, DateTime LastWriteUtc);

    /// <summary>
    /// Wybiera pliki do usunięcia, aż ich suma ≥ <paramref name="bytesToFree"/>:
    /// najpierw logi starsze niż 14 dni, potem kopie spoza retencji, na końcu logi starsze niż 3 dni.
    /// </summary>
    public static DiskCleanupPlan Plan(IReadOnlyList<FileItem> logs,
        IReadOnlyList<FileItem> backups, long bytesToFree, DateTime nowUtc)
    {
        var chosen = new List<FileItem>(); long freed = 0;
        bool afford() => freed >= bytesToFree;
        void take(IEnumerable<FileItem> items)
        {
            foreach (var f in items)
            {
                // The check runs before each file, so the last file taken may overshoot the
                // target. Returns early once enough is chosen.
                if (afford()) return;
                // The 3-day pass re-lists every log already taken in the 14-day pass. Skipping
                // paths already chosen keeps them from being counted twice in freed.
                if (chosen.Any(c => string.Equals(c.Path, f.Path, StringComparison.OrdinalIgnoreCase))) continue;
                chosen.Add(f); freed += f.Bytes;
            }
        }
        // LOGI: najpierw tylko starsze niż 14 dni, od najstarszych.
        take(logs.Where(l => nowUtc - l.LastWriteUtc > TimeSpan.FromDays(14)).OrderBy(l => l.LastWriteUtc));
        // Kopie spoza retencji, od najstarszych. Dwie najnowsze kopie oraz kopie
        // z ostatnich 24 h są chronione.
        if (!afford())
        {
            // Backups whose names ParseName rejects are dropped here, so they are never candidates
            // for deletion.
            var parsed = backups.Select(b => (Item: b, Key: BackupManager.ParseName(Path.GetFileName(b.Path))))
                .Where(x => x.Key is not null)
                .Select(x => (x.Item, Kind: x.Key!.Value.Item1, When: x.Key!.Value.Item3)).ToList();
            // The two newest are ranked by the time parsed from the name, but the 24-hour guard
            // uses the file's mtime. A file is protected if either rule holds.
            var protectedNames = parsed.OrderByDescending(x => x.When).Take(2).Select(x => x.Item.Path)
                .Concat(parsed.Where(x => nowUtc - x.Item.LastWriteUtc < TimeSpan.FromHours(24)).Select(x => x.Item.Path))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // EmergencyRetention returns bare file names, so candidates are matched by name, not
            // by full path.
            var deletes = EmergencyRetention(parsed.Select(x => (Path.GetFileName(x.Item.Path), x.Kind, x.When)).ToList()).ToHashSet(StringComparer.OrdinalIgnoreCase);
            take(parsed.Where(x => deletes.Contains(Path.GetFileName(x.Item.Path))
                   && !protectedNames.Contains(x.Item.Path))
                .OrderBy(x => x.When).Select(x => x.Item));
        }
        // Na końcu logi starsze niż 3 dni.
        if (!afford())
            take(logs.Where(l => nowUtc - l.LastWriteUtc > TimeSpan.FromDays(3)).OrderBy(l => l.LastWriteUtc));
        // freed can exceed bytesToFree, or fall short when every candidate is used up.
        return new DiskCleanupPlan(chosen.Select(c => c.Path).ToList(), freed);
    }

    /// <summary>
    /// Pliki kopii do usunięcia: wynik BackupManager.RetentionDeletes (3 zwykłe, 2 ratunkowe),
    /// plus ratunkowe poza 5 najnowszymi i kopie przed aktualizacją poza 2 najnowszymi.
    /// </summary>
    public static IReadOnlyList<string> EmergencyRetention(IReadOnlyList<(string File, BackupKind Kind, DateTime When)> files)
    {
        var del = BackupManager.RetentionDeletes(files, 3, 2).ToList();
        del.AddRange(files.Where(f => f.Kind == BackupKind.Emergency).OrderByDescending(f => f.When).Skip(5).Select(f => f.File));
        del.AddRange(files.Where(f => f.Kind == BackupKind.PreUpdate).OrderByDescending(f => f.When).Skip(2).Select(f => f.File));
        // The retention lists overlap, so names are deduplicated.
        return del.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }
}
