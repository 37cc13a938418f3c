using System.Security.Cryptography;
using System.Text.Json;
using Galvotec.Pos.Contracts.CustomerDisplay;
using Galvotec.Pos.Core.CustomerDisplay;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Services;

/// <summary>
/// Load / save the customer-display payload from <c>mny_customer_display_*</c> tables.
/// Replaces the legacy <c>config.json + customer-display/&lt;Id&gt;_&lt;File&gt;</c> shape.
/// The media directory itself stays on disk — it's image/video assets, not structured data.
/// </summary>
public static class CustomerDisplayStore
{
    public const string Folder = "customer-display";
    public const string LegacyConfigFile = "config.json";
    public const string MigratedSuffix = ".migrated";

    /// <summary>Where image/video bytes live. Independent of the JSON file.</summary>
    public static string MediaDirectory(string dataDirectory) =>
        Path.Combine(dataDirectory, "customer-display");

    /// <summary>
    /// Read media rows + display seconds from the DB. Slide order is
    /// <c>SortOrder ASC, CreatedAt ASC</c>. When <paramref name="track"/> is false the
    /// query uses <see cref="EntityFrameworkQueryableExtensions.AsNoTracking{TEntity}(IQueryable{TEntity})"/> —
    /// safe for read-only snapshots like <c>GetSnapshot</c>.
    /// </summary>
    public static async Task<(List<CustomerDisplayMedia> Media, int ImageSeconds)> LoadAsync(
        PosDbContext db, string dataDirectory, bool track, CancellationToken ct)
    {
        // Every load first drains any leftover legacy file, so callers always read the migrated
        // state.
        await EnsureImportedAsync(db, dataDirectory, ct);

        // Optional AsNoTracking — avoids the change-tracker overhead for snapshot reads
        // where the caller never SaveChanges's the result.
        IQueryable<CustomerDisplayMedia> mediaQuery = track
            ? db.CustomerDisplayMedia
            : db.CustomerDisplayMedia.AsNoTracking();

        var rows = await mediaQuery.ToListAsync(ct);
        // Ordering is done in memory after the fetch: SortOrder first, then CreatedAt to break
        // ties. Ties are common, for example the -1 shared by imported videos.
        var media = rows.OrderBy(m => m.SortOrder).ThenBy(m => m.CreatedAt).ToList();

        var seconds = await db.CustomerDisplayConfigs
            .AsNoTracking()
            .Select(c => (int?)c.ImageSeconds)
            .FirstOrDefaultAsync(ct);

        // With no config row, 8 seconds is reported, which matches the default GetOrAddConfigAsync
        // creates.
        return (media, seconds ?? 8);
    }

    /// <summary>Get-or-create the singleton config row. Caller is responsible for SaveChanges.</summary>
    public static async Task<CustomerDisplayConfig> GetOrAddConfigAsync(PosDbContext db, CancellationToken ct)
    {
        var cfg = await db.CustomerDisplayConfigs.FirstOrDefaultAsync(ct);
        if (cfg is null)
        {
            // The row is only added to the context here. It is not persisted until the caller
            // saves.
            cfg = new CustomerDisplayConfig(8);
            db.CustomerDisplayConfigs.Add(cfg);
        }
        return cfg;
    }

    public static string Sha256Hex(byte[] bytes) =>
        Convert.ToHexString(SHA256.HashData(bytes));

    // Serialise the legacy-import critical section. Without this guard, two concurrent
    // requests could each see the JSON file present and each attempt the dedup +
    // Move(.migrated) dance, with duplicate CustomerDisplayMedia rows and a race on
    // File.Move. The gate is cheap — the file only exists during the one-time migration
    // window after an upgrade.
    private static readonly SemaphoreSlim _importGate = new(1, 1);

