using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;

namespace Galvotec.Pos.Data;

/// <summary>
/// The restore gate. A backup is first restored into a scratch "audit" database and inspected:
/// it must carry this program's migration history (a schema newer than this build is a finding
/// that only an administrator may accept) and no server-reaching code (user CLR assemblies,
/// database DDL triggers). Only then is the target replaced, inspected again, and SSMS diagram
/// code dropped. Names and paths travel as parameters or in the session context; SQL text never
/// holds them.
/// </summary>
public static partial class RestoreSafety
{
    /// <summary>Scratch databases of a verification are named with this prefix.</summary>
    public const string AuditPrefix = "GvRestoreAudit_";

    /// <summary>A scratch database older than this belongs to a verification that died.</summary>
    private static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(10);

    private const string DatabaseKey = "gv.restore.db";
    private const string PathKey = "gv.restore.path";

    /// <summary>SQL Server's "not enough free space" errors.</summary>
    private static readonly int[] SpaceErrors = [3257, 1101, 1105, 9002];

    private static readonly string[] SystemDatabases = ["master", "model", "msdb", "tempdb", "distribution"];

    /// <summary>SSMS database-diagram support objects: harmless, but code, so they are dropped.</summary>
    private static readonly string[] DiagramCode =
    [
        "sp_upgraddiagrams", "sp_helpdiagrams", "sp_helpdiagramdefinition", "sp_creatediagram",
        "sp_renamediagram", "sp_alterdiagram", "sp_dropdiagram", "fn_diagramobjects",
    ];

    /// <summary>Takes the target set by <see cref="VerifyBackupFileAsync"/> into single-user mode.</summary>
    public const string KickoffSql = """
        DECLARE @db sysname = CAST(SESSION_CONTEXT(N'gv.restore.db') AS sysname);
        IF @db IS NULL BEGIN RAISERROR(N'restore target not verified', 16, 1); RETURN; END
        IF DB_ID(@db) IS NOT NULL
        BEGIN
            DECLARE @sql nvarchar(max) = N'ALTER DATABASE ' + QUOTENAME(@db) + N' SET SINGLE_USER WITH ROLLBACK IMMEDIATE';
            EXEC (@sql);
        END
        """;

    /// <summary>Replaces the verified target from the verified file.</summary>
    public const string RestoreSql = """
        DECLARE @db sysname = CAST(SESSION_CONTEXT(N'gv.restore.db') AS sysname);
        DECLARE @path nvarchar(4000) = CAST(SESSION_CONTEXT(N'gv.restore.path') AS nvarchar(4000));
        IF @db IS NULL OR @path IS NULL BEGIN RAISERROR(N'restore target not verified', 16, 1); RETURN; END
        RESTORE DATABASE @db FROM DISK = @path WITH REPLACE, CHECKSUM, RECOVERY;
        """;

    /// <summary>Opens the target to every user again; runs whether or not the restore succeeded.</summary>
    public const string LenientSql = """
        DECLARE @db sysname = CAST(SESSION_CONTEXT(N'gv.restore.db') AS sysname);
        IF @db IS NOT NULL AND DB_ID(@db) IS NOT NULL
        BEGIN
            DECLARE @sql nvarchar(max) = N'ALTER DATABASE ' + QUOTENAME(@db) + N' SET MULTI_USER';
            EXEC (@sql);
        END
        """;

    /// <summary>Only a plain database name of this program may be replaced: no system database, no scratch copy.</summary>
    public static void RequireLokmoDatabase(string databaseName)
    {
        if (string.IsNullOrWhiteSpace(databaseName)
            || databaseName.Length > 128
            || !Regex.IsMatch(databaseName, "^[A-Za-z][A-Za-z0-9_]*$")
            || SystemDatabases.Contains(databaseName, StringComparer.OrdinalIgnoreCase)
            || databaseName.StartsWith(AuditPrefix, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"'{databaseName}' is not a database this program may restore.");
        }
    }

    /// <summary>Drops scratch databases that a verification left behind; returns their names.</summary>
    public static async Task<IReadOnlyList<string>> DropStaleAuditDatabasesAsync(SqlConnection master, CancellationToken ct)
    {
        var stale = new List<string>();
        await using (var find = new SqlCommand(
            "SELECT name FROM sys.databases WHERE name LIKE @prefix AND create_date < DATEADD(second, -@age, SYSDATETIME())", master))
        {
            find.Parameters.AddWithValue("@prefix", AuditPrefix.Replace("_", "[_]") + "%");
            find.Parameters.AddWithValue("@age", (int)StaleAfter.TotalSeconds);
            await using var reader = await find.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
                stale.Add(reader.GetString(0));
        }

        foreach (var name in stale)
            await DropDatabaseAsync(master, name, ct);
        return stale;
    }

