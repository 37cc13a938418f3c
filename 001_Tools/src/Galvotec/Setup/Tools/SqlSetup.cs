/*
 * Prepares a SQL Server instance for the application over administrative connections to master
 * that use Windows authentication. It creates the database, can switch the server to mixed
 * authentication and restart its service, creates the application login or gives it a new password
 * with reader, writer and execute rights, caps server memory, and drops the database and login on
 * purge. Each method that talks to the server opens its own connection from the shared options.
 * EnsureAppLogin needs the database to exist already, and the password it returns is meant for
 * BuildAppConnectionString. Identifiers spliced into SQL text go through ValidateIdentifier first.
 */
using System;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Data.SqlClient;

namespace Galvotec.Setup.Tools;

/// <summary>
/// SQL Server bölümü: veritabanı, uygulama SQL oturumu + en az yetki, karma kimlik doğrulama,
/// bellek ayarı, oturum+veritabanı geri alma (--purge).
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class SqlSetup
{
    /// <summary>
    /// Shared options that supply the instance, database, login, auth mode, force flag and memory
    /// setting for every method.
    /// </summary>
    private readonly SetupOptions _o;
    private readonly Log _log;

    public SqlSetup(SetupOptions o, Log log) { _o = o; _log = log; }

    /// <summary>
    /// Admin connection to master under the current Windows account, used by every server-side step
    /// here. TrustServerCertificate is set here whether the instance is local or remote.
    /// </summary>
    private string MasterConnectionString() => new SqlConnectionStringBuilder
    {
        DataSource = _o.SqlInstance,
        InitialCatalog = "master",
        IntegratedSecurity = true,
        TrustServerCertificate = true,
        Encrypt = true,
        ConnectTimeout = 15
    }.ConnectionString;

    /// <summary>appsettings'e yazılacak (SQL Login modu) connection string.</summary>
    public string BuildAppConnectionString(string appPassword)
    {
        // Encryption is always on, but the server certificate is trusted without validation only
        // when the instance resolves as local. For a remote host such as sql.example,
        // LocalServiceNameFor returns null and the certificate is validated.
        var b = new SqlConnectionStringBuilder
        {
            DataSource = _o.SqlInstance,
            InitialCatalog = _o.Database,
            TrustServerCertificate = LocalServiceNameFor(_o.SqlInstance) != null,
            Encrypt = true,
            ConnectTimeout = 15
        };
        // Integrated mode carries no credentials, and appPassword is ignored.
        if (_o.UseIntegratedSecurity)
        {
            b.IntegratedSecurity = true;
        }
        else
        {
            b.UserID = _o.AppLogin;
            b.Password = appPassword;
            b.IntegratedSecurity = false;
        }
        return b.ConnectionString;
    }

    /// <summary>Veritabanı yoksa oluşturur (zaten varsa dokunmaz).</summary>
    public void EnsureDatabase()
    {
        using var conn = new SqlConnection(MasterConnectionString());
        conn.Open();
        _log.Info("SQL örneğine bağlanıldı: " + _o.SqlInstance);

        // The lookup binds the name as a parameter, so it runs before validation. Only the CREATE
        // text below splices the name into SQL.
        var exists = ScalarExists(conn, "SELECT 1 FROM sys.databases WHERE name = @n", _o.Database);
        if (exists)
        {
            _log.Info("Veritabanı zaten var: " + _o.Database + " (atlandı).");
            return;
        }

        using var cmd = conn.CreateCommand();
        ValidateIdentifier(_o.Database);
        cmd.CommandText = "CREATE DATABASE [" + _o.Database + "]";
        cmd.ExecuteNonQuery();
        _log.Ok("Veritabanı oluşturuldu: " + _o.Database);
    }

    /// <summary>SQL Login modunda: Mixed Mode aç + sa'yı devre dışı bırak. Integrated'da no-op.</summary>
    public void EnsureMixedMode()
    {
        if (_o.UseIntegratedSecurity)
        {
            return;
        }

        // Captured inside the connection block because the restart decision is made after that
        // connection is disposed.
        bool wasIntegratedOnly;
        using (var conn = new SqlConnection(MasterConnectionString()))
        {
            conn.Open();
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT CONVERT(int, SERVERPROPERTY('IsIntegratedSecurityOnly'))";
                wasIntegratedOnly = Convert.ToInt32(cmd.ExecuteScalar()) == 1;
                if (wasIntegratedOnly)
                {
                    // Sets the instance's LoginMode registry value to 2, which is mixed
                    // authentication. The new mode only takes effect after the service restarts.
                    Exec(conn, "EXEC xp_instance_regwrite N'HKEY_LOCAL_MACHINE', N'Software\\Microsoft\\MSSQLServer\\MSSQLServer', N'LoginMode', REG_DWORD, 2;");
                }
                // Runs whether or not the mode changed, so repeated runs keep sa disabled.
                Exec(conn, "IF EXISTS (SELECT 1 FROM sys.sql_logins WHERE name = N'sa' AND is_disabled = 0) ALTER LOGIN [sa] DISABLE;");
            }
        }

        if (!wasIntegratedOnly)
        {
            _log.Info("SQL karma kimlik doğrulama zaten açık; sa devre dışı.");
            return;
        }

        var serviceName = SqlServiceName();
        _log.Info("Karma kimlik doğrulama açıldı; SQL servisi yeniden başlatılıyor: " + serviceName);
        using (var sc = new ServiceController(serviceName))
        {
            // Stopping an already stopped service would throw, so that case skips straight to
            // Start. Each wait throws if the state is not reached within 120 seconds.
            if (sc.Status != ServiceControllerStatus.Stopped)
            {
                sc.Stop();
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(120));
            }
            sc.Start();
            sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(120));
        }

        // A service in the Running state may still refuse connections for a while, so the
        // connection is retried every 2 seconds. Once 60 seconds have passed, the filter no longer
        // matches and the last exception propagates.
        var sqlDeadline = DateTime.UtcNow.AddSeconds(60);
        while (true)
        {
            try
            {
                using var verify = new SqlConnection(MasterConnectionString());
                verify.Open();
                break;
            }
            catch when (DateTime.UtcNow < sqlDeadline)
            {
                Thread.Sleep(2000);
            }
        }
        _log.Ok("SQL karma kimlik doğrulama etkin (sa devre dışı).");
    }

    private string SqlServiceName() => ServiceNameFor(_o.SqlInstance);

    /// <summary>Yereldeki bir SQL Server örneğinin Windows servis adını (MSSQLSERVER veya MSSQL$&lt;isim&gt;) döndürür.</summary>
    public static string ServiceNameFor(string sqlInstance)
    {
        // Only the part after the first backslash names the instance, with any port removed. For
        // example, HOST\SQLEXPRESS,1433 gives MSSQL$SQLEXPRESS, and . or HOST,1433 gives the
        // default MSSQLSERVER.
        var parts = sqlInstance.Split('\\');
        var name = parts.Length > 1 ? parts[1].Split(',')[0].Trim() : "";
        return name.Length > 0 ? "MSSQL$" + name : "MSSQLSERVER";
    }

    /// <summary>
    /// Yerel bir `SqlInstance` için (`.`, `(local)`, `localhost`, `127.0.0.1`, bu makinenin adı; protokol öneki ve `,port` eki yok sayılır)
    /// Windows servis adını döndürür. Uzak bir SQL sunucusu (`sql.example` gibi) için `null` döner.
    /// </summary>
    public static string? LocalServiceNameFor(string sqlInstance)
    {
        var host = sqlInstance.Split('\\')[0].Trim();
        if (host.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase) ||
            host.StartsWith("np:", StringComparison.OrdinalIgnoreCase) ||
            host.StartsWith("lpc:", StringComparison.OrdinalIgnoreCase))
        {
            host = host[(host.IndexOf(':') + 1)..];
        }
        host = host.Split(',')[0]; // ",1433" portu

        bool isLocal = host == "." || host == "(local)" ||
                       host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
                       host == "127.0.0.1" ||
                       host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        return isLocal ? ServiceNameFor(sqlInstance) : null;
    }

    /// <summary>
    /// AppLogin SQL oturumunu (yoksa) oluşturur ya da parolasını yeniden üretir; veritabanında kullanıcıyı oluşturup
    /// db_datareader + db_datawriter + EXECUTE yetkisi verir. Yeni parola üretildiyse onu, aksi halde null döndürür.
    /// </summary>
    public string? EnsureAppLogin(bool secretExists)
    {
        if (_o.UseIntegratedSecurity)
        {
            _log.Warn("Windows kimlik doğrulaması seçili; ayrı SQL kullanıcısı oluşturulmuyor (sunucunun DENY sıkılaştırması uygulanmaz).");
            return null;
        }

        ValidateIdentifier(_o.AppLogin);
        ValidateIdentifier(_o.Database);

        using var masterConn = new SqlConnection(MasterConnectionString());
        masterConn.Open();

        var loginExists = ScalarExists(masterConn, "SELECT 1 FROM sys.server_principals WHERE name = @n", _o.AppLogin);
        string? newPassword = null;
        // A new password is generated when the login is new, when the caller reports no stored
        // secret, or when force is set. Otherwise the existing password is kept and null is
        // returned.
        if (!loginExists || !secretExists || _o.Force)
        {
            newPassword = GenerateStrongPassword();
            using var cmd = masterConn.CreateCommand();
            cmd.Parameters.AddWithValue("@pwd", newPassword);
            // The statement is built as dynamic SQL because CREATE/ALTER LOGIN cannot take
            // parameters directly. QUOTENAME(@pwd, '''') wraps the password in single quotes and
            // doubles any quote inside it. The 36-character password fits QUOTENAME's
            // 128-character input limit. DEFAULT_DATABASE is set only when the login is created.
            cmd.CommandText = $@"
DECLARE @sql nvarchar(max) = N'{(loginExists ? "ALTER" : "CREATE")} LOGIN ' + QUOTENAME(@login) + N' WITH PASSWORD = '
    + QUOTENAME(@pwd, '''') + N', CHECK_POLICY = ON, CHECK_EXPIRATION = OFF{(loginExists ? "" : ", DEFAULT_DATABASE = ' + QUOTENAME(@db) + N'")}';
EXEC sp_executesql @sql;";
            cmd.Parameters.AddWithValue("@login", _o.AppLogin);
            cmd.Parameters.AddWithValue("@db", _o.Database);
            cmd.ExecuteNonQuery();
            _log.Ok("SQL oturumu " + (loginExists ? "güncellendi" : "oluşturuldu") + ": " + _o.AppLogin);
        }
        else
        {
            _log.Info("SQL oturumu ve bağlantı sırrı zaten var: " + _o.AppLogin + " (parola değiştirilmedi). Yenilemek için --force.");
        }

        // Same Windows credentials as master, but pointed at the application database, so it fails
        // if EnsureDatabase has not run.
        var dbBuilder = new SqlConnectionStringBuilder(MasterConnectionString()) { InitialCatalog = _o.Database };
        using var dbConn = new SqlConnection(dbBuilder.ConnectionString);
        dbConn.Open();
        // Only user creation is guarded by IF NOT EXISTS. The role memberships and the EXECUTE
        // grant are issued on every call, whether or not the password changed.
        Exec(dbConn, $@"
IF NOT EXISTS (SELECT 1 FROM sys.database_principals WHERE name = N'{_o.AppLogin}')
    CREATE USER [{_o.AppLogin}] FOR LOGIN [{_o.AppLogin}];
ALTER ROLE db_datareader ADD MEMBER [{_o.AppLogin}];
ALTER ROLE db_datawriter ADD MEMBER [{_o.AppLogin}];
GRANT EXECUTE TO [{_o.AppLogin}];");
        _log.Ok("Veritabanı kullanıcısı ve en az yetki verildi: " + _o.AppLogin + " (datareader + datawriter + EXECUTE).");
        return newPassword;
    }

    /// <summary>`max server memory (MB)` ayarlar (Advanced Options). --sql-max-memory-mb verilmediyle sistem RAM'ine göre otomatik seçilir.</summary>
    public void TuneMemory()
    {
        var mb = _o.SqlMaxMemoryMb;
        if (mb <= 0)
        {
            var ramMb = GetTotalRamMb();
            // Automatic cap in steps. Up to 4096 MB of RAM gives 512, up to 8192 gives 1024, and
            // anything larger gives 2048. For example, 6144 MB of RAM selects 1024.
            mb = ramMb <= 4096 ? 512 : ramMb <= 8192 ? 1024 : 2048;
            _log.Info($"Toplam RAM ~{ramMb} MB -> max server memory {mb} MB seçildi.");
        }
        using var conn = new SqlConnection(MasterConnectionString());
        conn.Open();
        // max server memory is an advanced option, so advanced options must be visible before it
        // can be set.
        Exec(conn, "EXEC sp_configure 'show advanced options', 1; RECONFIGURE;");
        using (var cmd = conn.CreateCommand())
        {
            cmd.Parameters.AddWithValue("@mb", mb);
            cmd.CommandText = "EXEC sp_configure 'max server memory (MB)', @mb; RECONFIGURE;";
            cmd.ExecuteNonQuery();
        }
        _log.Ok($"SQL max server memory = {mb} MB olarak ayarlandı.");
    }

    private static bool ScalarExists(SqlConnection c, string sql, string name)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("@n", name);
        // Each query selects the constant 1 for a matching row, so a non-null scalar means the
        // name exists and no row gives null.
        return cmd.ExecuteScalar() is not null;
    }

    private static void Exec(SqlConnection c, string sql)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    private static ulong GetTotalRamMb()
    {
        try
        {
            // Uses the memory total reported by the GC. If that is zero or throws, the fallback of
            // 4096 MB leads TuneMemory to choose 512.
            var info = GC.GetGCMemoryInfo();
            if (info.TotalAvailableMemoryBytes > 0) return (ulong)(info.TotalAvailableMemoryBytes / 1048576);
        }
        catch { }
        return 4096;
    }

    /// <summary>--purge: veritabanı + SQL oturumunu siler.</summary>
    public void DropDatabaseAndLogin()
    {
        ValidateIdentifier(_o.Database);
        ValidateIdentifier(_o.AppLogin);
        using var conn = new SqlConnection(MasterConnectionString());
        conn.Open();
        // SINGLE_USER WITH ROLLBACK IMMEDIATE disconnects other sessions so that DROP DATABASE
        // does not fail on a database in use. Both parts are guarded, so purging when nothing
        // exists does nothing.
        Exec(conn, $@"
IF DB_ID(N'{_o.Database}') IS NOT NULL
BEGIN
    ALTER DATABASE [{_o.Database}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE;
    DROP DATABASE [{_o.Database}];
END
IF EXISTS (SELECT 1 FROM sys.server_principals WHERE name = N'{_o.AppLogin}') DROP LOGIN [{_o.AppLogin}];");
        _log.Ok("Veritabanı ve SQL oturumu silindi: " + _o.Database + ", " + _o.AppLogin);
    }

    private static void ValidateIdentifier(string id)
    {
        foreach (var ch in id)
        {
            // Allows only letters, digits and underscore, which rules out brackets and quotes in
            // the spliced SQL. An empty string has no characters to check and passes.
            if (!char.IsLetterOrDigit(ch) && ch != '_') throw new ArgumentException("Geçersiz SQL tanımlayıcı: " + id);
        }
    }

    private static string GenerateStrongPassword()
    {
        // En az bir büyük, bir küçük, bir rakam ve bir özel karakter garantili 36 karakter.
        var raw = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
        // 24 random bytes encode to 32 Base64 characters with no padding, and the fixed prefix
        // makes 36. Swapping / and + leaves only letters, digits, -, _ and the prefix's !.
        return "Aa1!" + raw.Replace("/", "_").Replace("+", "-");
    }
}
