using System.Globalization;

using Galvotec.Pos.Contracts.Backup;
using Galvotec.Pos.Core.Common;

using Microsoft.Extensions.Logging;

using LK = Galvotec.Pos.Server.Localization.ServerText.BackupKeys;

namespace Galvotec.Pos.Server.Services;

/// <summary>Making a copy, finishing a state write that failed, and rolling a restore back.</summary>
public sealed partial class BackupManager
{
    /// <summary>
    /// One copy, under the gate: measures the content, dumps the database, encrypts it with the
    /// carried keys (a given password wins, then the master key, then the device key), records the
    /// fingerprint, writes the image archive, copies to the external folder, applies retention,
    /// uploads to the cloud when due and records the outcome in the backup state.
    /// </summary>
    private async Task<BackupEntryDto> CreateCoreAsync(BackupKind kind, string? password, CancellationToken ct)
    {
        var settings = await LoadSettingsAsync(ct);
        var state = await LoadStateAsync(ct);
        var startedAt = time.GetUtcNow();
        state.LastAttemptAt = startedAt;

        var (master, masterKind) = CurrentMaster();
        var keyKind = password is { Length: > 0 } ? BackupKeyKind.Password : masterKind;
        if (keyKind == BackupKeyKind.Password) master = null;
        var createdAt = time.GetLocalNow().DateTime;
        var name = Name(createdAt, keyKind, kind);
        Directory.CreateDirectory(directory);
        var target = Path.Combine(directory, name);
        var dump = target + BackupService.DumpSuffix;
        var partial = target + BackupService.PartialSuffix;

        var summary = await MeasureContentAsync(ct);
        try
        {
            await raw.DumpAsync(dump, ct);
            await using (var database = new FileStream(dump, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true))
            await using (var input = BackupKeyBundle.Prepend(SnapshotKeys(), database))
            await using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
            {
                if (master is not null)
                    await BackupCrypto.EncryptWithMasterKeyAsync(input, output, master, ct);
                else
                    await BackupCrypto.EncryptAsync(input, output, keyKind == BackupKeyKind.Password ? password! : GetKey(), ct);
            }

            File.Move(partial, target, overwrite: true);
        }
        catch (Exception exception) when (exception is not OperationCanceledException && IsExpectedFailure(exception)
                                          || exception is System.Security.Cryptography.CryptographicException)
        {
            logger.LogError(exception, "Backup {Kind} failed", kind);
            state.LastError = exception.Message.Length > 300 ? exception.Message[..300] : exception.Message;
            try
            {
                await SaveStateAsync(state, CancellationToken.None);
            }
            catch (Exception saveFailure) when (IsExpectedFailure(saveFailure))
            {
                logger.LogWarning(saveFailure, "The failed backup attempt could not be recorded");
            }

            throw new DomainException(ErrorCodes.BackupFailed);
        }
        finally
        {
            raw.TryDelete(dump);
            raw.TryDelete(partial);
        }

        SaveFingerprint(name, summary);

        string? filesName = null;
        if (files is not null)
        {
            try
            {
                filesName = (await CreateFilesAsync(name, keyKind, master, password, ct))?.FileName;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                                  or System.Security.Cryptography.CryptographicException)
            {
                logger.LogWarning(exception, "Image archive of backup {Name} could not be written", name);
            }
        }

        var external = CopyToExternal(settings.ExternalDirectory, name, filesName);
        ApplyRetention(directory, settings);
        if (external)
            ApplyRetention(settings.ExternalDirectory!, settings);

        // The cloud gets every copy except the safety copy a restore takes, unless the plan's
        // interval is already satisfied; a failed upload waits in the uploader's pending list.
        var (cloudConfigured, url) = EffectiveCloud(settings);
        if (cloudConfigured && kind != BackupKind.PreRestore && !CloudScheduleSatisfied())
        {
            try
            {
                await cloud.UploadAsync(target, name, url!, ct);
            }
            catch (Exception exception) when (exception is CloudBackupUploadException or HttpRequestException or IOException)
            {
                logger.LogWarning("Cloud upload of backup {Name} failed: {Reason}", name, exception.Message);
            }
        }

        state.LastSuccessAt = time.GetUtcNow();
        state.LastError = null;
        if (kind == BackupKind.Scheduled)
            state.LastScheduledDate = DateOnly.FromDateTime(createdAt);
        try
        {
            await SaveStateAsync(state, ct);
            await db.SaveChangesAsync(ct);
        }
        catch (Exception exception) when (IsConcurrencyConflict(exception) || IsExpectedFailure(exception))
        {
            // The copy exists; its state is kept in memory and written on the next health check.
            logger.LogWarning(exception, "State of backup {Name} kept pending", name);
            PendingStates[Path.GetFullPath(directory)] = new PendingStateWrite(name, state);
        }

        RememberState(name, state);
        await RefreshHealthSafelyAsync(settings, state, ct);
        logger.LogInformation("Backup {Kind} written: {Name}", kind, name);
        return new BackupEntryDto(name, new FileInfo(target).Length,
            new DateTimeOffset(createdAt, time.GetLocalNow().Offset), kind, keyKind, external, filesName);
    }

    /// <summary>Copies the backup, its fingerprint and its image archive to the external folder.</summary>
    private bool CopyToExternal(string? external, string name, string? filesName)
    {
        if (string.IsNullOrWhiteSpace(external))
            return false;
        try
        {
            Directory.CreateDirectory(external);
            File.Copy(Path.Combine(directory, name), Path.Combine(external, name), overwrite: true);
            if (File.Exists(BackupGuard.SummaryPath(directory, name)))
                BackupGuard.CopySummary(directory, external, name);
            if (filesName is not null && File.Exists(Path.Combine(directory, filesName)))
                File.Copy(Path.Combine(directory, filesName), Path.Combine(external, filesName), overwrite: true);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning(exception, "Backup {Name} could not be copied to {External}", name, external);
            return false;
        }
    }

    /// <summary>Writes a state a finished backup could not save; false while the database still refuses.</summary>
    private async Task<bool> CompletePendingAsync(BackupStateRecord state, CancellationToken ct)
    {
        try
        {
            await SaveStateAsync(state, ct);
            return true;
        }
        catch (Exception exception) when (IsConcurrencyConflict(exception) || IsExpectedFailure(exception))
        {
            logger.LogDebug(exception, "Pending backup state still not written");
            return false;
        }
    }

    /// <summary>
    /// Puts the database back from the safety copy taken before a restore, with the keys that were
    /// installed then. A failure is logged as critical: the safety copy stays for a manual restore.
    /// </summary>
    private async Task RollbackAsync(string safetyFileName, IReadOnlyDictionary<string, byte[]> previousKeys, CancellationToken ct)
    {
        var source = Path.Combine(directory, safetyFileName);
        var plain = Path.Combine(directory,
            $"{LK.DbTempPrefix()}{Guid.NewGuid().ToString(LK.GuidFormat())}{LK.DbTempSuffix()}");
        try
        {
            var kind = ParseName(safetyFileName)?.Key ?? BackupKeyKind.Machine;
            await DecryptingAsync(source, true, plain, null, kind, ct);
            await databaseAdmin.RestoreReplaceAsync(plain, ct);
            InstallKeys(previousKeys);
            await ReloadAfterRestoreAsync(ct);
            logger.LogWarning("Restore rolled back to the safety copy {File}", safetyFileName);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            logger.LogCritical(exception, "Rolling back to the safety copy {File} failed; restore it by hand", safetyFileName);
        }
        finally
        {
            raw.TryDelete(plain);
        }
    }
}
