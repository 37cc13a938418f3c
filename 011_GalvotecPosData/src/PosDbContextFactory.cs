using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
#nullable disable

namespace Galvotec.Pos.Data;

/// <summary>
/// Tasarım zamanı için (ör. dotnet ef database update). Connection string:
///   GALVOTEC_POS_MIGRATIONS ortam değişkeni; verilmezse yerel LocalDB.
/// </summary>
public sealed class PosDbContextFactory : IDesignTimeDbContextFactory<PosDbContext>
{
    public const string DefaultLocalDb = "Server=(localdb)\\MSSQLLocalDB;Database=Kod16Pos;Trusted_Connection=True;TrustServerCertificate=True";

    public PosDbContext CreateDbContext(string[] args)
    {
        // When the variable is unset, design-time tools fall back to the local LocalDB database,
        // so migrations never need configuration on a developer machine.
        var cs = Environment.GetEnvironmentVariable("GALVOTEC_POS_MIGRATIONS") ?? DefaultLocalDb;
        DbContextOptionsBuilder<PosDbContext> options = new DbContextOptionsBuilder<PosDbContext>();
        // Migrations are looked up in the assembly holding PosDbContext, so they must live beside
        // the context.
        options.UseSqlServer(cs, sql => sql.MigrationsAssembly(typeof(PosDbContext).Assembly.FullName));
        return new PosDbContext(options.Options);
    }
}
#nullable restore
