using Galvotec.Pos.Delivery.Model;
using Galvotec.Pos.Delivery.Relay;

namespace Galvotec.Tests.Delivery;

public class RelayClientTests
{
    [Fact]
    public async Task Status_updates_sent_while_offline_are_queued_once_and_kept_on_disk()
    {
        var dir = Path.Combine(Path.GetTempPath(), "galvotec-outbox-" + Guid.NewGuid().ToString("N"));
        try
        {
            var options = new RelayClientOptions { OutboxCapacity = 1 };
            await using var client = new DeliveryRelayClient(options, new NoTokens(), new FileRelayOutboxStore(dir));
            var update = new RelayStatusUpdate { UpdateId = Guid.NewGuid(), OrderId = Guid.NewGuid(), Status = DeliveryOrderStatus.Accepted, PreparationMinutes = 20 };

            var result = await client.SendStatusAsync(update);
            await client.SendStatusAsync(update);

            Assert.True(result.Queued);
            Assert.False(result.Accepted);
            Assert.Equal(1, client.PendingOutboxCount);
            var stored = Assert.Single(await new FileRelayOutboxStore(dir).LoadAsync());
            Assert.Equal((update.UpdateId, DeliveryOrderStatus.Accepted, 20), (stored.UpdateId, stored.Status, stored.PreparationMinutes));
            Assert.NotEqual(default, stored.RequestedAt);

            await Assert.ThrowsAsync<InvalidOperationException>(() => client.SendStatusAsync(
                new RelayStatusUpdate { UpdateId = Guid.NewGuid(), Status = DeliveryOrderStatus.Ready }));
            await Assert.ThrowsAsync<InvalidOperationException>(() => client.SyncMenuAsync(new Galvotec.Pos.Delivery.Menu.MenuSnapshot()));
        }
        finally
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public async Task A_status_sent_before_start_keeps_the_updates_stored_by_the_last_run()
    {
        var dir = Path.Combine(Path.GetTempPath(), "galvotec-outbox-" + Guid.NewGuid().ToString("N"));
        try
        {
            var earlier = new RelayStatusUpdate { UpdateId = Guid.NewGuid(), OrderId = Guid.NewGuid(), Status = DeliveryOrderStatus.Accepted };
            await new FileRelayOutboxStore(dir).SaveAsync([earlier]);
            await using var client = new DeliveryRelayClient(new RelayClientOptions(), new NoTokens(), new FileRelayOutboxStore(dir));
            var update = new RelayStatusUpdate { UpdateId = Guid.NewGuid(), OrderId = earlier.OrderId, Status = DeliveryOrderStatus.Ready };

            await client.SendStatusAsync(update);

            var stored = await new FileRelayOutboxStore(dir).LoadAsync();
            Assert.Equal([earlier.UpdateId, update.UpdateId], stored.Select(u => u.UpdateId));
        }
        finally
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        }
    }

    private sealed class NoTokens : IRelayTokenProvider
    {
        public Task<string> GetTokenAsync(CancellationToken ct = default) => throw new InvalidOperationException("no relay in tests");
        public void Invalidate() { }
    }
}
