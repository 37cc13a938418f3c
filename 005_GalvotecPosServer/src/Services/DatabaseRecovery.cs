/*
 * Recreates a missing database from a backup, but only after OnDatabaseReady has recorded that
 * this installation uses that database. RunAsync checks the setting, the database's presence and
 * the stored recovery record, then collects local candidates and at most one candidate from the
 * central backend. It marks the attempt as restoring and, under maintenance mode, tries the
 * candidates in order until one restores. RestoreAsync downloads a cloud copy if needed, decrypts
 * it to a temporary file, installs the keys it carries and hands it to SQL Server, and puts the
 * previous keys back if that fails. Every outcome is written through DatabaseRecoveryStore and
 * shown as a startup notice.
 */
using System.Linq;
using System.Security.Cryptography;
using Galvotec.Pos.Contracts.Backup;
using Galvotec.Pos.Data;
using Galvotec.Pos.Data.Security;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Security;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Server.Services;

/// <summary>
/// Recreates a missing database from the newest usable backup, local or held by the central
/// backend, once this installation has recorded that it works with that database.
///
/// <para>
/// Whether it may be tried at all is decided by <see cref="DatabaseRecoveryStore" />: a previous
/// attempt that left the record blocked is not repeated automatically.
/// </para>
/// </summary>
public sealed class DatabaseRecovery : IDatabaseRecovery
{
    /// <summary>
    /// Source label for candidates from the central backend; local candidates carry "local", and
    /// the final log line compares against this value.
    /// </summary>
    private const string CloudSource = "cloud";

    private readonly DatabaseConnectionInfo connection;
    private readonly string directory;
    private readonly KeyStore keys;
    private readonly BackupKeyRing ring;
    private readonly IRecoverySql sql;
    private readonly ICloudBackupSource? cloud;
    private readonly string? cloudUrl;
    private readonly ServerStartupState? startup;
    private readonly MaintenanceMode? maintenance;
    private readonly DatabaseRecoveryOptions options;
    private readonly TimeProvider time;
    private readonly ILogger logger;
    private readonly Action<IFieldProtector> configureFieldEncryption;

    public DatabaseRecovery(
        DatabaseConnectionInfo connection,
        BackupDirectory directory,
        KeyStore keys,
        BackupKeyRing ring,
        IRecoverySql sql,
        ICloudBackupSource? cloud,
        string? cloudUrl,
        DatabaseRecoveryOptions options,
        TimeProvider time,
        ILogger<DatabaseRecovery> logger,
        ServerStartupState? startup = null,
        MaintenanceMode? maintenance = null,
        Action<IFieldProtector>? configureFieldEncryption = null)
    {
        this.connection = connection;
        this.directory = directory.Path;
        this.keys = keys;
        this.ring = ring;
        this.sql = sql;
        this.cloud = cloud;
        // A blank or whitespace URL becomes null, so LoadFromCloudAsync returns null without
        // contacting the backend.
        this.cloudUrl = string.IsNullOrWhiteSpace(cloudUrl) ? null : cloudUrl;
        this.options = options;
        this.time = time;
        this.logger = logger;
        this.startup = startup;
        this.maintenance = maintenance;
        // Without a delegate, FieldEncryption.Configure receives the protector that Reload builds
        // whenever installed keys change.
        this.configureFieldEncryption = configureFieldEncryption ?? FieldEncryption.Configure;
    }

    private string Database => connection.DatabaseName;

