/*
 * Types for database recovery: the outcomes a recovery run can report, whether the database
 * exists, the recovery entry points, and the SQL operations recovery relies on. Those operations
 * check presence, test permission to create, restore a new database from a backup and write an
 * audit record.
 */
using Galvotec.Pos.Data;
using Microsoft.Extensions.Options;

namespace Galvotec.Pos.Server.Services;

public enum RecoveryOutcome
{
    Unknown,
    Disabled,
    DatabaseExists,
    NotSeenBefore,
    AlreadyAttempted,
    NoBackup,
    Restored,
    PasswordRequired,
    NoPermission,
    Failed
}

public enum DatabasePresence
{
    /// <summary>
    /// Unknown lets a presence check report that it could not decide, separately from Missing.
    /// </summary>
    Unknown,
    Exists,
    Missing
}

public interface IDatabaseRecovery
{
    Task<RecoveryOutcome> RunAsync(CancellationToken ct);
    void OnDatabaseReady();
}

public interface IRecoverySql
{
    Task<DatabasePresence> CheckPresenceAsync(CancellationToken ct);
    Task<bool> CanCreateDatabaseAsync(CancellationToken ct);
    Task RestoreNewAsync(string bakPath, CancellationToken ct);
    Task WriteAuditAsync(string operation, string entityId, object details, CancellationToken ct);
}
