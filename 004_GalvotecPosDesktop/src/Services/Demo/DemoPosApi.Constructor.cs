namespace Galvotec.Pos.Desktop.Services.Demo;

using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Contracts.Customers;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Health;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.Loyalty;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Notifications;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Desktop.Services.Api;

using Galvotec.Pos.Contracts.CustomerDisplay;
using Galvotec.Pos.Contracts.Delivery;
using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Contracts.Backup;
using Galvotec.Pos.Contracts.Promotions;

/// <summary>
/// <see cref="IPosApi"/>'nin geliştirme modu implementasyonu — "demo/offline mod".
/// <para>
/// Test için gömülü bellek içi veri döndürür.
/// </para>
/// </summary>
public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    /// <summary>
    /// <paramref name="seedOrders"/> <c>false</c> ise başlangıçta örnek müşteri,
    /// kampanya ve sipariş verisi yüklenmez.
    /// </summary>
    public DemoPosApi(
        ISessionContext session,
        DemoRealtimeService? realtime = null,
        bool seedOrders = true)
    {
        _session = session;
        _realtime = realtime;
        // Reference data and Z-report fix approvals are seeded first, before the menu and any
        // sample orders.
        SeedReference();
        SeedZReportFixApprovals();
        SeedMenu();
        // When the flag is false, customers, retention campaigns and orders are all skipped
        // together, and only reference data, the menu, the floor and stock are filled.
        if (seedOrders)
        {
            SeedCustomers();
            SeedRetentionCampaigns();
            SeedOrders();
        }
        // The floor is seeded after the optional order block and receives the same flag, so its
        // setup can depend on whether sample orders were loaded.
        SeedFloor(seedOrders);
        SeedStock();
    }
}
