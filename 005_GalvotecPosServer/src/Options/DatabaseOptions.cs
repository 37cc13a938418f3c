namespace Galvotec.Pos.Server.Infrastructure;

/// <summary>
/// Opcje sekcji <c>Database</c> — zachowanie startu bazy plus tekst nagłówka paragonu
/// (<see cref="RestaurantName"/>).
/// </summary>
public sealed class DatabaseOptions
{
    /// <summary>
    /// Binds to the "Database" configuration section, which also holds the receipt header setting.
    /// </summary>
    public const string Section = "Database";

    /// <summary>
    /// Czy przy starcie automatycznie stosować migracje bazy. Domyślnie wyłączone.
    /// </summary>
    public bool AutoMigrate { get; set; }

    /// <summary>Po migracjach wgrać dane demo.</summary>
    public bool SeedDemoData { get; set; }

    /// <summary>
    /// Zezwala na połączenie z bazą niebędącą na localhost (klucz <c>Database:AllowRemote</c>,
    /// ten sam, który czytają polecenia CLI).
    /// </summary>
    [Microsoft.Extensions.Configuration.ConfigurationKeyName("AllowRemote")]
    public bool AllowRemoteSql { get; set; }

    /// <summary>
    /// Nazwa lokalu drukowana w nagłówku paragonu — ustawiana wdrożeniowo przez config.
    /// </summary>
    public string RestaurantName { get; set; } = "GALVOTEC";

    /// <summary>
    /// The database engine: <c>SqlServer</c> (default) or <c>Sqlite</c>, the stand-in where SQL Server
    /// can't be had. On SQLite the connection string names the database file and the schema comes
    /// from the model, as the migrations are SQL Server's.
    /// </summary>
    public string Provider { get; set; } = "SqlServer";

    public bool IsSqlite => string.Equals(Provider, "Sqlite", StringComparison.OrdinalIgnoreCase);
}
