using Galvotec.Pos.Server.Services;
using Galvotec.Pos.Server.Security;
using Galvotec.Pos.Server.Integration.Delivery;
using Galvotec.Update;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace Galvotec.Pos.Server.Infrastructure;

/// <summary>
/// eng: Resolution and guard rules for the database connections the server uses (request and privileged
/// maintenance).
/// tr: Sunucunun kullandığı veritabanı bağlantılarının (istek ve ayrıcalıklı bakım) çözümlenmesi ve koruma
/// kuralları.
/// </summary>
public static class ServerConfiguration
{
    /// <summary>
    /// eng: `null` = do not read secrets from disk. Happens only in interactive Development when no directory
    /// is configured; otherwise the configured directory or the default secrets directory is used.
    /// tr: `null` = sırlar diskten okunmasın. Yalnızca yapılandırılmış bir dizin yokken etkileşimli
    /// Development'ta olur; aksi halde yapılandırılmış dizin ya da varsayılan sır dizini kullanılır.
    /// </summary>
    public static string? SecretsDirectory(IConfiguration configuration, bool isDevelopment, bool isService)
    {
        // A non-blank configured directory wins even in interactive Development, so only an unset
        // key can turn disk secrets off.
        var configured = configuration[DataDirectory.KeyName];
        if (!string.IsNullOrWhiteSpace(configured)) return configured;
        // Only an interactive Development run reads no secrets from disk; a service always falls
        // through to the default directory, even in Development.
        if (!isService && isDevelopment) return null;
        return SetupSecrets.DefaultDirectory;
    }

    /// <summary>
    /// The secret file is tried first; the protected config string is only consulted when it yields
    /// null, and an empty string comes back when neither exists.
    /// </summary>
    public static string RuntimeConnectionString(IConfiguration configuration, string? secretsDirectory)
        => SetupSecrets.TryRead(secretsDirectory, SetupSecrets.ConnectionStringName)
           ?? KeyStore.UnprotectString(configuration.GetConnectionString(SetupSecrets.PosConnectionString))
           ?? "";

    /// <summary>
    /// eng: Admin connection for maintenance. An explicit connection wins, then the environment variable, then
    /// the protected admin connection string. Without any of them the runtime connection is used when it
    /// already uses Windows authentication; otherwise a Windows-authentication connection to the same server
    /// and database is built.
    /// tr: Bakım için yönetici bağlantısı. Önce açık bağlantı, sonra ortam değişkeni, sonra korumalı yönetici
    /// bağlantı dizesi gelir. Hiçbiri yoksa çalışma-zamanı bağlantısı zaten Windows kimlik doğrulaması
    /// kullanıyorsa o kullanılır; değilse aynı sunucu ve veritabanına Windows kimlik doğrulamalı bir bağlantı
    /// kurulur.
    /// </summary>
    public static string MigrationConnectionString(IConfiguration configuration, string runtimeConnection,
                                                   string? explicitConnection)
    {
        // The three sources are chained with ??, so an explicit connection or variable that is set
        // but blank still stops the chain and then falls through to the Windows-authentication
        // fallback below.
        var admin = explicitConnection
                    ?? Environment.GetEnvironmentVariable("POS_ADMIN_CONNECTION")
                    ?? KeyStore.UnprotectString(configuration.GetConnectionString("PosAdmin"));
        if (!string.IsNullOrWhiteSpace(admin)) return admin;

        // Throws on a malformed runtime string; an empty one parses and yields a builder with no
        // server or database.
        var builder = new SqlConnectionStringBuilder(runtimeConnection);
        // The runtime connection is reused only when it already uses Windows authentication, so a
        // SQL login is never promoted to maintenance.
        if (builder.IntegratedSecurity) return runtimeConnection;
        // Only server, database and transport settings are carried over; user, password and other
        // options from the runtime string are dropped.
        return new SqlConnectionStringBuilder
               {
                   DataSource = builder.DataSource,
                   InitialCatalog = builder.InitialCatalog,
                   IntegratedSecurity = true,
                   TrustServerCertificate = builder.TrustServerCertificate,
                   Encrypt = builder.Encrypt,
                   ConnectTimeout = 30
               }.ConnectionString;
    }

