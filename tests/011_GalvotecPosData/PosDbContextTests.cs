using System.Security.Cryptography;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Purchasing;
using Galvotec.Pos.Core.Auditing;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Delivery;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Core.Inventory.Forecast;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Data.Idempotency;
using Galvotec.Pos.Data.Inventory;
using Galvotec.Pos.Data.Purchasing;
using Galvotec.Pos.Data.Security;
using Galvotec.Pos.Data.Seed;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations.Operations;

namespace Galvotec.Tests.Data;

/// <summary>
/// PosDbContext on the SQLite stand-in: one in-memory database per test, its schema built from the
/// model. The tests configure the process-wide FieldEncryption, so they run in its collection.
/// </summary>
[Collection(nameof(FieldEncryption))]
public sealed class PosDbContextTests : IDisposable
{
    private static readonly AesGcmFieldProtector Protector =
        new(Enumerable.Repeat((byte)7, 32).ToArray(), Enumerable.Repeat((byte)9, 32).ToArray());

    private readonly SqliteConnection _connection = new("DataSource=:memory:");

    public PosDbContextTests()
    {
        FieldEncryption.Configure(Protector);
        _connection.Open();
        using var db = NewContext();
        db.Database.EnsureCreated();
    }

    public void Dispose() => _connection.Dispose();

    private PosDbContext NewContext(IStockConsumptionPolicy? policy = null) =>
        new(new DbContextOptionsBuilder<PosDbContext>().UseSqlite(_connection).Options, stockPolicy: policy);

    [Fact]
    public async Task Schema_from_the_model_takes_the_base_data_once()
    {
        await using (var db = NewContext())
        {
            await DbSeeder.EnsureBaseDataAsync(db, "Deneme Lokanta");
            await DbSeeder.EnsureBaseDataAsync(db, "Başka Ad");
        }

        await using var check = NewContext();
        var roles = await check.Roles.OrderBy(r => r.Name).ToListAsync();
        Assert.Equal([DbSeeder.WaiterRoleName, DbSeeder.CashierRoleName, DbSeeder.AdminRoleName], roles.Select(r => r.Name));
        Assert.True(roles.Single(r => r.IsSystem).Has(Permission.ManageUsers));
        var settings = await check.Settings.SingleAsync();
        Assert.Equal("Deneme Lokanta", settings.RestaurantName);
        // Every seeded row went through the audit chain.
        Assert.Equal(4, await check.AuditLogs.CountAsync());
    }

    [Fact]
    public async Task Demo_data_seeds_menu_users_and_opening_stock_once()
    {
        await using var db = NewContext();
        db.TaxRates.AddRange(new TaxRate("KDV 10", 10m), new TaxRate("KDV 20", 20m));
        await db.SaveChangesAsync();
        await DbSeeder.SeedDemoAsync(db, DateTimeOffset.Now);
        var movements = await db.StockMovements.CountAsync();
        await DbSeeder.SeedDemoAsync(db, DateTimeOffset.Now);

        Assert.Equal(3, await db.Users.CountAsync());
        Assert.True(await db.Recipes.AnyAsync());
        Assert.NotEqual(0, movements);
        Assert.Equal(movements, await db.StockMovements.CountAsync());
        Assert.True(StockChain.Verify(await db.StockMovements.OrderBy(m => m.Sequence).ToListAsync()).IsValid);
    }

    [Fact]
    public async Task Audited_saves_continue_the_chain_from_the_last_row()
    {
        await using (var db = NewContext())
        {
            db.TaxRates.Add(new TaxRate("KDV 10", 10m));
            await db.SaveChangesAsync();
        }
        await using (var db = NewContext())
        {
            var rate = await db.TaxRates.SingleAsync();
            rate.Update("KDV 20", 20m, true);
            db.AddSecurityEvent("test.event", "TaxRate", rate.Id.ToString());
            await db.SaveChangesAsync();
        }

        await using var check = NewContext();
        var chain = await check.AuditLogs.OrderBy(a => a.Sequence).ToListAsync();
        Assert.Equal([1L, 2L, 3L], chain.Select(a => a.Sequence));
        // The security event was added first, so it is sealed ahead of the update row.
        Assert.Equal([AuditAction.Added, AuditAction.Security, AuditAction.Modified], chain.Select(a => a.Action));
        Assert.Contains("KDV 20", chain[2].Changes);
        Assert.True(AuditChain.Verify(chain, AuditChain.ZeroHash).IsValid);
    }

