/*
 * Implements the recovery SQL operations for SQL Server. The presence probe connects to the master
 * catalog, tries the admin connection string first and then the runtime one. Database creation and
 * restore are delegated to IDatabaseAdmin. Audit events go through a short-lived PosDbContext on
 * the runtime connection.
 */
using Galvotec.Pos.Data;
using Galvotec.Pos.Data.Auditing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.SqlClient;

namespace Galvotec.Pos.Server.Services;

public sealed class SqlServerRecoverySql : IRecoverySql
{
    private readonly DatabaseConnectionInfo connection;
    private readonly IDatabaseAdmin admin;
    private readonly ILogger<SqlServerRecoverySql> logger;
    private readonly int connectTimeoutSeconds;

    public SqlServerRecoverySql(DatabaseConnectionInfo connection, IDatabaseAdmin admin,
        ILogger<SqlServerRecoverySql> logger, int connectTimeoutSeconds = 5)
    {
        this.connection = connection;
        this.admin = admin;
        this.logger = logger;
        this.connectTimeoutSeconds = connectTimeoutSeconds;
    }

    private string Database => connection.DatabaseName;

    public async Task<DatabasePresence> CheckPresenceAsync(CancellationToken ct)
    {
        var presence = await ProbeAsync(connection.Admin, ct);
        // The second probe runs only when the first gives Unknown and the strings differ, so one
        // string is never probed twice.
        if (presence == DatabasePresence.Unknown
            && !string.Equals(connection.Admin, connection.Runtime, StringComparison.Ordinal))
        {
            presence = await ProbeAsync(connection.Runtime, ct);
        }
        return presence;
    }

    private async Task<DatabasePresence> ProbeAsync(string connectionString, CancellationToken ct)
    {
        try
        {
            // Master lets the probe connect even when the target database is absent. No pooling
            // means each probe opens its own connection. The clamp turns 0 into 1 and 120 into 60.
            var builder = new SqlConnectionStringBuilder(connectionString)
            {
                InitialCatalog = RecoveryText.Master,
                Pooling = false,
                ConnectTimeout = Math.Clamp(connectTimeoutSeconds, 1, 60)
            };
            await using var conn = new SqlConnection(builder.ConnectionString);
            await conn.OpenAsync(ct);
            await using var cmd = new SqlCommand(RecoveryText.ProbeDatabaseDetailsSql, conn)
            {
                CommandTimeout = 15
            };
            // The database name travels as a parameter, not as text in the query.
            cmd.Parameters.AddWithValue(RecoveryText.DatabaseParameterName, Database);
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            if (!await reader.ReadAsync(ct))
            {
                return DatabasePresence.Unknown;
            }

            var recoveryFull = reader.GetInt32(0) == 1;
            var hasBackup = reader.GetInt32(1) > 0;
            // A backup count above zero gives Exists whatever the recovery flag. Otherwise the
            // flag decides, for example (1, 0) gives Missing and (0, 0) gives Unknown.
            return hasBackup
                ? DatabasePresence.Exists
                : (recoveryFull ? DatabasePresence.Missing : DatabasePresence.Unknown);
        }
        catch (Exception ex) when (ex is SqlException or InvalidOperationException or TimeoutException)
        {
            // Only these three exception types become Unknown. Cancellation from ct and other
            // errors propagate.
            logger.LogDebug(ex, RecoveryText.ProbeDbPresenceDiagnostic);
            return DatabasePresence.Unknown;
        }
    }

    public async Task<bool> CanCreateDatabaseAsync(CancellationToken ct)
    {
        var mode = await admin.ResolveAsync(ct);
        // Any admin mode other than Unavailable counts as able to create the database.
        return mode != DatabaseAdminMode.Unavailable;
    }

    public Task RestoreNewAsync(string bakPath, CancellationToken ct)
        => admin.RestoreCreateAsync(bakPath, ct);

    public async Task WriteAuditAsync(string operation, string? entityId, object details, CancellationToken ct)
    {
        // The context is built directly on the runtime string with the server audit identity
        // rather than taken from a scope. It is disposed once the event is saved.
        await using var db = new PosDbContext(
            new DbContextOptionsBuilder<PosDbContext>().UseSqlServer(connection.Runtime).Options,
            new AuditContext { UserName = RecoveryText.ServerAuditUser, Operation = AuditOperations.DatabaseRecovery });
        db.AddSecurityEvent(operation, RecoveryText.SecurityEventActor, entityId, details);
        await db.SaveChangesAsync(ct);
    }
}
