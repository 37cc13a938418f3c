using Microsoft.Data.SqlClient;

namespace Galvotec.Pos.Server.Services;

/// <summary>
/// Çalışma ve yönetim bağlantı dizeleri ile restoran adı. Veritabanı adı çalışma
/// bağlantı dizesinden okunur.
/// </summary>
public sealed record DatabaseConnectionInfo(string Runtime, string Admin, string RestaurantName)
{
    /// <summary>
    /// Empty when the runtime string has no Initial Catalog; an unparseable string throws on every
    /// access.
    /// </summary>
    public string DatabaseName => new SqlConnectionStringBuilder(Runtime).InitialCatalog;
}