    public static DatabaseTarget TargetOf(string connectionString)
    {
        var builder = new SqlConnectionStringBuilder(connectionString);
        return new DatabaseTarget(builder.DataSource, builder.InitialCatalog);
    }

    public static string Retarget(string connectionString, DatabaseTarget target)
        => new SqlConnectionStringBuilder(connectionString) { DataSource = target.Instance, InitialCatalog = target.Database }
            .ConnectionString;

    /// <summary>
    /// eng: The Windows install registry; development gets an empty, read-only one so it never writes to the
    /// real registry.
    /// tr: Windows kurulum kayıt defteri; geliştirme boş ve salt okunur bir tane alır, böylece gerçek kayıt
    /// defterine asla yazmaz.
    /// </summary>
    public static IInstallRegistry InstallRegistry(bool isDevelopment)
#pragma warning disable CA1416
        => isDevelopment ? new EmptyRegistry() : new WindowsInstallRegistry();
#pragma warning restore CA1416

    private sealed class EmptyRegistry : IInstallRegistry
    {
        public string? GetString(string name) => null;

        public void SetString(string name, string value)
            => throw new UnauthorizedAccessException("Development registry is read-only.");
    }

    /// <summary>
    /// eng: Connections for privileged requests. Both the runtime and the maintenance connection are retargeted
    /// onto the database recorded in the install registry.
    /// tr: Ayrıcalıklı istekler için bağlantılar. Hem çalışma-zamanı hem bakım bağlantısı kurulum kayıt
    /// defterinde kaydedilmiş veritabanına yönlendirilir.
    /// </summary>
    public static DatabaseConnectionInfo PrivilegedRequestConnection(IConfiguration configuration,
                                                                     string runtimeFromSecret,
                                                                     IInstallRegistry registry)
    {
        // The recorded target is resolved first, so a missing or untrusted record stops the
        // request before any connection string is built.
        var target = TrustedDatabaseTarget.Require(registry);
        var runtime = Retarget(runtimeFromSecret, target);
        // Retargeted again because an admin connection from the explicit argument, the environment
        // or config may name a different server or database than the recorded one.
        var migration = Retarget(MigrationConnectionString(configuration, runtime, null), target);
        // The restaurant name is the one the server start uses (Database:RestaurantName), so a
        // database created by the request is seeded like one created by the server.
        return new(runtime, migration,
            configuration[$"{DatabaseOptions.Section}:{nameof(DatabaseOptions.RestaurantName)}"] ?? new DatabaseOptions().RestaurantName);
    }

