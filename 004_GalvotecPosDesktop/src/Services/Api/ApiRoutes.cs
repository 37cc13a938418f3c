using Galvotec.Pos.Contracts;

namespace Galvotec.Pos.Desktop.Services.Api;

/// <summary>Base routes of the server's API that ClientRoutes and StockRoutes build on ({0} = id).</summary>
public static class ApiRoutes
{
    public const string ClientOrders = PosApi.Routes.Orders;
    public const string TablesRead = PosApi.Routes.Tables;
    public const string CustomersRead = PosApi.Routes.Customers;
    public const string Users = PosApi.Routes.Users;

    public const string CashSessions = PosApi.Routes.CashSessions;
    public const string CashSessionsCurrent = CashSessions + "/current";
    public const string CashSessionsOpen = CashSessions + "/open";

    public const string CashOps = "/api/fiscal/cash-ops";
    public const string CashOpsOpenWithdrawals = CashOps + "/withdrawals/open";
    /// <summary>Followed by the movement id and "/settle".</summary>
    public const string CashOpsSettle = CashOps + "/withdrawals/";
    public const string CashOpsWithdrawalReport = CashOps + "/withdrawals/report";
    public const string CashOpsWithdrawalSettings = CashOps + "/withdrawals/settings";
    public const string CashOpsOwnerReport = CashOps + "/owner-draw/report";
    /// <summary>Followed by the movement id and "/reverse".</summary>
    public const string CashOpsReverse = CashOps + "/owner-draw/";
    public const string CashOpsRegisters = CashOps + "/registers";
    public const string CashOpsOwnerAccounts = CashOps + "/owner-accounts";

    public const string FiscalRecoveryResolveFormat = PosApi.Routes.FiscalRecoveryResolveTemplate;
    public const string FiscalDocumentFormat = PosApi.Routes.FiscalDocumentTemplate;
    public const string PrintBillFormat = PosApi.Routes.PrintBillTemplate;
    public const string OrderLoyaltyFormat = PosApi.Routes.OrderLoyaltyTemplate;
    public const string ProductImageFormat = PosApi.Routes.ProductImageTemplate;
    public const string PrintJobs = PosApi.Routes.PrintingJobs;

    public const string DeliveryOrders = PosApi.Routes.DeliveryOrders;
    public const string DeliveryMappings = PosApi.Routes.DeliveryMenuMappings;
    public const string DeliveryRelayRejectionAckFormat = PosApi.Routes.DeliveryRelayRejectionAckTemplate;

    public const string StockItems = PosApi.Routes.StockItems;
    public const string StockItemMenuLinkFormat = PosApi.Routes.StockItemMenuLinkTemplate;
    public const string StockItemCardFormat = PosApi.Routes.StockItemCardTemplate;
    public const string StockItemAdjustFormat = PosApi.Routes.StockItemAdjustTemplate;
    public const string StockItemCostFormat = PosApi.Routes.StockItemCostTemplate;
    public const string StockWarehouses = PosApi.Routes.StockWarehouses;
    public const string StockSuppliers = PosApi.Routes.StockSuppliers;
    public const string StockRecipes = PosApi.Routes.StockRecipes;
    public const string StockModifierEffects = PosApi.Routes.StockModifierEffects;
    public const string StockDocuments = PosApi.Routes.StockDocuments;
    public const string StockDocumentReverseFormat = PosApi.Routes.StockDocumentReverseTemplate;
    public const string StockCountFormat = PosApi.Routes.StockCountTemplate;
}
