using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Delivery;
using Galvotec.Pos.Contracts.Import;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.CallerId;
using Galvotec.Pos.Server.Import;
using Galvotec.Pos.Server.Integration.Delivery;
using Galvotec.Pos.Server.Inventory;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Galvotec.Tests.Server;

/// <summary>Service permission checks, called through DI scopes as a signed-in user whose role lacks the right.</summary>
[Collection(nameof(Galvotec.Pos.Data.Security.FieldEncryption))]
public sealed class PermissionChecksTests(SqliteStartTests.Server server) : IClassFixture<SqliteStartTests.Server>
{
    [Fact]
    public async Task An_order_taker_with_stock_view_can_neither_unblock_callers_nor_import_stock()
    {
        using var scope = server.SignIn(await server.UserWithRoleAsync(Permission.OrderCreate, Permission.StockView));

        // Unblocking needs the same manage right as blocking.
        await Assert.ThrowsAsync<PermissionDeniedException>(() =>
            scope.ServiceProvider.GetRequiredService<IncomingCallService>().UnblockAsync(Guid.NewGuid()));
        // Importing stock items creates and changes them, so it needs the stock manage right.
        var file = new ImportFileRequest { FileName = "stock.csv", ContentBase64 = Convert.ToBase64String(ImportService.Template(ImportKind.StockItems)) };
        await Assert.ThrowsAsync<PermissionDeniedException>(() =>
            scope.ServiceProvider.GetRequiredService<ImportService>().ApplyAsync(ImportKind.StockItems, file, CancellationToken.None));
    }

    [Fact]
    public async Task A_menu_manager_saves_channel_menu_mappings()
    {
        using var scope = server.SignIn(await server.UserWithRoleAsync(Permission.ManageMenu));
        await scope.ServiceProvider.GetRequiredService<DeliveryOrderService>().UpsertMenuMappingsAsync(new UpsertChannelMenuMappingsRequest(), CancellationToken.None);
    }

    [Fact]
    public async Task A_stock_manager_adjusts_an_item_when_the_setting_asks_no_approval()
    {
        using var scope = server.SignIn(await server.UserWithRoleAsync(Permission.StockView, Permission.StockManage));
        var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
        var item = await db.StockItems.AsNoTracking().FirstAsync();
        var warehouse = await db.Warehouses.AsNoTracking().FirstAsync();
        var doc = await scope.ServiceProvider.GetRequiredService<InventoryService>().AdjustItemAsync(item.Id,
            new StockItemAdjustRequest { WarehouseId = warehouse.Id, CountedQuantity = 3m }, CancellationToken.None);
        Assert.NotEqual(Guid.Empty, doc.Id);
    }
}
