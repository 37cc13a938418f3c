/*
 * Applies EF Core migrations over an administrative connection, then optionally restricts the
 * application's database user, then seeds base data. It also reports the newest applied migration.
 * MigrateAsync keeps this order so that the permission script can name tables like dbo.AuditLogs
 * that the migrations create. Hardening is one interpolated T-SQL batch that sets role membership
 * and per-table DENY rules. The login is checked against a pattern before it is interpolated.
 */
using System.Text.RegularExpressions;
using Galvotec.Pos.Data.Seed;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Data;

/// <summary>
/// Migration'lar (yönetici bağlantısı) + uygulama kullanıcısının sertleştirilmesi:
/// db_owner yetkisi almadan günlük işler için tam DML, denetim kaydı için
/// UPDATE/DELETE engeli ve dbo altında DDL engeli.
/// </summary>
public static partial class DatabaseMaintenance
{
    /// <param name="migrationConnectionString">Şemayı oluşturan bağlantı — yönetici yetkisi şart.</param>
    /// <param name="appLogin">Sertleştirilecek uygulama girişi (örn. "kod16pos"); boş geçilirse atlanır.</param>
    public static async Task MigrateAsync(string migrationConnectionString, string? appLogin, string? restaurantName, CancellationToken ct = default)
    {
        // The command timeout is 300 seconds here, against 60 in LatestAppliedMigrationAsync.
        var options = new DbContextOptionsBuilder<PosDbContext>()
            .UseSqlServer(migrationConnectionString, sql => sql.CommandTimeout(300))
            .Options;

        await using var db = new PosDbContext(options);
        // Migrating before hardening matters because the DENY statements fail if the tables they
        // name do not exist yet.
        await db.Database.MigrateAsync(ct);

        // A null, empty or whitespace login skips hardening only; base data is still seeded.
        if (!string.IsNullOrWhiteSpace(appLogin))
            await HardenAppUserAsync(db, appLogin, ct);

        // Temel veriler migrate yolunda tohumlanır.
        await DbSeeder.EnsureBaseDataAsync(db, restaurantName, ct);
    }

    /// <summary>
    /// Veritabanında uygulanmış en yeni migration. Bağlanılamazsa null.
    /// </summary>
    public static async Task<string?> LatestAppliedMigrationAsync(string connectionString, CancellationToken ct = default)
    {
        try
        {
            var options = new DbContextOptionsBuilder<PosDbContext>()
                .UseSqlServer(connectionString, sql => sql.CommandTimeout(60))
                .Options;
            await using var db = new PosDbContext(options);
            // An unreachable database returns null here without throwing, and a SqlException from
            // these calls also ends in null.
            if (!await db.Database.CanConnectAsync(ct)) return null;
            var applied = await db.Database.GetAppliedMigrationsAsync(ct);
            // Returns the last entry of the applied list, or null when the history holds no
            // migrations.
            return applied.LastOrDefault();
        }
        catch (SqlException)
        {
            return null; // erişilemez sunucu
        }
    }

    public static async Task HardenAppUserAsync(PosDbContext db, string login, CancellationToken ct = default)
    {
        // The login is placed straight into the SQL text below, so only 1–64 letters, digits,
        // underscores, dots and hyphens are accepted.
        if (!LoginPattern().IsMatch(login)) throw new ArgumentException("Geçersiz SQL kullanıcı adı.", nameof(login));

        // Creates the user only if it is missing and adds reader, writer and backup roles. It
        // drops db_owner and db_ddladmin only if the user holds them. It blocks UPDATE and DELETE
        // on tables meant to be append-only, and DELETE only on Orders, lines, payments and stock
        // documents. It revokes an earlier UPDATE deny on BusinessDays and denies ALTER on the dbo
        // schema.
        var sql = $@"IF NOT EXISTS (SELECT 1 FROM sys.database_principals WHERE name = N'{login}')
    CREATE USER [{login}] FOR LOGIN [{login}];
ALTER ROLE db_datareader ADD MEMBER [{login}];
ALTER ROLE db_datawriter ADD MEMBER [{login}];
ALTER ROLE db_backupoperator ADD MEMBER [{login}];
IF IS_ROLEMEMBER('db_owner', N'{login}') = 1 ALTER ROLE db_owner DROP MEMBER [{login}];
IF IS_ROLEMEMBER('db_ddladmin', N'{login}') = 1 ALTER ROLE db_ddladmin DROP MEMBER [{login}];
DENY UPDATE, DELETE ON OBJECT::dbo.AuditLogs TO [{login}];
-- 1.1.43 (Koza 15.11.2026): 1.1.35 öncesi kurulumlarda kalan DENY UPDATE kaldırılır; yeniden kapama (BusinessDay.Reclose) aynı kaydı günceller.
-- Değişmezlik tetikleyicisi (SecuritySql, v2) yalnız yeniden kapamaya izin verir; REVOKE idempotenttir. Silme yasağı sürer.
REVOKE UPDATE ON OBJECT::dbo.BusinessDays TO [{login}];
DENY DELETE ON OBJECT::dbo.BusinessDays TO [{login}];
DENY UPDATE, DELETE ON OBJECT::dbo.FiscalReports TO [{login}];
DENY UPDATE, DELETE ON OBJECT::dbo.CashMovements TO [{login}];
DENY UPDATE, DELETE ON OBJECT::dbo.CashCountLines TO [{login}];
DENY UPDATE, DELETE ON OBJECT::dbo.CashWithdrawalSettlements TO [{login}];
DENY UPDATE, DELETE ON OBJECT::dbo.SupplierPayments TO [{login}];
DENY DELETE ON OBJECT::dbo.Orders TO [{login}];
DENY DELETE ON OBJECT::dbo.OrderLines TO [{login}];
DENY DELETE ON OBJECT::dbo.OrderLineModifiers TO [{login}];
DENY DELETE ON OBJECT::dbo.Payments TO [{login}];
DENY UPDATE, DELETE ON OBJECT::dbo.StockMovements TO [{login}];
DENY UPDATE, DELETE ON OBJECT::dbo.MenuPackageImports TO [{login}];
DENY DELETE ON OBJECT::dbo.StockDocuments TO [{login}];
DENY UPDATE, DELETE ON OBJECT::dbo.CustomerAccountPayments TO [{login}];
DENY ALTER ON SCHEMA::dbo TO [{login}];";
        await db.Database.ExecuteSqlRawAsync(sql, ct);
    }

    /// <summary>
    /// Letters, digits, underscore, dot and hyphen; length 1 to 64.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9_.-]{1,64}$")]
    private static partial Regex LoginPattern();
}