    /// <summary>
    /// Stores this connection's database name and the current time, which is exactly what RunAsync
    /// later requires before it recreates anything. A failed write is only logged, and the startup
    /// notice is cleared either way.
    /// </summary>
    public void OnDatabaseReady()
    {
        try
        {
            DatabaseRecoveryStore.Update(directory, r =>
            {
                r.Database = Database;
                r.SeenAt = time.GetUtcNow();
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning(ex, "database recovery: could not record that the database exists");
        }

        startup?.ClearNotice();
    }

    public async Task<RecoveryOutcome> RunAsync(CancellationToken ct)
    {
        if (!options.Enabled) return RecoveryOutcome.Disabled;

        var presence = await sql.CheckPresenceAsync(ct);
        // Unknown presence and an existing database both end the run without touching the recovery
        // record.
        if (presence == DatabasePresence.Unknown) return RecoveryOutcome.Unknown;
        if (presence == DatabasePresence.Exists) return RecoveryOutcome.DatabaseExists;

        // Only a database this installation has already recorded as its own is recreated.
        var record = DatabaseRecoveryStore.Load(directory);
        // The name comparison ignores case, and a record with no SeenAt also stops here, so a
        // database never reported ready here is never recreated.
        if (record.SeenAt is null || !string.Equals(record.Database, Database, StringComparison.OrdinalIgnoreCase))
        {
            logger.LogWarning("database recovery: the backup record names a different database ({Database}); not restoring automatically",
                Database);
            return RecoveryOutcome.NotSeenBefore;
        }

        // The notice is refreshed from the stored record, and no new attempt is made.
        if (record.Blocked)
        {
            logger.LogWarning("database recovery: database {Database} is missing and the previous attempt at {AttemptAt} found {Reason}; "
                    + "not trying again automatically",
                Database, record.AttemptAt, record.State);
            Notify(record);
            return RecoveryOutcome.AlreadyAttempted;
        }

        var locals = LocalCandidates();
        RecoveryCandidate? cloud = null;
        var cloudListed = false;
        // The central backend is listed at most once per run; here only when the local folder is empty.
        if (locals.Count == 0 && await CloudCandidateAsync() is null)
        {
            logger.LogWarning("database recovery: database {Database} is missing and no backup is available",
                Database);
            return RecoveryOutcome.NoBackup;
        }

        // The same instant stamps both the restoring record and the final outcome, so both
        // describe one attempt.
        var now = time.GetUtcNow();
        // This check runs before the record is marked as restoring. Its detail names the newest
        // local file, or "cloud backup" when there are only cloud copies.
        if (!await sql.CanCreateDatabaseAsync(ct))
        {
            logger.LogError("database recovery: database {Database} is missing but this connection may not create it",
                Database);
            return Record(RecoveryTexts.StateNoPermission, locals.FirstOrDefault()?.LocalPath ?? "cloud backup",
                RecoveryOutcome.NoPermission, now);
        }

        // Written before any candidate is tried. Clearing the acknowledgement means this attempt's
        // outcome needs acknowledging anew.
        DatabaseRecoveryStore.Update(directory, r =>
        {
            r.State = RecoveryTexts.StateRestoring;
            r.AttemptAt = now;
            r.Detail = null;
            r.AcknowledgedAt = null;
            r.AcknowledgedBy = null;
        });
        startup?.SetNotice(RecoveryTexts.NoticeRestoring, RecoveryTexts.NoticeRestoringDetail);

        // Maintenance mode is held for as long as the restore runs.
        var maintenanceEntry = maintenance?.TryEnter("Automatsko vraćanje baze podataka");
        logger.LogWarning("database recovery: database {Database} is missing, restoring", Database);
        var failures = new List<(RecoveryCandidate Candidate, Failure Why, string Detail)>();
        RecoveryCandidate? restored = null;

        try
        {
            // Skips a file name already tried, ignoring case. With locals A, B and a cloud copy
            // also named b, the order A, b, B tries the cloud b and skips the local B.
            var tried = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            await foreach (var candidate in Candidates())
            {
                if (!tried.Add(candidate.FileName)) continue;

                var (why, detail) = await RestoreAsync(candidate, ct);
                // The first success ends the loop, and later candidates are never touched.
                if (why == Failure.None) { restored = candidate; break; }
                failures.Add((candidate, why, detail));
            }
        }
        catch (DatabaseAppearedException)
        {
            // RestoreAsync has already put the previous keys back before rethrowing. Here the
            // state is cleared, so the attempt is not recorded as a failure.
            logger.LogWarning("database recovery: another instance restored database {Database}", Database);
            DatabaseRecoveryStore.Update(directory, r =>
            {
                r.State = null;
                r.Detail = "The database was restored by another instance.";
            });
            startup?.ClearNotice();
            return RecoveryOutcome.DatabaseExists;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation of this run's own token lands here. The state is cleared and the
            // exception propagates to the caller.
            DatabaseRecoveryStore.Update(directory, r =>
            {
                r.State = null;
                r.Detail = RecoveryTexts.DetailRestoreCancelled;
            });
            startup?.ClearNotice();
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception abandons the remaining candidates. The return value, including
            // the record write, is produced before the finally block leaves maintenance mode.
            logger.LogError(ex, "database recovery: the restore failed");
            return Record(RecoveryTexts.StateFailed, Trim(ex.Message), RecoveryOutcome.Failed, now);
        }
        finally
        {
            if (maintenanceEntry is not null)
                maintenance!.Exit(maintenanceEntry);
        }

        if (restored is not null)
        {
            // The success is recorded only after maintenance mode has been released.
            await RecordSuccessAsync(restored, ct);
            return RecoveryOutcome.Restored;
        }

        var keyless = failures.Any(f => f.Why == Failure.PassphraseKeyMissing);
        var failureSummary = string.Join("; ", failures.Select(f => $"{f.Candidate.FileName}: {f.Detail}"));
        logger.LogError("database recovery: no backup of {Database} could be restored: {Detail}", Database, failureSummary);

        // The detail prefers the first RestoreFailed entry, because a default tuple from
        // FirstOrDefault has a null Detail. For example, [KeyMissing "k", RestoreFailed "r",
        // Unreadable "u"] gives "r", while [KeyMissing "k", Unreadable "u"] gives "u".
        var last = failures.LastOrDefault();
        var outcome = failures.Count > 0
            ? failures.FirstOrDefault(f => f.Why == Failure.RestoreFailed).Detail ?? last.Detail
            : RecoveryTexts.DetailNoUsableCandidate;

        // Example: [PassphraseKeyMissing, Unreadable] yields PasswordRequired.
        // [PassphraseKeyMissing, RestoreFailed] yields Failed with the RestoreFailed detail.
        // [KeyMissing] alone yields Failed, because at least one passphrase failure is needed.
        var blockedByChoice = keyless
            && failures.All(f => f.Why is Failure.KeyMissing or Failure.PassphraseKeyMissing or Failure.Unreadable);
        if (blockedByChoice)
            return Record(RecoveryTexts.StatePasswordRequired, RecoveryTexts.DetailPasswordRequired,
                RecoveryOutcome.PasswordRequired, now);

        return Record(RecoveryTexts.StateFailed, Trim(outcome), RecoveryOutcome.Failed, now);

        // Lists the backend at most once per run and caches the candidate, null included, in the
        // enclosing local.
        async Task<RecoveryCandidate?> CloudCandidateAsync()
        {
            if (!cloudListed)
            {
                cloudListed = true;
                cloud = await LoadFromCloudAsync(ct);
            }

            return cloud;
        }

        // The newest local copy first, then the newest cloud copy, then the remaining local ones.
        async IAsyncEnumerable<RecoveryCandidate> Candidates()
        {
            // With locals A (newest), B, C and a cloud copy X, the order is A, X, B, C. The
            // backend is only listed once the loop asks for a second candidate.
            if (locals.Count > 0)
                yield return locals[0];

            var fromCloud = await CloudCandidateAsync();
            if (fromCloud is not null)
                yield return fromCloud;

            foreach (var candidate in locals.Skip(1))
                yield return candidate;
        }
    }

    /// <summary>
    /// Overwrites state, attempt time and detail, and clears the acknowledgement. It then shows a
    /// notice built from the record as Update returns it.
    /// </summary>
    private RecoveryOutcome Record(string state, string? detail, RecoveryOutcome outcome, DateTimeOffset at)
    {
        var record = DatabaseRecoveryStore.Update(directory, r =>
        {
            r.State = state;
            r.AttemptAt = at;
            r.Detail = detail;
            r.AcknowledgedAt = null;
            r.AcknowledgedBy = null;
        });
        Notify(record);
        return outcome;
    }

    private void Notify(DatabaseRecoveryRecord record)
    {
        var (title, message) = RecoveryTexts.StartupNotice(record);
        startup?.SetNotice(title, message);
    }

    /// <summary>
    /// Caps stored details at 200 characters; a 350-character message keeps its first 200.
    /// </summary>
    private static string Trim(string detail) =>
        detail.Length > 200 ? detail[..200] : detail;

    // ------------------------------------------------------------------
    // Candidates
    // ------------------------------------------------------------------

    private sealed record RecoveryCandidate(
        string Source,
        string FileName,
        BackupKeyKind Key,
        DateTimeOffset BackupAt,
        string? LocalPath,
        CloudBackupListItem? Cloud);

    /// <summary>
    /// Whatever is sitting in the local folder with a name that decodes, newest first.
    /// </summary>
    private List<RecoveryCandidate> LocalCandidates()
    {
        // A missing folder gives no local candidates, and RunAsync then falls back to the central
        // backend.
        if (!Directory.Exists(directory)) return [];

        var found = new List<RecoveryCandidate>();
        foreach (var file in new DirectoryInfo(directory).EnumerateFiles(BackupManager.FilePattern))
        {
            var parsed = BackupManager.ParseName(file.Name);
            if (parsed is null) continue;
            // Emergency backups are never restore candidates, locally or from the backend.
            if (parsed.Value.Kind == BackupKind.Emergency) continue;
            // A backup with no key cannot be decrypted, so there is nothing to restore from it.
            if (parsed.Value.Key == (BackupKeyKind)0) continue;

            // When the guard holds nothing for the file, the file is still used, and its time
            // comes from the name.
            var content = BackupGuard.TryLoad(directory, file.Name);
            // A file the guard found unsound is not used.
            if (content is not null && !content.IsSound) continue;

            var database = content?.Database;
            // A backup whose guard entry names another database is skipped; one with no recorded
            // database is kept.
            if (database is not null && !string.Equals(database, Database, StringComparison.OrdinalIgnoreCase))
                continue;

            // Prefers the guard's TakenAt. Otherwise the name's timestamp is read as the server's
            // local time.
            found.Add(new RecoveryCandidate("local", file.Name, parsed.Value.Key, content?.TakenAt ?? ServerTime(parsed.Value.Timestamp),
                LocalPath: file.FullName, Cloud: null));
        }

        // Newest first, with ties broken by file name descending. Math.Max keeps at least one
        // file, so a MaxLocalCandidates of 0 still yields the newest.
        return found
            .OrderByDescending(c => c.BackupAt)
            .ThenByDescending(c => c.FileName, StringComparer.OrdinalIgnoreCase)
            .Take(Math.Max(1, options.MaxLocalCandidates))
            .ToList();
    }

    /// <summary>
    /// Reads a clock value as the server zone's local time. With an offset of +01:00, 12:00 becomes
    /// 12:00+01:00, which is 11:00 UTC. Using the Unspecified kind keeps the DateTimeOffset
    /// constructor from rejecting an offset that does not match a Local or Utc kind.
    /// </summary>
    private DateTimeOffset ServerTime(DateTime value) =>
        new(DateTime.SpecifyKind(value, DateTimeKind.Unspecified),
            time.LocalTimeZone.GetUtcOffset(value));

    /// <summary>
    /// The client's creation time keeps its clock reading but drops its own offset, being
    /// reinterpreted in the server zone. Without it, the backend's completion time is used.
    /// </summary>
    private DateTimeOffset CloudBackupAt(CloudBackupListItem item) =>
        item.ClientCreatedAt is { } created ? ServerTime(created.DateTime) : item.CompletedAt;

    /// <summary>
    /// The newest usable entry the central backend holds, or null when it is not configured, this
    /// terminal is not paired, or the catalogue cannot be listed.
    /// </summary>
    private async Task<RecoveryCandidate?> LoadFromCloudAsync(CancellationToken ct)
    {
        // Both the source and a non-blank URL are required; otherwise no cloud candidate exists at
        // all.
        if (cloud is null || cloudUrl is null)
            return null;

        if (!cloud.IsPaired)
        {
            logger.LogInformation(
                "database recovery: no backup here and this terminal is not paired, so the central backend is not asked");
            return null;
        }

        CloudBackupListing listing;
        try
        {
            // A TaskCanceledException not caused by ct, such as a timeout, counts as an
            // unavailable catalogue. Cancellation of ct itself propagates.
            listing = await cloud.ListAsync(cloudUrl, ct);
        }
        catch (Exception ex) when (ex is CloudBackupUploadException or HttpRequestException
                                       or InvalidOperationException or IOException
                                   || ex is TaskCanceledException && !ct.IsCancellationRequested)
        {
            logger.LogWarning("database recovery: could not ask the central backend for the backup catalogue ({Reason}); "
                    + "treating it as if there were none",
                ex.Message);
            return null;
        }

        // Applies the same name rules as the local folder, where an unparseable name fails the
        // pattern. It then returns only the newest remaining entry, or null if none is left.
        return listing.Backups
            .Select(b => new { Item = b, Parsed = BackupManager.ParseName(b.FileName) })
            .Where(x => x.Parsed is { Kind: not BackupKind.Emergency, Key: not (BackupKeyKind)0 })
            // A copy the server flagged as suspicious is taken only once it has been accepted here.
            .Where(x => x.Item.Suspicious != true
                        || BackupGuard.TryLoad(directory, x.Item.FileName)?.AcceptedAt is not null)
            .OrderByDescending(x => CloudBackupAt(x.Item))
            .Select(x => new RecoveryCandidate(CloudSource, x.Item.FileName, x.Parsed!.Value.Key,
                CloudBackupAt(x.Item), LocalPath: null, Cloud: x.Item))
            .FirstOrDefault();
    }

    // ------------------------------------------------------------------
    // Restore
    // ------------------------------------------------------------------

    private enum Failure
    {
        /// <summary>
        /// None marks success. The other values decide RunAsync's outcome: KeyMissing,
        /// PassphraseKeyMissing and Unreadable can add up to PasswordRequired, while a
        /// RestoreFailed detail is preferred in the stored message.
        /// </summary>
        None,
        /// <summary>The sealed keys here do not open this backup. Another file may still restore.</summary>
        KeyMissing,
        /// <summary>Encrypted under a passphrase that none of this installation's keys were sealed from.</summary>
        PassphraseKeyMissing,
        /// <summary>
        /// The backup could not be downloaded or read from disk.
        /// </summary>
        Unreadable,
        /// <summary>
        /// SQL Server reported that the backup holds another database; the previous keys are put
        /// back.
        /// </summary>
        WrongDatabase,
        /// <summary>
        /// Any other restore error, logged with its exception.
        /// </summary>
        RestoreFailed,
    }

    /// <summary>
    /// Restores one backup: fetches it if it is held by the central backend, decrypts it next to
    /// the backups, installs the keys it carries and hands it to SQL Server. The previous keys are
    /// put back when the restore does not succeed.
    /// </summary>
    private async Task<(Failure Why, string Detail)> RestoreAsync(RecoveryCandidate candidate, CancellationToken ct)
    {
        // A fresh name for every attempt, so decrypted copies from different candidates never
        // collide.
        var plain = Path.Combine(directory, $"~restore_{Guid.NewGuid():N}.sql");
        try
        {
            string path;
            try
            {
                // Non-local candidates only come from LoadFromCloudAsync, which requires both
                // cloud and cloudUrl, so neither is null here.
                path = candidate.LocalPath ?? await cloud!.DownloadAsync(cloudUrl!, candidate.Cloud!, directory, ct);
            }
            catch (Exception ex) when (ex is CloudBackupUploadException or HttpRequestException
                                           or InvalidOperationException or IOException
                                       || ex is TaskCanceledException && !ct.IsCancellationRequested)
            {
                return (Failure.Unreadable, $"The backup could not be downloaded: {ex.Message}");
            }

            IReadOnlyDictionary<string, byte[]> adopted;
            try
            {
                // Decryption failures become a Failure value, so the next candidate can still be
                // tried instead of ending the run.
                adopted = await DecryptAsync(path, plain, candidate.Key, ct);
            }
            catch (BackupKeyNotFoundException)
            {
                // A missing key for a passphrase backup becomes PassphraseKeyMissing, which is
                // what makes RunAsync report PasswordRequired.
                return candidate.Key == BackupKeyKind.Passphrase
                    ? (Failure.PassphraseKeyMissing, RecoveryTexts.DetailPassphraseKeyMissing)
                    : (Failure.KeyMissing, RecoveryTexts.DetailKeyMissing);
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                // A cryptographic error counts as KeyMissing even for passphrase backups, so on
                // its own it never triggers PasswordRequired.
                return (Failure.KeyMissing, RecoveryTexts.DetailBackupUnavailable);
            }
            catch (IOException ex)
            {
                return (Failure.Unreadable, $"{RecoveryTexts.DetailBackupUnreadablePrefix}{ex.Message}");
            }

            // Kept aside so the keys can be put back if the restore does not succeed.
            var replaced = KeysOnDisk();

            try
            {
                if (adopted is not null)
                    InstallKeys(adopted);

                // The keys are installed before this call, so the restore runs with the keys
                // carried by this backup.
                await sql.RestoreNewAsync(plain, ct);
                return (Failure.None, RecoveryTexts.DetailRestoreComplete);
            }
            catch (DatabaseAppearedException)
            {
                // The keys go back before the exception reaches RunAsync, which treats it as
                // another instance having restored.
                RestoreKeys(replaced);
                throw;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // A shutdown during the restore puts the previous keys back as well.
                RestoreKeys(replaced);
                throw;
            }
            catch (WrongBackupDatabaseException ex)
            {
                RestoreKeys(replaced);
                return (Failure.WrongDatabase, $"{RecoveryTexts.WrongDatabasePrefix}{ex.BackupDatabase}{RecoveryTexts.WrongDatabaseSuffix}");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "database recovery: restoring {Backup} failed", candidate.FileName);
                RestoreKeys(replaced);
                // A FieldKeyMismatchException is given a fixed detail; any other error keeps its
                // own message.
                return (Failure.RestoreFailed, ex is FieldKeyMismatchException ? RecoveryTexts.DetailBackupNotForThisInstallation : ex.Message);
            }
        }
        finally
        {
            // The decrypted copy is removed after every attempt.
            try { if (File.Exists(plain)) File.Delete(plain); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Streams the backup through the splitter into the temporary file and returns the keys it
    /// carried.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, byte[]>> DecryptAsync(
        string source, string plain, BackupKeyKind kind, CancellationToken ct)
    {
        await using var input = File.OpenRead(source);
        await using var output = File.Create(plain);

        var splitter = new BackupKeyBundle.Splitter(output);
        if (kind == BackupKeyKind.Machine)
        {
            // A machine-keyed backup needs the local write key, passed as Base64. Without it,
            // BackupKeyNotFoundException is thrown and RestoreAsync maps it to KeyMissing.
            var key = keys.TryRead(BackupCrypto.WriteKeyName)
                      ?? throw new BackupKeyNotFoundException();
            await BackupCrypto.DecryptAsync(input, splitter, Convert.ToBase64String(key), ct);
        }
        else if (kind == BackupKeyKind.Passphrase)
        {
            // A passphrase backup asks the key ring for its master key through ring.Find.
            await BackupCrypto.DecryptWithMasterKeyAsync(input, splitter, ring.Find, ct);
        }
        else
        {
            // Any other key kind cannot be opened, and RestoreAsync reports it as KeyMissing.
            throw new BackupKeyNotFoundException();
        }

        // Complete runs before the await using declarations dispose the output, so the keys are
        // final before the file is closed.
        splitter.Complete();
        return splitter.Keys;
    }

    /// <summary>
    /// A snapshot of every known key name that currently has a value; names with no stored key are
    /// left out.
    /// </summary>
    private Dictionary<string, byte[]> KeysOnDisk() =>
        BackupKeyBundle.KeyNames
            .Select(n => (Name: n, Value: keys.TryRead(n)))
            .Where(x => x.Value is not null)
            .ToDictionary(x => x.Name, x => x.Value!, StringComparer.Ordinal);

    /// <summary>
    /// Writes only keys whose value differs from what is stored, then reloads field encryption once
    /// if anything changed.
    /// </summary>
    private void InstallKeys(IReadOnlyDictionary<string, byte[]> adopted)
    {
        var changed = false;
        foreach (var (name, value) in adopted)
        {
            var current = keys.TryRead(name);
            // Equal values are skipped, so installing keys identical to the current ones causes no
            // reload.
            if (current is not null && CryptographicOperations.FixedTimeEquals(current, value))
                continue;

            keys.Install(name, value);
            changed = true;
        }

        if (changed)
            Reload();
    }

    /// <summary>
    /// Writes back every key from the snapshot that now differs, then reloads field encryption once
    /// if anything changed.
    /// </summary>
    private void RestoreKeys(IReadOnlyDictionary<string, byte[]> replaced)
    {
        var changed = false;
        foreach (var (name, value) in replaced)
        {
            var current = keys.TryRead(name);
            if (current is not null && CryptographicOperations.FixedTimeEquals(current, value))
                continue;

            keys.Install(name, value);
            changed = true;
        }

        if (changed)
            Reload();
    }

    private void Reload()
    {
        // Builds the field protector from the field key and the search key, each created with 32
        // bytes if absent, and hands it to the configured delegate.
        configureFieldEncryption(new AesGcmFieldProtector(keys.GetOrCreate(KeyStore.FieldKeyName, 32), keys.GetOrCreate(KeyStore.FieldSearchKeyName, 32)));
    }

    /// <summary>
    /// Records the success, resets the guard baseline and writes an audit row. Each step tolerates
    /// its own listed failures, so one failing does not skip the others.
    /// </summary>
    private async Task RecordSuccessAsync(RecoveryCandidate candidate, CancellationToken ct)
    {
        var now = time.GetUtcNow();
        try
        {
            DatabaseRecoveryStore.Update(directory, r =>
            {
                r.State = RecoveryTexts.StateRestored;
                r.Detail = null;
                r.Source = candidate.Source;
                r.SourceFile = candidate.FileName;
                r.SourceAt = candidate.BackupAt;
                r.RestoredAt = now;
                r.AcknowledgedAt = null;
                r.AcknowledgedBy = null;
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogError(ex, "database recovery: the restore worked but the outcome could not be recorded; "
                                + "the next start will repeat it once, which is harmless");
        }

        try
        {
            // Resets the guard's baseline to the restore time, with the source file named in its
            // note.
            BackupGuard.ResetBaseline(directory, now, $"Restored from {candidate.FileName}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning(ex, "database recovery: the restore is complete but the guard baseline was not reset");
        }

        try
        {
            // The cancellation token is passed to the audit write; a cancellation here is not
            // among the caught exceptions and propagates.
            await sql.WriteAuditAsync(RecoveryTexts.AuditAction, candidate.FileName, new
            {
                candidate.Source,
                candidate.BackupAt,
                Database,
            }, ct);
        }
        // The restore itself has already succeeded; a missing audit row does not fail it, and the
        // structured log is the fallback.
        catch (Exception ex) when (ex is Microsoft.Data.SqlClient.SqlException
                                      or Microsoft.EntityFrameworkCore.DbUpdateException
                                      or InvalidOperationException)
        {
            logger.LogWarning(ex, "database recovery: the restore succeeded but could not be recorded in the server audit log");
        }

        // The notice is cleared only after all three recording steps have been attempted.
        startup?.ClearNotice();
        logger.LogWarning("database recovery: database {Database} restored from {Source} {File}, backup of {BackupAt}",
            Database, candidate.Source == CloudSource ? "cloud" : "local", candidate.FileName, candidate.BackupAt);
    }
}
