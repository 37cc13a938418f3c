using Galvotec.Pos.Contracts.Http;
using Galvotec.Pos.Data.Auditing;
using Galvotec.Pos.Data.Security;
using Galvotec.Pos.Data.Seed;
using Galvotec.Pos.Server.Security;
using Galvotec.Pos.Server.Services;
using Galvotec.Pos.Server.Integration.Fiscal;
using Galvotec.Pos.Server.Menu;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace Galvotec.Pos.Server.Infrastructure;

/// <summary>Sunucu başlangıcı için gereken veritabanı ayarları, bağlantı dizeleri ve veri dizini.</summary>
public sealed record ServerInitializerSettings(
    DatabaseOptions Database,
    string ConnectionString,
    string MigrationConnectionString,
    string DataDirectory);

/// <summary>Sunucu başlangıç işlemleri: alan şifrelemesi, migration, seed, veri yükseltmeleri ve HTTPS durumu.</summary>
public sealed class ServerInitializer(
    IServiceProvider services,
    ServerInitializerSettings settings,
    ILogger<ServerInitializer> logger) : IServerInitializer
{
    /// <summary>Alan şifreleme anahtarlarını yükler, veritabanını hazırlar ve başlangıç yükseltmelerini çalıştırır.</summary>
    public async Task InitializeAsync(CancellationToken ct)
    {
        var keys = services.GetRequiredService<KeyStore>();
        // Both keys are read from or created in the key store before any database work, so the
        // protector is already configured when seeding and upgrades begin.
        var protector = new AesGcmFieldProtector(keys.GetOrCreate("field-key-local", 32), keys.GetOrCreate("field-key-peer", 32));
        FieldEncryption.Configure(protector);

        var db = settings.Database;
        // Eski denetim veritabanları migration'dan önce temizlenir.
        if (!db.IsSqlite)
            await PrivilegedDatabaseOps.DropStaleAuditDatabasesAsync(settings.MigrationConnectionString, logger, ct);

        // With demo seeding on, the demo name replaces the configured one, and the same value
        // reaches both the migration and the base-data seed.
        var restaurantName = db.SeedDemoData ? DbSeeder.DemoRestaurantName : db.RestaurantName;
        // Migration is skipped on SQLite; for that provider the schema is created from the model
        // further down instead.
        if (db.AutoMigrate && !db.IsSqlite)
        {
            await DatabaseMaintenance.MigrateAsync(
                settings.MigrationConnectionString,
                ServerConfiguration.AppLogin(settings.ConnectionString),
                restaurantName, ct);
        }

        // The context and the audit context share this scope, and both are disposed when the
        // method returns.
        using var scope = services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<PosDbContext>();
        var auditContext = scope.ServiceProvider.GetRequiredService<AuditContext>();
        // These values are set before any save in this method, so every step below runs under the
        // same audit user and operation.
        auditContext.UserName = "system:init";
        auditContext.Operation = "sunucu başlangıcı";
        // The migrations are SQL Server's: on the SQLite stand-in the schema comes from the model.
        if (db.AutoMigrate && !context.Database.IsSqlServer())
            await context.Database.EnsureCreatedAsync(ct);
        var now = services.GetRequiredService<TimeProvider>();
        // The check runs after the schema exists and before any seed or upgrade writes data.
        await FieldKeyCheck.VerifyAsync(context, protector, settings.DataDirectory, logger, ct);
        await ServerIdentity.EnsureAsync(context, ct);

        if (db.SeedDemoData)
        {
            // The demo menu takes the 10 and 20 percent rates, which the setup creates otherwise.
            if (!await context.TaxRates.AnyAsync(ct))
                context.TaxRates.AddRange(new Galvotec.Pos.Core.Menu.TaxRate("KDV %10", 10m), new Galvotec.Pos.Core.Menu.TaxRate("KDV %20", 20m));
            // Seeding and the upgrades below are each given a fresh local-time reading rather than
            // one shared timestamp.
            await DbSeeder.SeedDemoAsync(context, now.GetLocalNow(), default);
        }
        else
        {
            await DbSeeder.EnsureBaseDataAsync(
                context, restaurantName, ct);
        }

        // The upgrades always run in this order, whichever seeding branch was taken.
        await ProductAvailabilityUpgrade.RunAsync(context, now.GetLocalNow(), logger, ct);
        await FiscalCancelUpgrade.RunAsync(context, now.GetLocalNow(), logger, ct);
        await OwnerCashUpgrade.RunAsync(context, now.GetLocalNow(), logger, ct);

        var security = services.GetRequiredService<IOptions<SecurityOptions>>().Value;
        var env = services.GetRequiredService<IHostEnvironment>();
        if (security.Https.Enabled)
        {
            // A null certificate is logged as "(sertifika yok)" instead of a thumbprint.
            var certificate = services.GetRequiredService<CertificateProvider>().GetOrCreate();
            logger.LogInformation(
                "HTTPS etkin; sertifika parmak izi (SHA-256): {Thumbprint}",
                certificate != null ? PosHttp.ComputeSha256(certificate) : "(sertifika yok)");
            // Returning here skips the unencrypted-traffic warning, which only applies when HTTPS
            // is off.
            return;
        }

        // In development, disabled HTTPS is not logged at all.
        if (!env.IsDevelopment())
        {
            logger.LogWarning("HTTPS devre dışı; trafik şifrelenmeden iletiliyor.");
        }
    }
}
