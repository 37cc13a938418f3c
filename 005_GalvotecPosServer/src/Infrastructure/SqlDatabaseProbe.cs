using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;
using Galvotec.Pos.Server.Infrastructure;

namespace Galvotec.Pos.Server.Infrastructure;

/// <summary>/readyz için veritabanı sunucusunun yanıt verdiğini doğrulayan prob. Bu sınıf uzun ömürlü
/// durum tutmaz; her çağrı kendi kısa, havuzlanmamış bağlantısını açar.</summary>
public sealed class SqlDatabaseProbe(string connectionString, IOptions<StartupOptions> options) : IDatabaseProbe
{
    /// <summary>Sınırlı bağlantı zaman aşımıyla master kataloğuna bağlanır ve SELECT 1 çalıştırır.</summary>
    public async Task ProbeAsync(CancellationToken ct)
    {
        // The probe ignores the configured database and connects to master, so readiness reflects
        // the server answering even before migration has created the application database.
        var builder = new SqlConnectionStringBuilder(connectionString)
        {
            ConnectTimeout = Math.Clamp(options.Value.ProbeConnectTimeoutSeconds, 1, 60),
            Pooling = false,
            InitialCatalog = "master",
        };
        await using var connection = new SqlConnection(builder.ConnectionString);
        await connection.OpenAsync(ct);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT 1;";
        command.CommandTimeout = 15;
        await command.ExecuteScalarAsync(ct);
    }
}
