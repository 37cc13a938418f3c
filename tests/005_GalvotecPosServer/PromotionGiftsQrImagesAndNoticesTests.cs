using System.Security.Claims;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Notifications;
using Galvotec.Pos.Server.Promotions;
using Galvotec.Pos.Server.QrMenu;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Galvotec.Tests.Server;

/// <summary>
/// Promotion gift lines once no rule is active, the QR menu's category thumbnails, and the open
/// order notice, on a server started as <see cref="SqliteStartTests"/> does.
/// </summary>
[Collection(nameof(Galvotec.Pos.Data.Security.FieldEncryption))]
public sealed class PromotionGiftsQrImagesAndNoticesTests(SqliteStartTests.Server server) : IClassFixture<SqliteStartTests.Server>
{
    [Fact]
    public async Task A_gift_line_is_voided_once_no_promotion_rule_is_active()
    {
        using var connection = new SqliteConnection("DataSource=:memory:");
        connection.Open();
        await using var db = new PosDbContext(new DbContextOptionsBuilder<PosDbContext>().UseSqlite(connection).Options);
        db.Database.EnsureCreated();
        var services = new ServiceCollection().AddSingleton(new PromotionRuleCache(TimeProvider.System)).BuildServiceProvider();
        var ctx = OpContext.System(DateTimeOffset.Now);
        var order = Order.Open(new OrderOpenSpec(1, DateOnly.FromDateTime(DateTime.Today), OrderType.TakeAway), ctx);
        var gift = order.AddPromotionGiftLine(new OrderLineDraft(Guid.NewGuid(), "Ayran", null, null, 30m, 10m, 1m, [], null, null, "Mutfak"), ctx);

        await new PromotionSaveHook(services).EvaluateAsync(db, order, ctx.Now, CancellationToken.None);

        Assert.True(gift.IsVoided);
        Assert.Equal(0m, order.TotalAmount);
    }

    [Fact]
    public async Task A_category_thumbnail_is_saved_read_and_deleted()
    {
        var data = Directory.CreateTempSubdirectory("galvotec-qr-").FullName;
        var images = new QrMenuImageFiles(data);
        var target = QrMenuImageFiles.CategoryThumbTarget(Guid.NewGuid());

        await images.SaveAsync(target, "image/png", [1, 2, 3], CancellationToken.None);
        Assert.Equal([1, 2, 3], images.Read(target)!.Value.Bytes);
        images.Delete(target);
        Assert.Null(images.Read(target));
        Directory.Delete(data, recursive: true);
    }

    [Fact]
    public async Task The_stale_open_order_notice_tells_the_hours_it_has_been_open()
    {
        await server.HealthAsync(server.CreateClient());
        using var scope = server.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
        var ctx = OpContext.System(DateTimeOffset.Now.AddHours(-50));
        db.Orders.Add(Order.Open(new OrderOpenSpec(901, DateOnly.FromDateTime(DateTime.Today).AddDays(-3), OrderType.TakeAway), ctx));
        await db.SaveChangesAsync();

        var user = new ClaimsPrincipal(new ClaimsIdentity([new Claim(PosClaimTypes.Permission, nameof(Permission.OrderCreate))], "test"));
        var summary = await scope.ServiceProvider.GetRequiredService<NotificationSummaryService>().GetAsync(user, CancellationToken.None);

        var notice = Assert.Single(summary.Items, i => i.Kind == NotificationKindIds.OrderInProgress);
        Assert.EndsWith("(50 saattir)", notice.Detail);
    }
}
