namespace Galvotec.Pos.Server.Services;

using Galvotec.Pos.Data;
using Microsoft.Data.SqlClient;

/// <summary>
/// Restores a <c>.bak</c> over a server-local database.
/// </summary>
/// <remarks>
/// The caller supplies the connection string and path, and suspends maintenance itself.
/// </remarks>
public static class BackupRestorer
{
    /// <summary>
    /// Runs once exclusive access to the database is held, before the restore itself.
    /// </summary>
    internal static Func<Task>? AfterExclusiveAccessForTests { get; set; }

    /// <summary>
    /// Restores `adminConnectionString`'s own database from `bakPath`, verifying the backup file
    /// first and resetting the database state even when the restore throws. See <see cref="RestoreSafety.VerifyBackupFileAsync"/>.
    /// </summary>
    /// <remarks>
    /// Returns the target database's schema warnings read back at the end.
    /// </remarks>
    public static async Task<IReadOnlyList<string>> RestoreRawAsync(
        string adminConnectionString, string databaseName, string bakPath, CancellationToken ct,
        SchemaPolicy policy = SchemaPolicy.Strict,
        Func<IReadOnlyList<string>, bool>? confirm = null)
    {
        // Only a database that passes this name check may be overwritten; everything below assumes
        // the target has already been accepted.
        RestoreSafety.RequireLokmoDatabase(databaseName);
        // The session runs from master because a database cannot be restored while this connection
        // has it as its current catalog.
        var builder = new SqlConnectionStringBuilder(adminConnectionString)
        {
            InitialCatalog = "master",
            // Not pooled, so the connection is not reused once it closes.
            Pooling = false,
        };

        await using var connection = new SqlConnection(builder.ConnectionString);
        await connection.OpenAsync(ct);

        async Task ExecuteAsync(string sql)
        {
            await using var command = new SqlCommand(sql, connection)
            {
                CommandTimeout = 900,
            };
            await command.ExecuteNonQueryAsync(ct);
        }
        // This runs on the same master session before the backup file is opened or verified.
        await RestoreSafety.DropStaleAuditDatabasesAsync(connection, ct);

        /*
         * Holding the image file open prevents anything else from deleting or replacing it while SQL Server is
         * reading it; the handle only shares reading, so SQL Server can still read it.
         */
        await using var hold = new FileStream(bakPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Verification happens while the file handle is held, so the file that gets checked is the
        // same one that is restored.
        await RestoreSafety.VerifyBackupFileAsync(adminConnectionString, connection, bakPath, databaseName, ct, policy, confirm);

        // From this point the database is held exclusively, so every later exit must pass through
        // the finally block that resets its state.
        await ExecuteAsync(RestoreSafety.KickoffSql);

        SafetyReport secured;
        try
        {
            // Test seam: runs once exclusive access is held.
            var hook = AfterExclusiveAccessForTests;
            if (hook != null)
            {
                await hook();
            }
            // The long command timeout also covers the restore, which can run for minutes on a
            // large backup.
            await ExecuteAsync(RestoreSafety.RestoreSql);
        }
        finally
        {
            try
            {
                // Runs even if the restore fails.
                await ExecuteAsync(RestoreSafety.LenientSql);
            }
            catch (SqlException)
            {
                // The connection itself is gone, so there is nothing more to reset. A failed reset here is never
                // a reason to throw away a restore that already succeeded.
            }
        }

        // Securing and reading back warnings happen only after a successful restore; if the
        // restore throws, the exception skips this step.
        secured = await RestoreSafety.SecureAsync(
            adminConnectionString, connection, databaseName, writable: true, ct, policy);
        // Pooled connections opened before the restore may still point at the old database, so
        // they are discarded.
        SqlConnection.ClearAllPools();

        return secured.Warnings;
    }
}
