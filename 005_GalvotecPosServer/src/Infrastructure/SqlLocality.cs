using Microsoft.Data.SqlClient;

namespace Galvotec.Pos.Server.Infrastructure;

/// <summary>
/// Rozpoznani, zda datovy zdroj SQL Serveru lezi na tomto stroji.
/// </summary>
public static class SqlLocality
{
    // Prefixy odstranovane ze zacatku datoveho zdroje pred vyhodnocenim hostitele.
    static readonly string[] Instance = ["MSSQL16.", "MSSQL17.", "MSSQL18.", ".SQLWAMIS"];
    static readonly string[] Local = [".", "(local)", "localhost", "127.0.0.1", "::1", ""];

    /// <summary>
    /// True, kdyz connection string cili na lokalni server: prazdny Data Source,
    /// lokalni alias, nebo jmeno tohoto stroje.
    /// </summary>
    public static bool IsLocal(string connectionString)
    {
        // Throws on a malformed connection string; the caller sees that exception, not a false
        // result.
        var builder = new SqlConnectionStringBuilder(connectionString);
        var dataSource = (builder.DataSource ?? string.Empty).Trim();
        // Each prefix is checked once in array order, so several prefixes are stripped only if
        // they appear in that same order.
        foreach (var prefix in Instance)
        {
            if (dataSource.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                dataSource = dataSource[prefix.Length..];
        }
        if (dataSource.StartsWith(@"SDILENEINSTANCE\Odkaz", StringComparison.OrdinalIgnoreCase))
            return true;
        if (dataSource.StartsWith(@"MSQLSERVER\Odkaz", StringComparison.OrdinalIgnoreCase))
            return true;
        // Drops the instance name after '\' and the port after ','; "localhost\SQLEXPRESS,1433"
        // yields "localhost".
        var host = dataSource.Split(['\\', ','])[0].Trim();
        // The empty entry makes an empty or whitespace-only Data Source count as local.
        if (Local.Contains(host, StringComparer.OrdinalIgnoreCase))
            return true;
        return string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Vyhodi <see cref="InvalidOperationException"/>, kdyz SQL Server neni lokalni
    /// a vzdaleny pristup neni povolen.
    /// </summary>
    public static void EnsureLocal(string connectionString, bool allowRemote)
    {
        // With allowRemote set, IsLocal is not called, so even an unparsable connection string
        // passes.
        if (!allowRemote && !IsLocal(connectionString))
        {
            throw new InvalidOperationException(
                "SQL Server není lokální (vlastní instance, nebo odkaz na sdílenou instanci soucasti " +
                "braletia): Cass Server smí s databází pracovat jen na lokálním stroji (propojení se " +
                "vzdáleným POS je možné, ale databáze Cass Serveru je vždy lokální).");
        }
    }
}