    /// <summary>
    /// Checks the file before the target is touched: readable with valid checksums, and its content
    /// (restored into a scratch database) passes the gate. Schema findings refuse it under
    /// <see cref="SchemaPolicy.Strict"/>; under <see cref="SchemaPolicy.AcceptIncompatible"/> they
    /// go to <paramref name="confirm"/>, and a refusal there stops with
    /// <see cref="RestoreDeclinedException"/>. On success the target and file are set in the
    /// session for <see cref="KickoffSql"/> and <see cref="RestoreSql"/>.
    /// </summary>
    public static async Task VerifyBackupFileAsync(
        string adminConnectionString, SqlConnection master, string bakPath, string databaseName, CancellationToken ct,
        SchemaPolicy policy = SchemaPolicy.Strict, Func<IReadOnlyList<string>, bool>? confirm = null)
    {
        RequireLokmoDatabase(databaseName);
        var path = Path.GetFullPath(bakPath);
        await RunAsync(master, "RESTORE VERIFYONLY FROM DISK = @path WITH CHECKSUM", ct, ("@path", path));

        var audit = AuditPrefix + Guid.NewGuid().ToString("N");
        var moves = await DefaultMovesAsync(master, audit, path, ct)
                    ?? throw new InvalidOperationException("SQL Server reports no default data folder for the verification copy.");
        try
        {
            var sql = "RESTORE DATABASE @db FROM DISK = @path WITH "
                      + string.Concat(moves.Select((_, i) => $"MOVE @l{i} TO @p{i}, "))
                      + "CHECKSUM, RECOVERY";
            var parameters = new List<(string, object)> { ("@db", audit), ("@path", path) };
            for (var i = 0; i < moves.Count; i++)
            {
                parameters.Add(($"@l{i}", moves[i].Logical));
                parameters.Add(($"@p{i}", moves[i].TargetPath));
            }

            await RunAsync(master, sql, ct, parameters.ToArray());
            var (rejections, schema) = await InspectAsync(master, audit, ct);
            if (rejections.Count > 0)
                throw new UnsafeBackupException(rejections, false);
            if (schema.Count > 0)
            {
                if (policy == SchemaPolicy.Strict)
                    throw new UnsafeBackupException(schema, false);
                if (confirm is not null && !confirm(schema))
                    throw new RestoreDeclinedException();
            }
        }
        finally
        {
            await DropDatabaseAsync(master, audit, CancellationToken.None);
        }

        await RunAsync(master, "EXEC sys.sp_set_session_context @key = @k1, @value = @v1; EXEC sys.sp_set_session_context @key = @k2, @value = @v2;",
            ct, ("@k1", DatabaseKey), ("@v1", databaseName), ("@k2", PathKey), ("@v2", path));
    }

    /// <summary>
    /// Inspects the restored target. Server-reaching code refuses it as replaced
    /// (<see cref="UnsafeBackupException.DatabaseReplaced"/>); schema findings do so under the
    /// strict policy and are returned as warnings otherwise. With <paramref name="writable"/> the
    /// diagram code is dropped; without it the database is only inspected.
    /// </summary>
    public static async Task<SafetyReport> SecureAsync(
        string adminConnectionString, SqlConnection master, string databaseName, bool writable, CancellationToken ct,
        SchemaPolicy policy = SchemaPolicy.Strict)
    {
        RequireLokmoDatabase(databaseName);
        var (rejections, schema) = await InspectAsync(master, databaseName, ct);
        if (policy == SchemaPolicy.Strict)
            rejections = [.. rejections, .. schema];
        if (rejections.Count > 0)
            throw new UnsafeBackupException(rejections, true);

        var diagramCode = await ListAsync(master, databaseName,
            "SELECT name FROM sys.objects WHERE is_ms_shipped = 0 AND name IN (" + string.Join(", ", DiagramCode.Select(n => "N'" + n + "'")) + ")", ct);
        if (writable)
        {
            foreach (var name in diagramCode)
            {
                var kind = name.StartsWith("fn_", StringComparison.Ordinal) ? "FUNCTION" : "PROCEDURE";
                await RunInAsync(master, databaseName, $"DROP {kind} dbo.{name}", ct);
            }
        }

        return new SafetyReport(rejections, policy == SchemaPolicy.Strict ? [] : schema, diagramCode);
    }