    /// <returns>eng: Connections + the actually used database.</returns>
    public static async Task<(string Runtime, string Maintenance, string Database)> MaintenanceConnectionsAsync(
        IConfiguration configuration,
        string runtimeFromSecret,
        string? explicitConnection,
        IInstallRegistry registry,
        Action<string> log,
        Func<string, Task<string?>>? verifyExistingLokmo = null)
    {
        // Callers can inject the schema check; without one the real database probe is used.
        verifyExistingLokmo ??= admin => LokmoSchemaProblemAsync(admin);

        // A command line connection is the operator's deliberate target.
        if (!string.IsNullOrWhiteSpace(explicitConnection))
        {
            // The explicit connection decides the database here, and neither the registry nor the
            // runtime target is consulted.
            var chosen = TargetOf(explicitConnection);
            if (!TrustedDatabaseTarget.IsLokmoDatabaseName(chosen.Database))
                throw new UntrustedDatabaseTargetException(
                    $"Database '{chosen.Database}' is not a Lokmo model — update configuration can only be written there. Use the explicit migrate/harden/self-test commands for operator databases.");
            // The runtime connection is returned unretargeted while maintenance uses the explicit
            // connection, so the two may point at different databases.
            return (runtimeFromSecret,
                    MigrationConnectionString(configuration, runtimeFromSecret, explicitConnection),
                    chosen.Database);
        }

        var configured = TargetOf(runtimeFromSecret);
        // The probe builds the admin connection for each candidate target, so the schema check
        // runs with maintenance rights against that exact database.
        var resolved = await TrustedDatabaseTarget.EnsureRecordedAsync(registry, configured,
            target => verifyExistingLokmo(Retarget(
                MigrationConnectionString(configuration, Retarget(runtimeFromSecret, target), null), target)));
        var target = resolved.Target;
        // Each branch only logs; whichever applies, the resolved target below is what both
        // connections use.
        if (resolved.Recorded)
            log($"Connection records databaseTarget {target.Instance}/{target.Database} (the console moved the panel) — Pos:Database:Name ignored.");
        else if (resolved.NotRecordedReason is { } reason)
            log($"Connection is {target.Instance}/{target.Database}, but not recorded as the selected database ({reason}) — Pos:Database:Name ignored.");
        else if (!string.Equals(configured.Instance, target.Instance, StringComparison.OrdinalIgnoreCase)
                 || !string.Equals(configured.Database, target.Database, StringComparison.OrdinalIgnoreCase))
            log($"Maintenance operations target the connection's STARTUP database {target.Instance}/{target.Database} (they must not jump to a configured runtime target mid-update) — Pos:Database:Name ignored.");

        // Runtime is retargeted before it feeds MigrationConnectionString, so a
        // Windows-authentication fallback is built for the resolved target rather than the
        // configured one.
        var runtime = Retarget(runtimeFromSecret, target);
        return (runtime, Retarget(MigrationConnectionString(configuration, runtime, null), target), target.Database);
    }

    /// <summary>
    /// eng: An ambiguous or older model means no destructive recording — better to run without a target than
    /// repoint stock data to an unverified database.
    /// tr: Belirsiz veya eski model yıkıcı kayıt yok — doğrulanmamış veritabanını işaretlemek yerine hedefsiz çalışmak daha güvenli.
    /// </summary>
    public static async Task<string?> LokmoSchemaProblemAsync(string adminConnection, CancellationToken ct = default)
    {
        // The database's migration history is compared with the migrations this build knows: no
        // history, an unknown migration or a missing latest one all give a reason.
        var known = Galvotec.Pos.Data.RestoreSafety.KnownMigrations;
        var applied = new List<string>();
        try
        {
            await using var connection = new SqlConnection(adminConnection);
            await connection.OpenAsync(ct);
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT [MigrationId] FROM [__EFMigrationsHistory]";
            await using var reader = await command.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct)) applied.Add(reader.GetString(0));
        }
        catch (SqlException ex)
        {
            return "şema okunamadı (" + ex.Number + ")";
        }
        if (applied.Count == 0) return "migration geçmişi boş";
        var unknown = applied.FirstOrDefault(m => !known.Contains(m, StringComparer.OrdinalIgnoreCase));
        if (unknown is not null) return "bilinmeyen migration: " + unknown;
        return known.Count > 0 && !applied.Contains(known[^1], StringComparer.OrdinalIgnoreCase)
            ? "eski model (son migration " + known[^1] + " uygulanmamış)"
            : null;
    }

    /// <summary>
    /// eng: Login name of the runtime connection when it is SQL auth; null for Windows authentication, where
    /// the per-login lockdown does not apply.
    /// tr: SQL kimlik doğrulamasındaki çalışma-zamanı bağlantısının giriş adı; Windows kimlik doğrulamasında
    /// null — orada giriş başına sıkılaştırma uygulanmaz.
    /// </summary>
    public static string? AppLogin(string runtimeConnection)
    {
        var builder = new SqlConnectionStringBuilder(runtimeConnection);
        // A SQL-auth connection with a blank user name also yields null, same as Windows
        // authentication.
        return !builder.IntegratedSecurity && !string.IsNullOrWhiteSpace(builder.UserID) ? builder.UserID : null;
    }
}
