using Microsoft.Data.Sqlite;

namespace Galvotec.Pos.Server.Infrastructure;

/// <summary>
/// The readiness probe on the SQLite stand-in (<c>Database:Provider</c> = <c>Sqlite</c>): there is no
/// database server to wait for, so it opens the database file and runs SELECT 1.
/// </summary>
public sealed class SqliteDatabaseProbe(string connectionString) : IDatabaseProbe
{
    public async Task ProbeAsync(CancellationToken ct)
    {
        await using var connection = new SqliteConnection(connectionString);
        await connection.OpenAsync(ct);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT 1;";
        await command.ExecuteScalarAsync(ct);
    }
}