    /// <summary>
    /// If a leftover <c>config.json</c> exists, import every media entry whose id is not yet in
    /// the DB as a <see cref="CustomerDisplayMedia"/> row, add a <see cref="CustomerDisplayConfig"/>
    /// row with the seconds when none exists, save, and move the JSON file to <c>.migrated</c>.
    ///
    /// Idempotent + safe across concurrent requests via <see cref="_importGate"/>.
    /// </summary>
    public static async Task<int> EnsureImportedAsync(
        PosDbContext db, string dataDirectory, CancellationToken ct)
    {
        var configPath = Path.Combine(MediaDirectory(dataDirectory), LegacyConfigFile);
        if (!File.Exists(configPath)) return 0;   // nothing to import — fast path, no lock

        // Honours cancellation while waiting. Release happens only in the finally block once the
        // gate has been entered.
        await _importGate.WaitAsync(ct);
        try
        {
            // Re-check under the lock: another request may have just finished the import
            // while we were waiting (file got renamed to .migrated by them).
            if (!File.Exists(configPath)) return 0;

            StoredConfig? cfg;
            await using (var fs = File.OpenRead(configPath))
            {
                try { cfg = await JsonSerializer.DeserializeAsync<StoredConfig>(fs, cancellationToken: ct); }
                catch (JsonException) { cfg = null; }
            }

            var imported = 0;
            // Unreadable or malformed JSON leaves cfg null. Nothing is imported, but the file is
            // still renamed below, so a broken legacy file is retired and never retried.
            if (cfg is not null)
            {
                // Skip files that already match a row we just wrote — idempotent against a
                // re-run after a partial migration.
                var existingIds = await db.CustomerDisplayMedia.Select(m => m.Id).ToListAsync(ct);
                var seen = existingIds.ToHashSet();
                var sortBase = 0;

                var mediaSrcDir = MediaDirectory(dataDirectory);
                var now = DateTimeOffset.UtcNow;
                foreach (var m in cfg.Media ?? new List<StoredMedia>())
                {
                    var isVideo = m.Kind == CustomerDisplayMediaKind.Video;
                    // Position is taken before the duplicate check, so each image keeps its place
                    // in the legacy list even when earlier entries were already imported. Videos
                    // all get -1 and so sort ahead of every image.
                    var ord = isVideo ? -1 : sortBase++;
                    if (seen.Contains(m.Id)) continue;

                    // Strip any path components from the legacy StoredName before writing to
                    // the BLOB — defends against a hand-edited config.json with "..\..\..\evil"
                    // weaponising the read path later. Length-capped to fit column.
                    var legacyStored = m.StoredName ?? string.Empty;
                    var safeStored = Path.GetFileName(legacyStored);
                    // Entries with an empty or over-80-character stored name, or with no file name
                    // or content type, are skipped without an error and are not counted.
                    if (safeStored.Length is > 80 or 0 ||
                        string.IsNullOrWhiteSpace(m.FileName) || string.IsNullOrWhiteSpace(m.ContentType))
                        continue;

                    string? sha = null;
                    // Build absolute path only after Path.GetFileName — never trust the legacy
                    // StoredName for re-rooting. The check above already rejected anything
                    // longer than 80 chars.
                    var full = Path.Combine(mediaSrcDir, safeStored);
                    try
                    {
                        // A missing or unreadable file still gets a row, with a null hash. The
                        // import never fails because of absent media.
                        if (File.Exists(full)) sha = Sha256Hex(await File.ReadAllBytesAsync(full, ct));
                    }
                    catch (IOException) { /* unreadable — leave hash null */ }
                    catch (UnauthorizedAccessException) { /* unreadable — leave hash null */ }

                    db.CustomerDisplayMedia.Add(new CustomerDisplayMedia(
                        m.Id, (int)m.Kind,
                        m.FileName.Length > 80 ? m.FileName[..80] : m.FileName,
                        m.ContentType, m.SizeBytes, safeStored, sha, ord, now));
                    imported++;
                }

                if (!await db.CustomerDisplayConfigs.AnyAsync(ct))
                    db.CustomerDisplayConfigs.Add(new CustomerDisplayConfig(
                        Math.Clamp(cfg.ImageSeconds <= 0 ? 8 : cfg.ImageSeconds, 3, 120)));

                // The audit entry is written even when nothing was imported. It is saved in the
                // same SaveChanges call as the rows, so it commits or fails with them.
                db.AddSecurityEvent("system:migrate", "CustomerDisplay.LegacyImported",
                    PosSecurityEventTypes.Modified,
                    new { imported });
                // If this save throws, the rename below is never reached, and the next call
                // retries the whole import.
                await db.SaveChangesAsync(ct);
            }

            // Rename so a stale JSON can't overwrite anything afterwards.
            try { File.Move(configPath, configPath + MigratedSuffix, overwrite: true); }
            catch (IOException) { /* leaving it in place is harmless — DB is the truth from now on */ }

            // Returns the number of rows added in this call. It is 0 when the file was absent,
            // unparsable, or every id already existed.
            return imported;
        }
        finally
        {
            _importGate.Release();
        }
    }

    /// <summary>One media entry of the legacy <c>config.json</c>.</summary>
    private sealed record StoredMedia(
        Guid Id,
        CustomerDisplayMediaKind Kind,
        string FileName,
        string ContentType,
        long SizeBytes,
        string? StoredName);

    /// <summary>Root of the legacy <c>config.json</c>.</summary>
    private sealed record StoredConfig(List<StoredMedia>? Media, int ImageSeconds);
}
