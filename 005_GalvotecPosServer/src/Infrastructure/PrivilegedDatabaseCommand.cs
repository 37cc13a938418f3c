using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Security;
using Galvotec.Pos.Server.Services;
using Galvotec.Pos.Server.Update;
using Galvotec.Update;
using Microsoft.Data.SqlClient;

namespace Galvotec.Pos.Server.Infrastructure;

/// <summary>Result codes of a privileged database request that the command itself decides.</summary>
public static class DatabaseRequestFailures
{
    /// <summary>The request names another database than the recorded target, or the target is untrusted.</summary>
    public const string Locality = "locality";
    public const string Expired = "expired";
    public const string InvalidOperation = "invalid_operation";
    public const string Failed = "failed";
    public const string Ok = "ok";
}

/// <summary>What a <c>migrate --report</c> run leaves for the updater.</summary>
public sealed class MigrationReport
{
    public string? Before { get; init; }
    public string? After { get; init; }
    /// <summary>True for an expand-only change, false for an incompatible one, null when nothing changed.</summary>
    public bool? ExpandOnly { get; init; }
    public List<string>? Incompatible { get; init; }
    public DateTimeOffset At { get; init; }
}

/// <summary>
/// Runs a database request the server handed to the updater (<c>db-request</c>): replaces or
/// creates the recorded database from a backup in the request folder. Failures come back as
/// result codes, the ones <see cref="DatabaseAdmin"/> maps to its exceptions.
/// </summary>
public static class PrivilegedDatabaseCommand
{
    public static async Task<DatabaseRequestResult> ExecuteAsync(DatabaseRequest request, DatabaseConnectionInfo privileged,
        string backupDirectory, Func<KeyStore> keys, DateTimeOffset now, ILogger logger, CancellationToken ct)
    {
        DatabaseRequestResult Result(string code, string? detail = null) => new()
        {
            Id = request.Id, Ok = code == DatabaseRequestFailures.Ok, Code = code, Detail = detail, CompletedAt = DateTimeOffset.UtcNow,
        };

        if (request.ExpiresAt <= now) return Result(DatabaseRequestFailures.Expired);
        if (!string.Equals(request.Database, privileged.DatabaseName, StringComparison.OrdinalIgnoreCase))
            return Result(DatabaseRequestFailures.Locality, request.Database);
        if (!DatabaseRequestFiles.IsAcceptedBackupFile(request.BackupFile)
            || !File.Exists(Path.Combine(backupDirectory, request.BackupFile)))
            return Result(UpdateProtocol.ErrorBackupNotFound, request.BackupFile);
        var bakPath = Path.Combine(backupDirectory, request.BackupFile);

        try
        {
            switch (request.Operation)
            {
                case UpdateOperations.ReplaceDatabase:
                    await PrivilegedDatabaseOps.ReplaceAsync(privileged, bakPath, ct);
                    break;
                case UpdateOperations.CreateDatabase:
                    if (await PrivilegedDatabaseOps.DatabaseExistsAsync(privileged.Admin, privileged.DatabaseName, ct))
                        return Result(UpdateProtocol.ErrorDatabaseAppeared);
                    await PrivilegedDatabaseOps.CreateAsync(privileged, keys(), bakPath, logger, ct);
                    break;
                default:
                    return Result(DatabaseRequestFailures.InvalidOperation, request.Operation);
            }
            return Result(DatabaseRequestFailures.Ok);
        }
        catch (WrongBackupDatabaseException e) { return Result(UpdateProtocol.ErrorWrongBackupDatabase, e.BackupDatabase); }
        catch (DatabaseAppearedException) { return Result(UpdateProtocol.ErrorDatabaseAppeared); }
        catch (FieldKeyMismatchException e) { return Result(UpdateProtocol.ErrorFieldKeyMismatch, e.Message); }
        catch (UnsafeBackupException e)
        {
            return Result(e.DatabaseReplaced ? UpdateProtocol.ErrorUnsafeBackupPartial : UpdateProtocol.ErrorUnsafeBackup,
                string.Join("; ", e.Findings));
        }
        catch (RestoreSpaceException e) { return Result(UpdateProtocol.ErrorRestoreSpace, e.Message); }
        catch (Exception e) when (e is SqlException or IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            logger.LogError(e, "Database request {Operation} failed.", request.Operation);
            return Result(DatabaseRequestFailures.Failed, e.Message);
        }
    }
}
