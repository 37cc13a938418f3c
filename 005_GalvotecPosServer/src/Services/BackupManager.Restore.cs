/*
 * Restores the database, and when a files service is present also a matching files archive, from a
 * named backup file, letting only one restore run at a time. The request is checked first: it must
 * be confirmed, name a bare file that parses and exists in the backup or external directory, and
 * carry a password for passphrase backups. The backup is decrypted to a temporary file before a
 * pre-restore safety backup is taken and maintenance mode is entered. The database is then
 * replaced, keys installed and state reloaded, and some failures roll back to the safety backup.
 * The outer finally releases the gate and removes the temporary files.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Galvotec.Pos.Contracts.Backup;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Localization;
using LK = Galvotec.Pos.Server.Localization.ServerText.BackupKeys;
using LL = Galvotec.Pos.Server.Localization.ServerText.BackupLog;
using LM = Galvotec.Pos.Server.Localization.ServerText.BackupMsg;
using Galvotec.Pos.Server.Security;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Server.Services;

public sealed partial class BackupManager
{
    /// <summary>
    /// Vraća bazu iz backup fajla: pre zamene pravi sigurnosnu kopiju, a pri neuspehu vraća prethodno stanje.
    /// </summary>
    public async Task<RestoreBackupResultDto> RestoreAsync(RestoreBackupRequest request, string userName,
                                                           CancellationToken ct = default)
    {
        // Restore overwrites the live database, so it runs only after explicit confirmation.
        if (!request.Confirm)
            throw new DomainException(LM.ConfirmRequired());

        // GetFileName strips any directory part, so a name like "sub/x.bak" becomes "x.bak", no
        // longer equals the input, and is refused. Names that fail to parse are reported as not
        // found as well.
        var name = Path.GetFileName(request.FileName);
        if (name != request.FileName || ParseName(name) is not { } parsed)
            throw new NotFoundException(LM.BackupNotFound(), request.FileName);
        var (_, keyKind, timestamp) = parsed;

        var settings = await LoadSettingsAsync(ct);
        // The local directory is searched before the external one, a null external directory is
        // skipped, and the first existing copy is used.
        var sourcePath = new[] { directory, settings.ExternalDirectory }
                             .Where(d => d != null)
                             .Select(d => Path.Combine(d!, name))
                             .FirstOrDefault(File.Exists)
                         ?? throw new NotFoundException(LM.BackupNotFound(), name);

        // Passphrase backups cannot be decrypted without a non-empty password, so this fails
        // before the gate is taken.
        if (keyKind == BackupKeyKind.Passphrase && request.Password is not { Length: > 0 })
            throw new DomainException(LM.RestoreFailed(), LM.PasswordRequired());

        Directory.CreateDirectory(directory);
        // The gate is held in a local so that the same instance is released in the outer finally.
        var gate = Gate;
        // The wait is bounded by RestoreGateWait; on timeout the caller gets a busy error instead
        // of queuing.
        if (!await gate.WaitAsync(RestoreGateWait, ct))
            throw new DomainException(LM.RestoreBusy());
        if (maintenance.Active)
        {
            // This path runs before the try block, so its finally cannot release the gate here.
            gate.Release();
            throw new MaintenanceException(maintenance.Kind, maintenance.Version);
        }

        // New GUIDs give each restore its own temporary names inside the backup directory.
        var dbTemp = Path.Combine(directory,
            $"{LK.DbTempPrefix()}{Guid.NewGuid().ToString(LK.GuidFormat())}{LK.DbTempSuffix()}");
        var filesTemp = Path.Combine(directory,
            $"{LK.FilesTempPrefix()}{Guid.NewGuid().ToString(LK.GuidFormat())}{LK.FilesTempSuffix()}");
        var filesRestored = false;
        string? filesNote = null;
        var fileCount = 0;
        try
        {
            // A null value means the backup carried no field keys, and the mismatch message below
            // depends on that.
            IReadOnlyDictionary<string, byte[]>? fieldKeys;
            try
            {
                // Each decryption failure becomes a DomainException with a specific reason, and
                // the IO message is cut to 200 characters.
                fieldKeys = await DecryptingAsync(sourcePath, true, dbTemp, request.Password, keyKind, ct);
            }
            catch (BackupKeyNotFoundException)
            {
                throw new DomainException(LM.RestoreFailed(), LM.KeyNotFound());
            }
            catch (CryptographicException)
            {
                throw new DomainException(LM.RestoreFailed(), LM.WrongPasswordOrCorrupt());
            }
            catch (Exception ex) when (ex is JsonException or InvalidDataException)
            {
                throw new DomainException(LM.RestoreFailed(), LM.CorruptBackup());
            }
            catch (IOException ex)
            {
                throw new DomainException(LM.RestoreFailed(),
                    ex.Message.Length > 200 ? ex.Message.Substring(0, 200) : ex.Message);
            }

            // The files archive is handled only when a files service exists. Failing to find or
            // decrypt it is not fatal and only sets a note.
            if (files != null)
            {
                // Candidates come from both directories and are deduplicated by name, ignoring
                // case; the local entry comes first and is the one kept.
                var candidates = BackupFilesService.Scan(directory)
                    .Select(a => (Path: a.Item1.FullName, Name: a.Item1.Name, KeyKind: a.Item3, Timestamp: a.Item4))
                    .Concat(BackupFilesService.Scan(settings.ExternalDirectory)
                        .Select(a => (Path: a.Item1.FullName, Name: a.Item1.Name, KeyKind: a.Item3, Timestamp: a.Item4)))
                    .DistinctBy(a => a.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // A null result means no archive belongs to this backup's name and timestamp.
                var match = BackupFilesService.Resolve(name, timestamp, candidates.Select(a => (a.Name, a.Timestamp)));
                if (match == null)
                {
                    filesNote = LM.FilesArchiveMissing();
                }
                else
                {
                    var archive = candidates.First(a => a.Name == match);
                    try
                    {
                        // A decryption failure here is logged and noted, and the database restore
                        // still continues.
                        await DecryptToFileAsync(archive.Path, filesTemp, request.Password, archive.KeyKind, ct);
                        filesRestored = true;
                    }
                    catch (Exception ex) when (ex is CryptographicException or IOException)
                    {
                        logger.LogWarning(ex, LL.FilesDecryptFailed(), match);
                        filesNote = LM.FilesDecryptFailed();
                    }
                }
            }

            // This is checked before the audit event and safety backup are written, so an
            // unavailable admin leaves no side effects.
            if (await databaseAdmin.ResolveAsync(ct) == DatabaseAdminMode.Unavailable)
                throw new DomainException(LM.RestoreFailed(), LM.AdminUnavailable());

            db.AddSecurityEvent(LK.RestoreStarted(), LK.BackupCategory(), name, null);
            await db.SaveChangesAsync(ct);

            // The safety backup is taken before maintenance begins. Its file name is the target
            // for every rollback below.
            var safety = await CreateAsync(BackupKind.PreRestore, null, ct);
            // The current keys are captured so that a rollback can put them back together with the
            // old database.
            var previousKeys = SnapshotKeys();
            // The entry token is passed to Exit in the finally. A null token aborts before
            // anything is replaced.
            var entry = maintenance.TryEnter(LK.RestoreReasonPrefix() + name)
                        ?? throw new MaintenanceException(maintenance.Kind, maintenance.Version);
            try
            {
                // Connected hubs are cut off before the database underneath them is swapped.
                hubs.AbortAll();
                try
                {
                    await databaseAdmin.RestoreReplaceAsync(dbTemp, ct);
                    if (fieldKeys != null)
                        InstallKeys(fieldKeys);
                    await ReloadAfterRestoreAsync(ct);
                }
                catch (FieldKeyMismatchException)
                {
                    logger.LogError(LL.FieldKeyMismatch());
                    // A key mismatch rolls back to the safety backup and the previous keys,
                    // whether or not keys were installed.
                    await RollbackAsync(safety.FileName, previousKeys, ct);
                    throw new DomainException(LM.RestoreFailed(),
                        fieldKeys == null ? LM.FieldKeyMismatchNoKeys() : LM.FieldKeyMismatch());
                }
                catch (RestoreSpaceException ex)
                {
                    // A space failure is reported without a rollback.
                    logger.LogError(LL.RestoreSpace(), name, ex.Message);
                    throw new DomainException(LM.RestoreFailed(), ex.Message);
                }
                catch (UnsafeBackupException ex)
                {
                    logger.LogError(LL.UnsafeBackup(), name, string.Join(LM.Separator(), ex.Findings));
                    // A rollback happens only if the database was already replaced. The returned
                    // message lists at most three findings, while the log gets all of them.
                    if (ex.DatabaseReplaced)
                        await RollbackAsync(safety.FileName, previousKeys, ct);
                    throw new DomainException(LM.RestoreFailed(),
                        (ex.DatabaseReplaced ? LM.UnsafeRolledBack() : LM.UnsafeRejected())
                        + string.Join(LM.Separator(), ex.Findings.Take(3)));
                }
                catch (DatabaseAdminException ex)
                {
                    logger.LogError(ex, LL.RestoreAdminFailed());
                    // The admin error text is cut to 300 characters.
                    throw new DomainException(LM.RestoreFailed(),
                        ex.Message.Length > 300 ? ex.Message.Substring(0, 300) : ex.Message);
                }
                catch (SqlException ex)
                {
                    logger.LogError(ex, LL.RestoreSqlFailed());
                    // Only the SQL error number is returned to the caller; the full exception goes
                    // to the log.
                    throw new DomainException(LM.RestoreFailed(),
                        $"{LM.SqlErrorPrefix()}{ex.Number}{LM.SqlErrorSuffix()}");
                }

                // Files are applied only after the database restore succeeded, while maintenance
                // is still active.
                if (filesRestored)
                {
                    try
                    {
                        var applied = files!.Apply(filesTemp);
                        fileCount = applied.FileCount;
                        // For example, 12 files with 2 warnings give "12", the warnings text, and
                        // both warnings joined by the separator.
                        filesNote = applied.Warnings.Count != 0
                            ? $"{applied.FileCount}{LM.FilesRestoredWithWarnings()}{string.Join(LM.Separator(), applied.Warnings.Take(3))}"
                            : $"{applied.FileCount}{LM.FilesRestored()}";
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
                    {
                        logger.LogWarning(ex, LL.FilesApplyFailed());
                        // An apply failure only changes the note; the database restore stands.
                        filesNote = LM.FilesApplyFailedPrefix() + ex.Message + LM.FilesApplyFailedSuffix();
                    }
                }
            }
            finally
            {
                // Maintenance mode ends whether or not the restore succeeded.
                maintenance.Exit(entry);
            }

            var password = request.Password;
            // When no passphrase key is loaded, the supplied password is combined with the salt
            // and iteration count stored in the backup to unlock the key ring. The pattern matches
            // only when those parameters can be read.
            if (password is { Length: > 0 } && keyKind == BackupKeyKind.Passphrase && !keyRing.HasPassphrase
                && await BackupCrypto.ReadMasterKeyParamsAsync(sourcePath, ct) is (var salt, var iterations))
            {
                keyRing.Set(BackupCrypto.DeriveMasterKey(password, salt, iterations), time.GetUtcNow());
                logger.LogInformation(LL.MasterKeyUnlocked());
            }

            using (new AuditScope(audit, userName))
            {
                // A fresh context is used here because the database was just replaced beneath the
                // injected one.
                await using var db = CreateDbContext();
                db.AddSecurityEvent(LK.RestoreCompleted(), LK.BackupCategory(), name,
                    new { SafetyBackup = safety.FileName, User = userName, FieldKeys = fieldKeys != null });
                await db.SaveChangesAsync(ct);
            }

            logger.LogWarning(LL.RestoreCompleted(), name, safety.FileName);
            NotifyRestored(name, userName);
            // A files note, when present, is added to the completion message after a separator and
            // is also returned on its own.
            return new RestoreBackupResultDto(name, safety.FileName, time.GetLocalNow(),
                LM.RestoreCompleted() + (filesNote == null ? LM.NoNote() : LM.NoteSeparator() + filesNote),
                fileCount, filesNote);
        }
        finally
        {
            // The gate is released first. The database temp file is deleted without a guard, while
            // IO errors when deleting the files temp are ignored.
            gate.Release();
            if (File.Exists(dbTemp))
                File.Delete(dbTemp);
            try
            {
                if (File.Exists(filesTemp))
                    File.Delete(filesTemp);
            }
            catch (IOException)
            {
            }
        }
    }
}
