using Galvotec.Pos.Core.Delivery;
using Galvotec.Pos.Data;
using Galvotec.Pos.Data.Fiscal;
using Galvotec.Pos.Server.Update;
using Microsoft.Extensions.DependencyInjection;

namespace Galvotec.Tests.Server;

/// <summary>The update-safety snapshot, read through the started server's services.</summary>
[Collection(nameof(Galvotec.Pos.Data.Security.FieldEncryption))]
public sealed class UpdateSafetyTests(SqliteStartTests.Server server) : IClassFixture<SqliteStartTests.Server>
{
    [Fact]
    public async Task A_running_fiscal_job_blocks_an_update_and_an_undelivered_channel_order_does_not()
    {
        await server.HealthAsync(server.CreateClient());
        using (var scope = server.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
            db.FiscalJobs.Add(new FiscalJob(Guid.NewGuid(), 1, 1, null, 0, 60, Guid.NewGuid(), Guid.NewGuid(), null, DateTimeOffset.UtcNow));
            var delivery = new ChannelOrder(Guid.NewGuid(), Guid.NewGuid(), default, "C-1", "S-1", null, default, default, 10m, 0m,
                null, null, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, null, null, false, false, null, null);
            delivery.SetStatus(ChannelOrderStatus.UnDelivered, DateTimeOffset.UtcNow);
            db.ChannelOrders.Add(delivery);
            await db.SaveChangesAsync();
        }

        var snapshot = await server.Services.GetRequiredService<IUpdateSafetyProbe>().SnapshotAsync(CancellationToken.None);
        Assert.Equal((1, 0), (snapshot.RunningFiscalJobs, snapshot.ActiveDeliveryOrders));
    }
}
