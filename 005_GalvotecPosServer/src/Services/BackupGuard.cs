/*
 * Keeps a JSON summary file next to each backup file and uses those summaries to judge backup
 * integrity. MeasureAsync records row counts, the highest audit sequence and, on SQL Server, the
 * data file size. Save writes that record beside the backup. LoadAll reads the summaries back,
 * newest first, and Status, Baseline and ProtectedNames derive their answers from that ordering.
 * The guard file stores an optional reset time: a suspicious copy taken before it is no longer
 * flagged, and an older sound copy no longer counts as the baseline.
 */
using System.Text.Json;
using Galvotec.Pos.Core.Auditing;
using Galvotec.Pos.Core.Customers;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Services;

public static class BackupGuard
{
    /// <summary>
    /// Appended to the full backup file name, so the summary for a backup named b is b followed by
    /// this suffix, in the same directory.
    /// </summary>
    public const string SummarySuffix = ".summary.json";

    public const string GuardFileName = "backup-guard.json";

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading; indentation keeps
    /// the files readable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    public static string SummaryPath(string directory, string backupFileName)
        => Path.Combine(directory, backupFileName + SummarySuffix);

    /// <summary>
    /// Null kad ga nema ili je nečitljiv.
    /// </summary>
    public static BackupContentSummary? TryLoad(string directory, string backupFileName)
    {
        if (string.IsNullOrWhiteSpace(directory)) return null;
        // Path.GetFileName strips any directory part from the passed name, so a full path still
        // resolves to the summary in the given directory.
        var path = SummaryPath(directory, Path.GetFileName(backupFileName));
        try
        {
            // Returns null when the JSON text itself is the literal null.
            return !File.Exists(path) ? null : JsonSerializer.Deserialize<BackupContentSummary>(File.ReadAllText(path), JsonOptions);
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Privremeni pa zamena: polovičan upis ne liči na ispravnu kopiju.</summary>
    public static void Save(string directory, string backupFileName, BackupContentSummary summary)
    {
        Directory.CreateDirectory(directory);
        var path = SummaryPath(directory, backupFileName);
        // The summary is written to a temporary name first. The move then replaces the target in
        // one step, so a reader sees either the old summary or the new one.
        var temporary = path + ReskrinV2.Current;
        File.WriteAllText(temporary, JsonSerializer.Serialize(summary, JsonOptions));
        File.Move(temporary, path, overwrite: true);
    }

    public static void CopySummary(string fromDirectory, string toDirectory, string backupFileName)
    {
        var source = SummaryPath(fromDirectory, backupFileName);
        // Does nothing when the source has no summary, so copying a backup without one leaves the
        // target directory unchanged.
        if (File.Exists(source)) File.Copy(source, SummaryPath(toDirectory, backupFileName), overwrite: true);
    }

    /// <summary>Sve kopije s dokazom, najsvežije na vrhu.</summary>
    public static IReadOnlyList<(string File, BackupContentSummary Summary)> LoadAll(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory)) return [];
        var list = new List<(string File, BackupContentSummary Summary)>();
        foreach (var sidecar in new DirectoryInfo(directory).EnumerateFiles(ReskrinV2.CurrentWildcard))
        {
            // Drops the summary suffix to recover the backup file name that the summary describes.
            var file = sidecar.Name[..^SummarySuffix.Length];
            // Skips summaries whose names BackupManager does not recognise and summaries whose
            // backup file no longer exists.
            if (BackupManager.ParseName(file) is null || !File.Exists(Path.Combine(directory, file))) continue;
            if (TryLoad(directory, file) is { } summary) list.Add((file, summary));
        }
        // Newest TakenAt comes first. Copies with the same time are ordered by name, descending
        // and case-insensitive, so the order is stable.
        return list.OrderByDescending(x => x.Summary.TakenAt).ThenByDescending(x => x.File, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static void DeleteOrphans(string directory, Microsoft.Extensions.Logging.ILogger? logger = null)
    {
        if (!Directory.Exists(directory)) return;
        foreach (var sidecar in new DirectoryInfo(directory).EnumerateFiles(ReskrinV2.CurrentWildcard))
        {
            // A summary is an orphan only when its backup file is gone. Summaries that still have
            // a backup are left alone.
            if (File.Exists(Path.Combine(directory, sidecar.Name[..^SummarySuffix.Length]))) continue;
            try
            {
                sidecar.Delete();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // A summary that cannot be deleted is logged at debug level and skipped, so one
                // locked file does not stop the loop.
                logger?.LogDebug(exception, ReskrinV2.Obustavljeno, sidecar.Name);
            }
        }
    }

    public static GuardState LoadGuard(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory)) return new GuardState();
        var path = Path.Combine(directory, GuardFileName);
        try
        {
            // A missing, unreadable or null guard file all yield a state with no reset time, which
            // means no cutoff applies.
            return !File.Exists(path) ? new GuardState() : JsonSerializer.Deserialize<GuardState>(File.ReadAllText(path), JsonOptions) ?? new GuardState();
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            return new GuardState();
        }
    }

