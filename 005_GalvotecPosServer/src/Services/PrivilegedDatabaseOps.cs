/*
 * Restores, creates, migrates and drops SQL Server databases over admin connections that are built
 * by one helper with pooling off. CreateAsync runs the full sequence: check the target name, hold
 * the backup file open, compare the database name recorded in the backup, restore it, secure it,
 * migrate it and verify the field keys, dropping the new database if any later step fails.
 * RestoreNewAsync retries a failed restore once with explicit file moves. Pools are cleared after
 * restores, migrations and drops so that pooled connections opened before the change are
 * discarded.
 */
using System.Data.Common;
using Galvotec.Pos.Data;
using Galvotec.Pos.Data.Auditing;
using Galvotec.Pos.Data.Security;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Security;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Server.Services;

public static class PrivilegedDatabaseOps
{
    /// <summary>
    /// Pooling is off, so each admin connection really closes when disposed; timeoutSeconds sets
    /// the connect timeout only, while each command sets its own CommandTimeout.
    /// </summary>
    private static string AdminConnectionString(string admin,int timeoutSeconds)=>new SqlConnectionStringBuilder(admin){InitialCatalog=aua.ezu.GU(),Pooling=false,ConnectTimeout=timeoutSeconds}.ConnectionString;

    /// <summary>
    /// Returns true only when the query's scalar converts to 1. SQL, invalid-operation and timeout
    /// failures give false; other exception types still propagate.
    /// </summary>
    public static async Task<bool>HasRestorePrivilegeAsync(string admin,CancellationToken ct,int timeoutSeconds=5)
    {
        try
        {
            await using var c=new SqlConnection(AdminConnectionString(admin,timeoutSeconds));
            await c.OpenAsync(ct);
            await using var cmd=new SqlCommand(aua.ezu.abG(),c){CommandTimeout=15};
            return Convert.ToInt32(await cmd.ExecuteScalarAsync(ct))==1;
        }
        catch(Exception ex)when(ex is SqlException or InvalidOperationException or TimeoutException)
        {
            return false;
        }
    }

    public static async Task DropStaleAuditDatabasesAsync(string admin,ILogger logger,CancellationToken ct)
    {
        try
        {
            // Without the privilege this returns quietly, and nothing is dropped.
            if(!await HasRestorePrivilegeAsync(admin,ct))return;
            await using var c=new SqlConnection(AdminConnectionString(admin,15));
            await c.OpenAsync(ct);
            var dropped=await RestoreSafety.DropStaleAuditDatabasesAsync(c,ct);
            // Logs one warning for each name that RestoreSafety reports as dropped.
            foreach(var name in dropped)logger.LogWarning(aua.ezu.abF(),name);
        }
        catch(Exception ex)when(ex is SqlException or InvalidOperationException)
        {
            // Failures are only logged, so a startup caller keeps running.
            logger.LogWarning(ex,aua.ezu.abf());
        }
    }

    /// <summary>
    /// Nothing is caught here, so connection or query failures reach the caller.
    /// </summary>
    public static async Task<bool>DatabaseExistsAsync(string admin,string database,CancellationToken ct)
    {
        await using var c=new SqlConnection(AdminConnectionString(admin,15));
        await c.OpenAsync(ct);
        await using var cmd=new SqlCommand(aua.ezu.abd(),c){CommandTimeout=15};
        cmd.Parameters.AddWithValue(aua.ezu.aac(),database);
        var x=await cmd.ExecuteScalarAsync(ct);
        return Convert.ToInt32(x)>0;
    }

    /// <summary>
    /// There is no rollback: if migration fails, the restored database stays in place.
    /// </summary>
    public static async Task ReplaceAsync(DatabaseConnectionInfo c,string bakPath,CancellationToken ct)
    {
        await BackupRestorer.RestoreRawAsync(c.Admin,c.DatabaseName,bakPath,ct);
        await MigrateAsync(c,ct);
    }

    public static async Task MigrateAsync(DatabaseConnectionInfo c,CancellationToken ct)
    {
        // Pools are cleared both before and after migrating, so no pooled connection spans the
        // schema change.
        SqlConnection.ClearAllPools();
        await DatabaseMaintenance.MigrateAsync(c.Admin,ServerConfiguration.AppLogin(c.Runtime),c.RestaurantName,ct);
        SqlConnection.ClearAllPools();
    }

    public static async Task CreateAsync(DatabaseConnectionInfo c,KeyStore keys,string bakPath,ILogger logger,CancellationToken ct)
    {
        RestoreSafety.RequireLokmoDatabase(c.DatabaseName);
        // While this handle is held, other handles can read the backup but cannot open it for
        // writing.
        await using var hold=new FileStream(bakPath,FileMode.Open,FileAccess.Read,FileShare.Read);

        var databaseName=await ReadBackupDatabaseNameAsync(c.Admin,bakPath,ct);
        // The comparison ignores case. A null name, returned when the backup yields no rows, also
        // fails it and throws.
        if(!string.Equals(databaseName,c.DatabaseName,StringComparison.OrdinalIgnoreCase))throw new WrongBackupDatabaseException(databaseName);

        // The restore sits outside the try, so its own failures do not reach the cleanup below;
        // RestoreFileAsync drops on its own.
        await RestoreNewAsync(c,bakPath,logger,ct);
        try
        {
            await using(var master=new SqlConnection(AdminConnectionString(c.Admin,30)))
            {
                await master.OpenAsync(ct);
                await RestoreSafety.SecureAsync(c.Admin,master,c.DatabaseName,false,ct);
            }

            await MigrateAsync(c,ct);

            await using var db=new PosDbContext(new DbContextOptionsBuilder<PosDbContext>().UseSqlServer(c.Admin).Options,new AuditContext{UserName=aua.ezu.aau(),Operation=aua.ezu.abD()});
            // Both keys are created at 32 bytes if they are missing.
            await FieldKeyCheck.VerifyAsync(db,new AesGcmFieldProtector(keys.GetOrCreate(aua.ezu.Ft(),32),keys.GetOrCreate(aua.ezu.FU(),32)),aua.ezu.fV(),logger,ct);
        }
        catch
        {
            // CancellationToken.None lets the cleanup run even after ct is cancelled. The original
            // exception is then rethrown.
            await DropAsync(c,logger,CancellationToken.None);
            throw;
        }
    }

