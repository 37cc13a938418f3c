using System.Data;
using System.Globalization;
using System.Security.Cryptography;

using Galvotec.Pos.Contracts.SystemInfo;
using Galvotec.Pos.Core.Common;

using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Server.Services;

/// <summary>
/// Raw database copy: a copy-only SQL Server BACKUP into a working file of the backup folder,
/// and the password-encrypted copy the <c>/backups</c> endpoint asks for. The password is used
/// once and never stored.
/// </summary>
public sealed class BackupService(
    DatabaseConnectionInfo connection, BackupDirectory directory, TimeProvider time, ILogger<BackupService> logger)
{
    /// <summary>Code of the error thrown while another backup of the same folder runs.</summary>
    public const string ErrorAlreadyRunning = ErrorCodes.BackupInProgress;

    /// <summary>Suffix of the unencrypted working dump; removed when the copy is done.</summary>
    internal const string DumpSuffix = ".dump.tmp";

    /// <summary>Suffix of the encrypted copy while it is being written.</summary>
    internal const string PartialSuffix = ".partial";

    /// <summary>A database backup may take long on a large database; ten minutes is the cap.</summary>
    private const int BackupCommandTimeoutSeconds = 600;

    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// Writes a password-encrypted copy of the database into the backup folder, named like the
    /// manager's manual copies with the password key letter, so it is listed with them.
    /// </summary>
    public async Task<BackupResultDto> CreateAsync(string password, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(password) || password.Length < 12)
            throw new DomainException(ErrorCodes.ValidationFailed);

        // Zero timeout: a second request fails at once instead of queueing.
        if (!await Gate.WaitAsync(0, ct))
            throw new DomainException(ErrorAlreadyRunning);

        try
        {
            Directory.CreateDirectory(directory.Path);
            var now = time.GetLocalNow();
            var name = string.Create(CultureInfo.InvariantCulture, $"Kod16Pos-{now:yyyyMMdd-HHmmss}-manual-p.k16bak");
            var target = Path.Combine(directory.Path, name);
            var dump = target + DumpSuffix;
            var partial = target + PartialSuffix;
            try
            {
                await DumpAsync(dump, ct);
                await using (var input = new FileStream(dump, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true))
                await using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
                {
                    await BackupCrypto.EncryptAsync(input, output, password, ct);
                }

                File.Move(partial, target, overwrite: true);
            }
            catch (Exception exception) when (exception is SqlException or InvalidOperationException or IOException or UnauthorizedAccessException or CryptographicException)
            {
                logger.LogError(exception, "Password backup {File} failed", name);
                throw new DomainException(ErrorCodes.BackupFailed);
            }
            finally
            {
                TryDelete(dump);
                TryDelete(partial);
            }

            var info = new FileInfo(target);
            string sha;
            await using (var stream = info.OpenRead())
            {
                sha = Convert.ToHexString(await SHA256.HashDataAsync(stream, ct)).ToLowerInvariant();
            }

            logger.LogInformation("Password backup {File} written ({Size} bytes)", name, info.Length);
            return new BackupResultDto(name, info.Length, now, sha);
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// Copy-only full backup of the runtime database to <paramref name="bakPath"/>, with
    /// checksums. Database name and path go as parameters, never into the SQL text.
    /// </summary>
    internal async Task DumpAsync(string bakPath, CancellationToken ct)
    {
        var database = connection.DatabaseName;
        if (string.IsNullOrWhiteSpace(database))
            throw new InvalidOperationException("The runtime connection string names no database.");

        await using var sql = new SqlConnection(connection.Runtime);
        await sql.OpenAsync(ct);
        await using var command = sql.CreateCommand();
        command.CommandTimeout = BackupCommandTimeoutSeconds;
        command.CommandText = "BACKUP DATABASE @db TO DISK = @path WITH COPY_ONLY, INIT, FORMAT, CHECKSUM";
        command.Parameters.Add(new SqlParameter("@db", SqlDbType.NVarChar, 128) { Value = database });
        command.Parameters.Add(new SqlParameter("@path", SqlDbType.NVarChar, 4000) { Value = Path.GetFullPath(bakPath) });
        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Removes working files a backup or restore left when its process died: dumps, partial
    /// copies and restore temporaries older than <paramref name="age"/>. Younger ones may belong
    /// to a writer still running and are kept.
    /// </summary>
    public static void CleanupLeftovers(string folder, TimeSpan age, DateTime nowUtc, ILogger logger)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            return;

        var patterns = new[] { "*" + DumpSuffix, "*.k16bak" + PartialSuffix, "restore-db-*.tmp", "restore-files-*.tmp" };
        foreach (var file in patterns.SelectMany(p => new DirectoryInfo(folder).EnumerateFiles(p)).DistinctBy(f => f.FullName))
        {
            if (nowUtc - file.LastWriteTimeUtc < age)
                continue;
            try
            {
                file.Delete();
                logger.LogInformation("Removed leftover backup working file {File}", file.Name);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                logger.LogWarning(exception, "Leftover backup working file {File} could not be removed", file.Name);
            }
        }
    }

    internal void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning(exception, "Backup working file {File} could not be removed", Path.GetFileName(path));
        }
    }
}