    [Fact]
    public async Task A_failed_save_unseals_its_rows_so_a_retry_seals_them_again()
    {
        await using var db = NewContext();
        db.IdempotencyRecords.Add(new IdempotencyRecord("scope", new string('a', 64), 200, "{}", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow));
        await db.SaveChangesAsync();

        var duplicate = new IdempotencyRecord("scope", new string('b', 64), 200, "{}", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow);
        db.IdempotencyRecords.Add(duplicate);
        db.AddSecurityEvent("test.event", "Scope", "scope");
        await Assert.ThrowsAsync<DbUpdateException>(() => db.SaveChangesAsync());

        var pending = db.ChangeTracker.Entries<AuditLog>().Single().Entity;
        Assert.Equal(("", 0L), (pending.Hash, pending.Sequence));
        db.Entry(duplicate).State = EntityState.Detached;
        await db.SaveChangesAsync();
        Assert.Equal((1L, AuditChain.ZeroHash), (pending.Sequence, pending.PreviousHash));
    }

    [Fact]
    public async Task Sealed_audit_rows_cannot_be_changed()
    {
        await using var db = NewContext();
        db.AddSecurityEvent("test.event", "X", "1");
        await db.SaveChangesAsync();

        db.AuditLogs.Local.Single().Unseal();
        var error = await Assert.ThrowsAsync<DomainException>(() => db.SaveChangesAsync());
        Assert.Equal("record_immutable", error.Code);
    }

    [Fact]
    public async Task A_sent_line_consumes_its_recipe_into_the_stock_chain()
    {
        var now = DateTimeOffset.Now;
        var ctx = OpContext.System(now);
        Guid productId, lineId;
        Order order;
        await using (var db = NewContext())
        {
            var tax = new TaxRate("KDV 10", 10m);
            var category = new Category("Çorbalar");
            var product = new Product(category.Id, "Mercimek Çorbası", 90m, tax.Id);
            var warehouse = new Warehouse("Ana Depo", WarehouseKind.Main, isDefault: true);
            var lentil = new StockItem("Kırmızı mercimek", StockUnit.Kilogram);
            var recipe = new Recipe(product.Id, null);
            recipe.SetLines([(lentil.Id, 60m, StockUnit.Gram, null, 0m)]);
            db.AddRange(tax, category, product, warehouse, lentil, recipe);
            await db.SaveChangesAsync();
            productId = product.Id;

            order = Order.Open(new OrderOpenSpec(1, DateOnly.FromDateTime(now.DateTime), OrderType.TakeAway), ctx);
            lineId = order.AddLine(new OrderLineDraft(productId, "Mercimek Çorbası", null, null, 90m, 10m, 2m, [], null, null, "Mutfak"), ctx).Id;
            db.Orders.Add(order);
            await db.SaveChangesAsync();
        }

        await using (var db = NewContext(new FixedStockConsumptionPolicy(true)))
        {
            db.Attach(order);
            order.SendToKitchen(ctx);
            await db.SaveChangesAsync();
        }

        await using var check = NewContext();
        var movement = await check.StockMovements.SingleAsync();
        Assert.Equal((StockMovementType.Sale, -0.12m, lineId, 1L), (movement.Type, movement.Quantity, movement.OrderLineId!.Value, movement.Sequence));
        Assert.True(StockChain.Verify([movement]).IsValid);
        var state = await check.StockLineStates.SingleAsync();
        Assert.Equal((ConsumptionKind.Sale, 2m), (state.Kind, state.Quantity));
    }

    [Fact]
    public async Task A_purchase_draft_keeps_its_replaced_lines_and_daily_consumption_is_read_by_key()
    {
        var ctx = OpContext.System(new DateTimeOffset(2026, 12, 13, 21, 30, 0, TimeSpan.FromHours(3)));
        var day = DateOnly.FromDateTime(DateTime.Today);
        var flour = new StockItem("Un", StockUnit.Kilogram);
        var sack = flour.AddConversion("Çuval", 25m);
        var draft = new PurchaseDraft(1, day, Guid.NewGuid(), ctx);
        draft.AddLine(flour, 1m, null, null, 10m, 20m);
        await using (var db = NewContext())
        {
            db.AddRange(flour, draft);
            db.Add(new StockDailyConsumption { StockItemId = flour.Id, BusinessDate = day, SaleQuantity = 1.2345m, NetQuantity = -1.2345m, MovementCount = 2 });
            await db.SaveChangesAsync();
        }

        // The service's edit: the tracked draft with its lines, the lines replaced wholesale.
        await using (var db = NewContext())
        {
            var tracked = await db.Set<PurchaseDraft>().Include(d => d.Lines).SingleAsync(d => d.Id == draft.Id);
            tracked.ClearLines();
            tracked.AddLine(flour, 2m, null, sack.Id, 412.5m, 10m, 49.9999m, "Haftalık");
            tracked.MarkSent(ctx);
            await db.SaveChangesAsync();
        }

        await using var check = NewContext();
        var saved = await check.Set<PurchaseDraft>().AsNoTracking().Include(d => d.Lines).SingleAsync();
        var line = Assert.Single(saved.Lines);
        Assert.Equal((PurchaseDraftStatus.Sent, 825m, 82.5m), (saved.Status, saved.NetTotal, saved.VatTotal));
        Assert.Equal((50m, "Çuval", 49.9999m, "Haftalık"), (line.StockQuantity, line.UnitLabel, line.SuggestedStockQuantity!.Value, line.Reason));
        // The draft list sorts and filters by the creation time, which SQLite compares as stored text.
        var listed = await check.Set<PurchaseDraft>().Where(d => d.CreatedAt < ctx.Now.AddTicks(1)).OrderByDescending(d => d.CreatedAt).SingleAsync();
        Assert.Equal(ctx.Now.Offset, listed.CreatedAt.Offset);
        var consumption = await check.Set<StockDailyConsumption>().SingleAsync(c => c.StockItemId == flour.Id && c.BusinessDate == day);
        Assert.Equal((1.2345m, -1.2345m, 2), (consumption.SaleQuantity, consumption.NetQuantity, consumption.MovementCount));
    }

