using System.Security.Claims;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Core.Entities;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Inventory;
using Galvotec.Pos.Server.Realtime;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Options;

namespace Galvotec.Tests.Server;

/// <summary>Stock adjustment and expiry alert settings, and the hub rooms a connection joins, on a server started as <see cref="SqliteStartTests"/> does.</summary>
[Collection(nameof(Galvotec.Pos.Data.Security.FieldEncryption))]
public sealed class InventoryAndRealtimeTests(SqliteStartTests.Server server) : IClassFixture<SqliteStartTests.Server>
{
    [Fact]
    public async Task A_stock_manager_adjusts_an_item_when_the_setting_asks_no_approval()
    {
        await server.HealthAsync(server.CreateClient());
        using var scope = server.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
        var role = new Role("Depo", [Permission.StockView, Permission.StockManage]);
        db.Roles.Add(role);
        var user = new User("Depo Sorumlusu", "4826", role.Id, DateTimeOffset.UtcNow, mustChangePin: false);
        db.Users.Add(user);
        await db.SaveChangesAsync();
        var item = await db.StockItems.AsNoTracking().FirstAsync();
        var warehouse = await db.Warehouses.AsNoTracking().FirstAsync();

        scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext
        {
            RequestServices = scope.ServiceProvider,
            User = new ClaimsPrincipal(new ClaimsIdentity([new Claim(PosClaimTypes.UserId, user.Id.ToString())], "test")),
        };
        var doc = await scope.ServiceProvider.GetRequiredService<InventoryService>().AdjustItemAsync(item.Id,
            new StockItemAdjustRequest { WarehouseId = warehouse.Id, CountedQuantity = 3m }, CancellationToken.None);
        Assert.NotEqual(Guid.Empty, doc.Id);
    }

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
