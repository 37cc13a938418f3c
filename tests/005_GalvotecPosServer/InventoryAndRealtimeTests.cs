using System.Security.Claims;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Inventory;
using Galvotec.Pos.Server.Realtime;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Options;

namespace Galvotec.Tests.Server;

/// <summary>Expiry alert settings, and the hub rooms a connection joins, on a server started as <see cref="SqliteStartTests"/> does.</summary>
[Collection(nameof(Galvotec.Pos.Data.Security.FieldEncryption))]
public sealed class InventoryAndRealtimeTests(SqliteStartTests.Server server) : IClassFixture<SqliteStartTests.Server>
{
    [Fact]
    public void Expiry_alert_days_are_read_from_the_inventory_section()
    {
        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { [StockExpiryAlertOptions.Section + ":ExpiryAlertDays"] = "3" }).Build());
        services.AddPosInventory(new HostingEnvironment { EnvironmentName = "Production" });
        using var provider = services.BuildServiceProvider();
        Assert.Equal(3, provider.GetRequiredService<IOptions<StockExpiryAlertOptions>>().Value.ExpiryAlertDays);
    }

    [Fact]
    public async Task A_menu_manager_connection_joins_the_room_menu_package_notices_go_to()
    {
        await server.HealthAsync(server.CreateClient());
        var groups = new Groups();
        var hub = new PosHub(server.Services.GetRequiredService<ServerLicense>(), new HubConnectionRegistry(),
            server.Services.GetRequiredService<IServiceScopeFactory>())
        {
            Context = new Caller(new ClaimsPrincipal(new ClaimsIdentity(
            [
                new Claim(PosClaimTypes.UserId, Guid.NewGuid().ToString()),
                new Claim(PosClaimTypes.DeviceId, Guid.NewGuid().ToString()),
                new Claim(PosClaimTypes.Permission, Permission.ManageMenu.ToString()),
            ], "test"))),
            Groups = groups,
        };
        await hub.OnConnectedAsync();
        Assert.Contains(PosHub.PermissionGroup(Permission.ManageMenu), groups.Joined);
    }

    private sealed class Groups : IGroupManager
    {
        public List<string> Joined { get; } = [];

        public Task AddToGroupAsync(string connectionId, string groupName, CancellationToken cancellationToken = default)
        {
            Joined.Add(groupName);
            return Task.CompletedTask;
        }

        public Task RemoveFromGroupAsync(string connectionId, string groupName, CancellationToken cancellationToken = default)
        {
            Joined.Remove(groupName);
            return Task.CompletedTask;
        }
    }

    private sealed class Caller(ClaimsPrincipal user) : HubCallerContext
    {
        public override string ConnectionId => "c1";
        public override string? UserIdentifier => null;
        public override ClaimsPrincipal? User => user;
        public override IDictionary<object, object?> Items { get; } = new Dictionary<object, object?>();
        public override IFeatureCollection Features { get; } = new FeatureCollection();
        public override CancellationToken ConnectionAborted => CancellationToken.None;
        public override void Abort() { }
    }
}
