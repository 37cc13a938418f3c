/*
 * Retries pending backup uploads without letting failures escape, decrypts a backup into a plain
 * zip file, and refreshes server state after a restore. Decryption tries the supplied password
 * first; if it fails and the backup is not password-kind, it falls back to the machine key. With
 * no usable key it throws BackupKeyNotFoundException.
 */
using System.IO;
using System.Security.Cryptography;
using Galvotec.Pos.Contracts.Backup;
using Galvotec.Pos.Data;
using Galvotec.Pos.Data.Security;
using Galvotec.Pos.Server.Security;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Server.Services;

public sealed partial class BackupManager
{
    // ---------------- Upload retry ----------------

    private static async Task RetryPendingQuietlyAsync(IBackupUploader uploader, string directory, string url, ILogger<BackupManager> logger, CancellationToken ct)
    {
        // The filter lets cancellation propagate, while any other upload error is only logged at
        // debug level.
        try
        {
            await uploader.RetryPendingAsync(directory, url, ct);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            logger.LogDebug(e, "Повторная отправка отложенных бэкапов не удалась");
        }
    }

    // ---------------- Restore ----------------

    private async Task ReloadAfterRestoreAsync(CancellationToken ct)
    {
        // Закрыть пул соединений, чтобы не остались соединения к старой базе.
        SqlConnection.ClearAllPools();

        await using (PosDbContext db = CreateDbContext())
        {
            // Both keys are requested at 32 bytes, so the restored data is checked against the
            // keys this server holds.
            AesGcmFieldProtector protector = new(keys.GetOrCreate(KeyStore.FieldKeyName, 32), keys.GetOrCreate(KeyStore.FieldSearchKeyName, 32));
            await FieldKeyCheck.VerifyAsync(db, protector, "restore", logger, ct);
        }

        // These caches are cleared only after the key check, so values read from the old database
        // are not served.
        settingsCache.Invalidate();
        clock.InvalidateClosedDays();
        await menu.InvalidateAsync(ct);
    }

    private async Task DecryptToFileAsync(string source, string plainZip, string? password, BackupKeyKind kind, CancellationToken ct)
    {
        async Task DecryptFileAsync(Func<Stream, Stream, Task> decrypt)
        {
            // Both streams are disposed when decryption ends, whether or not it fails.
            await using FileStream input = File.OpenRead(source);
            // File.Create truncates any partial output left by a failed password attempt, so the
            // fallback writes a fresh file.
            await using FileStream output = File.Create(plainZip);
            await decrypt(input, output);
        }

        if (!string.IsNullOrEmpty(password))
        {
            // For a Password-kind backup a wrong password is not caught, so the
            // CryptographicException reaches the caller.
            try
            {
                await DecryptFileAsync((i, o) => BackupCrypto.DecryptAsync(i, o, password, ct));
                return;
            }
            catch (CryptographicException) when (kind != BackupKeyKind.Password)
            {
                // Пароль не подошёл - пробуем ключ по виду бэкапа.
            }
        }

        if (kind == BackupKeyKind.Machine)
        {
            await DecryptFileAsync((i, o) => BackupCrypto.DecryptAsync(i, o, GetKey(), ct));
            return;
        }

        if (kind == BackupKeyKind.Machine)
        {
            await DecryptFileAsync((i, o) => BackupCrypto.DecryptWithMasterKeyAsync(i, o, keyRing.Find, ct));
            return;
        }

        // This is reached when no password was given for a Password-kind backup, or when no branch
        // matches the backup kind.
        throw new BackupKeyNotFoundException();
    }
}