    public static async Task<string?>ReadBackupDatabaseNameAsync(string admin,string bakPath,CancellationToken ct)
    {
        await using var c=new SqlConnection(AdminConnectionString(admin,30));
        await c.OpenAsync(ct);
        await using var cmd=new SqlCommand(aua.ezu.abg(),c){CommandTimeout=300};
        cmd.Parameters.AddWithValue(aua.ezu.abH(),bakPath);
        await using var r=await cmd.ExecuteReaderAsync(ct);
        // Only the first row is read; a missing row or a non-string value yields null.
        return await r.ReadAsync(ct)?r[aua.ezu.abh()]as string:null;
    }

    public static async Task RestoreNewAsync(DatabaseConnectionInfo info,string bakPath,ILogger logger,CancellationToken ct)
    {
        RestoreSafety.RequireLokmoDatabase(info.DatabaseName);
        await using var c=new SqlConnection(AdminConnectionString(info.Admin,30));
        await c.OpenAsync(ct);

        // Error 51000 is excluded from the retry, so it never triggers the drop below.
        try{await RestoreFileAsync(c,info.DatabaseName,bakPath,null,logger,ct);}
        catch(SqlException ex)when(ex.Number!=51000&&
           ex.Errors.Cast<SqlError>().Any(e=>e.Number is 3156 or 5133))
        {
            logger.LogWarning(aua.ezu.abK());
            await DropAsync(c,info.DatabaseName,logger,ct);
            var moves=await RestoreSafety.DefaultMovesAsync(c,info.DatabaseName,bakPath,ct);
            // With no default moves, the original restore error is rethrown unchanged.
            if(moves==null)throw;
            await RestoreFileAsync(c,info.DatabaseName,bakPath,moves,logger,ct);
        }
        SqlConnection.ClearAllPools();
    }

    private static async Task RestoreFileAsync(SqlConnection c,string database,string bakPath,IReadOnlyList<(string Logical,string TargetPath)>? moves,ILogger logger,CancellationToken ct)
    {
        // With two moves, two fragments indexed 0 and 1 are appended, each pairing a logical-name
        // parameter with a target-path parameter; with null moves nothing is appended.
        var sql=aua.ezu.abI()+string.Concat(moves?.Select((_,i)=>$"{aua.ezu.abC()}{i}{aua.ezu.abc()}{i}")??Array.Empty<string>())+aua.ezu.abi();
        await using var cmd=new SqlCommand(sql,c){CommandTimeout=1800};
        cmd.Parameters.AddWithValue(aua.ezu.aac(),database);
        cmd.Parameters.AddWithValue(aua.ezu.abH(),bakPath);
        // The parameter suffixes use the same index i as the fragments built above.
        if(moves!=null)for(var i=0;i<moves.Count;i++)
        {
            cmd.Parameters.AddWithValue($"{aua.ezu.abJ()}{i}",moves[i].Logical);
            cmd.Parameters.AddWithValue($"{aua.ezu.abj()}{i}",moves[i].TargetPath);
        }
        try
        {
            await cmd.ExecuteNonQueryAsync(ct);
        }
        catch(SqlException ex)when(ex.Number==51000)
        {
            // Error 51000 becomes DatabaseAppearedException, and the database is not dropped in
            // that case.
            throw new DatabaseAppearedException();
        }
        catch(SqlException)
        {
            // Other SQL errors drop the partial database before rethrowing, using
            // CancellationToken.None so the drop is not cancelled.
            await DropAsync(c,database,logger,CancellationToken.None);
            throw;
        }
    }

    public static async Task DropAsync(DatabaseConnectionInfo info,ILogger logger,CancellationToken ct)
    {
        RestoreSafety.RequireLokmoDatabase(info.DatabaseName);
        await using var c=new SqlConnection(AdminConnectionString(info.Admin,30));
        await c.OpenAsync(ct);
        await DropAsync(c,info.DatabaseName,logger,ct);
        SqlConnection.ClearAllPools();
    }

    /// <summary>
    /// Only SqlException is caught and logged, so a failed drop never hides the caller's own
    /// exception.
    /// </summary>
    private static async Task DropAsync(SqlConnection c,string database,ILogger logger,CancellationToken ct)
    {
        try
        {
            await using var cmd=new SqlCommand(aua.ezu.abE(),c);
            cmd.CommandTimeout=300;
            cmd.Parameters.AddWithValue(aua.ezu.aac(),database);
            await cmd.ExecuteNonQueryAsync(ct);
        }
        catch(SqlException ex){logger.LogError(ex,aua.ezu.abe());}
    }
}