    /// <summary>
    /// Moves each file of the backup into SQL Server's default data and log folders under the
    /// given database's name; null when the server reports no default folder.
    /// </summary>
    public static async Task<IReadOnlyList<(string Logical, string TargetPath)>?> DefaultMovesAsync(
        SqlConnection master, string databaseName, string bakPath, CancellationToken ct)
    {
        string? dataFolder, logFolder;
        await using (var folders = new SqlCommand(
            "SELECT CAST(SERVERPROPERTY('InstanceDefaultDataPath') AS nvarchar(4000)), CAST(SERVERPROPERTY('InstanceDefaultLogPath') AS nvarchar(4000))", master))
        await using (var reader = await folders.ExecuteReaderAsync(ct))
        {
            if (!await reader.ReadAsync(ct)) return null;
            dataFolder = reader.IsDBNull(0) ? null : reader.GetString(0);
            logFolder = reader.IsDBNull(1) ? dataFolder : reader.GetString(1);
        }

        if (string.IsNullOrWhiteSpace(dataFolder)) return null;
        var files = new List<(string Logical, string Type)>();
        await using (var list = new SqlCommand("RESTORE FILELISTONLY FROM DISK = @path", master) { CommandTimeout = 300 })
        {
            list.Parameters.AddWithValue("@path", Path.GetFullPath(bakPath));
            await using var reader = await list.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
                files.Add(((string)reader["LogicalName"], (string)reader["Type"]));
        }

        var moves = new List<(string Logical, string TargetPath)>();
        for (var i = 0; i < files.Count; i++)
        {
            var (logical, type) = files[i];
            var target = type == "L"
                ? Path.Combine(logFolder ?? dataFolder, $"{databaseName}_log{(i == 0 ? "" : "_" + i)}.ldf")
                : Path.Combine(dataFolder, i == 0 ? $"{databaseName}.mdf" : $"{databaseName}_{i}.ndf");
            moves.Add((logical, target));
        }

        return moves;
    }

    /// <summary>Refusals (server-reaching code, no migration history) and schema findings of a database.</summary>
    private static async Task<(IReadOnlyList<string> Rejections, IReadOnlyList<string> Schema)> InspectAsync(
        SqlConnection master, string databaseName, CancellationToken ct)
    {
        var rejections = new List<string>();
        foreach (var assembly in await ListAsync(master, databaseName, "SELECT name FROM sys.assemblies WHERE is_user_defined = 1", ct))
            rejections.Add("CLR assembly: " + assembly);
        foreach (var trigger in await ListAsync(master, databaseName, "SELECT name FROM sys.triggers WHERE parent_class = 0", ct))
            rejections.Add("database DDL trigger: " + trigger);

        var schema = new List<string>();
        var history = await ListAsync(master, databaseName,
            "IF OBJECT_ID(N'dbo.__EFMigrationsHistory') IS NOT NULL SELECT MigrationId FROM dbo.__EFMigrationsHistory ORDER BY MigrationId", ct);
        if (history.Count == 0)
        {
            rejections.Add("no migration history: not a database of this program");
        }
        else
        {
            var known = KnownMigrations.ToHashSet(StringComparer.OrdinalIgnoreCase);
            schema.AddRange(history.Where(id => !known.Contains(id)).Select(id => "schema newer than this version: " + id));
        }

        return (rejections, schema);
    }

    /// <summary>First column of a query run inside <paramref name="databaseName"/>.</summary>
    private static async Task<List<string>> ListAsync(SqlConnection master, string databaseName, string query, CancellationToken ct)
    {
        var result = new List<string>();
        await using var command = InDatabase(master, databaseName, query);
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            result.Add(Convert.ToString(reader.GetValue(0)) ?? string.Empty);
        return result;
    }

    private static async Task RunInAsync(SqlConnection master, string databaseName, string statement, CancellationToken ct)
    {
        await using var command = InDatabase(master, databaseName, statement);
        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>Runs a fixed statement in the named database through its own sp_executesql.</summary>
    private static SqlCommand InDatabase(SqlConnection master, string databaseName, string statement)
    {
        var command = new SqlCommand(
            "DECLARE @proc nvarchar(300) = QUOTENAME(@db) + N'.sys.sp_executesql'; EXEC @proc @stmt;", master) { CommandTimeout = 300 };
        command.Parameters.AddWithValue("@db", databaseName);
        command.Parameters.AddWithValue("@stmt", statement);
        return command;
    }

    private static async Task RunAsync(SqlConnection master, string sql, CancellationToken ct, params (string Name, object Value)[] parameters)
    {
        await using var command = new SqlCommand(sql, master) { CommandTimeout = 1800 };
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value);
        try
        {
            await command.ExecuteNonQueryAsync(ct);
        }
        catch (SqlException ex) when (ex.Errors.Cast<SqlError>().Any(e => SpaceErrors.Contains(e.Number)))
        {
            throw new RestoreSpaceException(ex.Message);
        }
    }

    private static async Task DropDatabaseAsync(SqlConnection master, string name, CancellationToken ct)
    {
        await using var command = new SqlCommand("""
            IF DB_ID(@db) IS NOT NULL
            BEGIN
                DECLARE @sql nvarchar(max) = N'ALTER DATABASE ' + QUOTENAME(@db) + N' SET SINGLE_USER WITH ROLLBACK IMMEDIATE; DROP DATABASE ' + QUOTENAME(@db);
                EXEC (@sql);
            END
            """, master) { CommandTimeout = 300 };
        command.Parameters.AddWithValue("@db", name);
        try
        {
            await command.ExecuteNonQueryAsync(ct);
        }
        catch (SqlException)
        {
            // A scratch copy that cannot be dropped now is dropped by the next restore's cleanup.
        }
    }
}