    public static void ResetBaseline(string directory, DateTimeOffset nowUtc, string reason)
    {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, GuardFileName);
        var temporary = path + ReskrinV2.Current;
        // Replaces the whole guard state, so only the latest reset time and reason are kept.
        File.WriteAllText(temporary, JsonSerializer.Serialize(new GuardState { BaselineResetAt = nowUtc, ResetReason = reason }, JsonOptions));
        File.Move(temporary, path, overwrite: true);
    }

    public static (string File, BackupContentSummary Summary)? Baseline(string directory)
    {
        var cutoff = LoadGuard(directory).BaselineResetAt;
        foreach (var item in LoadAll(directory))
        {
            if (!item.Summary.IsSound) continue;
            // Sound copies taken before the reset time are ignored. The result is the newest sound
            // copy at or after the reset, or null.
            if (cutoff is { } marked && item.Summary.TakenAt < marked) continue;
            return item;
        }
        return null;
    }

    public static BackupIntegrityStatus Status(string directory)
    {
        // Unlike Baseline, the last sound file reported here ignores the reset time.
        var all = LoadAll(directory);
        var cutoff = LoadGuard(directory).BaselineResetAt;
        var sound = all.FirstOrDefault(x => x.Summary.IsSound);
        var newest = all.FirstOrDefault();
        // With no summaries, newest is the default tuple and its Summary is null, so the pattern
        // fails and suspicious is false. Example: with the reset time at 10:00, an unsound newest
        // copy taken at 09:00 is not flagged, but one taken at 11:00 is.
        var suspicious = newest.Summary is { IsSound: false } && (cutoff is null || newest.Summary.TakenAt > cutoff);
        return new BackupIntegrityStatus(suspicious, suspicious ? newest.File : null, suspicious ? newest.Summary.TakenAt : null,
            suspicious ? newest.Summary.Reasons : [], sound.File, sound.Summary?.TakenAt);
    }

    public static IReadOnlySet<string> ProtectedNames(string directory)
    {
        var protectedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // At most one name is protected: the newest sound copy, whatever the reset time.
        if (Status(directory).LastSoundFile is { } sound) protectedFiles.Add(sound);
        return protectedFiles;
    }

    public static string? Accept(string directory, string by, DateTimeOffset nowUtc)
    {
        var status = Status(directory);
        // Only the copy currently flagged by Status can be accepted. Otherwise the method returns
        // null and writes nothing.
        if (!status.Suspicious || status.SuspiciousFile is not { } file) return null;
        var summary = TryLoad(directory, file);
        if (summary is null) return null;
        summary.AcceptedAt = nowUtc;
        summary.AcceptedBy = by;
        Save(directory, file, summary);
        return file;
    }

    public static void AcceptCopy(string? directory, string file, string by, DateTimeOffset nowUtc)
    {
        // Leaves the summary untouched when it is missing or already accepted, so the first
        // acceptance time and name are kept.
        if (string.IsNullOrWhiteSpace(directory) || TryLoad(directory, file) is not { AcceptedAt: null } summary) return;
        summary.AcceptedAt = nowUtc;
        summary.AcceptedBy = by;
        Save(directory, file, summary);
    }

    public static async Task<BackupContentSummary> MeasureAsync(PosDbContext db, DateTimeOffset nowUtc, CancellationToken ct)
    {
        // IgnoreQueryFilters makes each count include rows that the context's global query filters
        // would otherwise hide.
        var counts = new BackupTableCounts
        {
            Products = await db.Products.IgnoreQueryFilters().LongCountAsync(ct),
            Categories = await db.Categories.IgnoreQueryFilters().LongCountAsync(ct),
            Orders = await db.Orders.IgnoreQueryFilters().LongCountAsync(ct),
            OrderLines = await db.OrderLines.IgnoreQueryFilters().LongCountAsync(ct),
            Payments = await db.Payments.IgnoreQueryFilters().LongCountAsync(ct),
            Customers = await db.Customers.IgnoreQueryFilters().LongCountAsync(ct),
            Users = await db.Users.IgnoreQueryFilters().LongCountAsync(ct),
        };

        // The cast to long? makes the result null on an empty audit table instead of throwing.
        var auditSequence = await db.AuditLogs.AsNoTracking().MaxAsync(x => (long?)x.Sequence, ct);
        long? dataBytes = null;
        // The data file size is SQL Server's; the SQLite stand-in leaves it unknown.
        if (db.Database.IsSqlServer())
        try
        {
            // sys.database_files reports size in 8 KB pages. Type 0 selects row data files, so the
            // sum is multiplied by 8192 to give bytes. A SqlException leaves the value null.
            dataBytes = await db.Database.SqlQueryRaw<long>(
                    """
                    SELECT CAST(SUM(CAST(f.size AS bigint)) * 8192 AS bigint) AS [Value]
                    FROM sys.database_files AS f
                    WHERE f.type = 0
                    """)
                .SingleAsync(ct);
        }
        catch (Microsoft.Data.SqlClient.SqlException)
        {
        }

        return new BackupContentSummary
        {
            TakenAt = nowUtc,
            Database = db.Database.GetDbConnection().Database,
            Counts = counts,
            DataBytes = dataBytes,
            AuditSequence = auditSequence,
        };
    }

    public static async Task<IReadOnlyDictionary<string, long>> CountAppDeletesAsync(PosDbContext db, long afterSequence, CancellationToken ct)
    {
        var types = BackupIntegrityRule.Monitored.Select(x => x.EntityType).ToList();
        // Counts only deletions recorded after the given sequence, and only for monitored entity
        // types, grouped by type. Types with no such deletions get no key in the result.
        var raw = await db.AuditLogs.AsNoTracking()
            .Where(x => x.Sequence > afterSequence && x.Action == AuditAction.Deleted && types.Contains(x.EntityType))
            .GroupBy(x => x.EntityType)
            .Select(g => new { g.Key, Count = g.LongCount() })
            .ToListAsync(ct);
        return raw.ToDictionary(x => x.Key, x => x.Count, StringComparer.Ordinal);
    }

    /// <summary>
    /// A copy that has been accepted is reported to the cloud as not suspicious, even though its
    /// own Suspicious flag stays set.
    /// </summary>
    public static CloudBackupSummaryDto CloudMetadata(BackupContentSummary s)
        => new(s.Schema, s.TakenAt, s.Counts, s.DataBytes,
            Suspicious: s.Suspicious && s.AcceptedAt is null, s.Reasons);

    /// <summary>
    /// Serialized as the guard file. A null BaselineResetAt means no reset has been recorded.
    /// </summary>
    public sealed class GuardState
    {
        public DateTimeOffset? BaselineResetAt { get; set; }

        public string? ResetReason { get; set; }
    }
}