    [Fact]
    public async Task Encrypted_columns_round_trip_and_the_lookup_hash_is_stable()
    {
        await using (var db = NewContext())
        {
            db.IncomingCalls.Add(new IncomingCallRecord(1, null, "0532 111 22 33", DateTimeOffset.Now, null, false));
            db.IncomingCalls.Add(new IncomingCallRecord(2, null, "0532 111 22 33", DateTimeOffset.Now, null, false));
            await db.SaveChangesAsync();
        }

        await using var check = NewContext();
        var stored = await check.Database.SqlQueryRaw<string>("SELECT \"Phone\" AS \"Value\" FROM \"IncomingCalls\"").ToListAsync();
        Assert.All(stored, s => Assert.StartsWith(AesGcmFieldProtector.Prefix, s));
        Assert.NotEqual(stored[0], stored[1]);
        var calls = await check.IncomingCalls.ToListAsync();
        var phone = calls[0].Phone;
        Assert.All(calls, c => Assert.Equal((phone, Protector.LookupHash(phone)), (c.Phone, c.PhoneLookupHash)));
        Assert.DoesNotContain(phone, calls[0].PhoneLookupHash);
    }

    [Fact]
    public void A_value_sealed_under_another_key_does_not_open()
    {
        var other = new AesGcmFieldProtector(new byte[32], new byte[32]);
        Assert.ThrowsAny<CryptographicException>(() => Protector.Unprotect(other.Protect("0532 111 22 33")));
    }

    [Fact]
    public void Built_migrations_stand_once_each_and_are_judged_in_order()
    {
        var known = RestoreSafety.KnownMigrations;
        Assert.Equal(known.Count, known.Distinct().Count());
        var found = MigrationCompatibility.IncompatibilitiesBetween(known[0], known[^1])!;
        Assert.Contains("20261004231716_PaymentDepositLink: ham SQL", found);
        // The closed-day trigger rewrite is a known trigger-only script.
        Assert.DoesNotContain(found, f => f.StartsWith("20261105150000_", StringComparison.Ordinal));
        Assert.Null(MigrationCompatibility.IncompatibilitiesBetween(known[^1], known[0]));
    }

    [Fact]
    public void Rolling_back_the_incoming_calls_migration_drops_the_table_its_up_creates_and_skips_missing_ones()
    {
        var migration = new Galvotec.Pos.Data.Migrations.GelenArama_IncomingCalls();
        Assert.Contains("CREATE TABLE GelenAramalar", Assert.IsType<SqlOperation>(Assert.Single(migration.UpOperations)).Sql);
        var down = Assert.IsType<SqlOperation>(Assert.Single(migration.DownOperations)).Sql;
        Assert.Contains("DROP TABLE IF EXISTS GelenAramalar;", down);
        Assert.Contains("DROP TABLE IF EXISTS IncomingCalls;", down);
    }

    [Fact]
    public void Required_columns_without_default_and_unique_indexes_on_old_columns_are_incompatible()
    {
        var problems = MigrationCompatibility.Incompatibilities(
        [
            new AddColumnOperation { Table = "Orders", Name = "A", ClrType = typeof(int) },
            new AddColumnOperation { Table = "Orders", Name = "B", ClrType = typeof(int), DefaultValue = 0 },
            new CreateIndexOperation { Table = "Orders", Name = "IX_New", Columns = ["B"], IsUnique = true },
            new CreateIndexOperation { Table = "Orders", Name = "IX_Old", Columns = ["B", "OrderNo"], IsUnique = true },
            new DropColumnOperation { Table = "Orders", Name = "C" },
        ]);
        Assert.Equal(3, problems.Count);
        Assert.StartsWith("Orders.A ", problems[0]);
        Assert.EndsWith("IX_Old", problems[1]);
        Assert.Equal("DropColumn", problems[2]);
    }
}
