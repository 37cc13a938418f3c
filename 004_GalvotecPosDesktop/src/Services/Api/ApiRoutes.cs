namespace Galvotec.Pos.Desktop.Services.Api;

/// <summary>Base routes of the server's API that ClientRoutes and StockRoutes build on ({0} = id).</summary>
public static class ApiRoutes
{
    public const string ClientOrders = "/api/v1/orders";
    public const string TablesRead = "/api/v1/floor/tables";
    public const string CustomersRead = "/api/v1/customers";
    public const string Users = "/api/v1/users";

    public const string CashSessions = "/api/v1/cash-sessions";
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

    public const string FiscalRecoveryResolveFormat = "/api/v1/fiscal/recovery/{0}/resolve";
    public const string FiscalDocumentFormat = "/api/v1/orders/{0}/fiscal-document";
    public const string PrintBillFormat = "/api/v1/orders/{0}/print-bill";
    public const string OrderLoyaltyFormat = "/api/v1/orders/{0}/loyalty";
    public const string ProductImageFormat = "/api/v1/menu/products/{0}/image";
    public const string PrintJobs = "/api/v1/printing/jobs";

    public const string DeliveryOrders = "/api/v1/delivery/orders";
    public const string DeliveryMappings = "/api/v1/delivery/menu-mappings";
    public const string DeliveryRelayRejectionAckFormat = "/api/v1/delivery/relay/rejections/{0}/ack";

    public const string StockItems = "/api/v1/stock/items";
    public const string StockItemMenuLinkFormat = StockItems + "/{0}/menu-link";
    public const string StockItemCardFormat = StockItems + "/{0}/card";
    public const string StockItemAdjustFormat = StockItems + "/{0}/adjust";
    public const string StockItemCostFormat = StockItems + "/{0}/cost";
    public const string StockWarehouses = "/api/v1/stock/warehouses";
    public const string StockSuppliers = "/api/v1/stock/suppliers";
    public const string StockRecipes = "/api/v1/stock/recipes";
    public const string StockModifierEffects = "/api/v1/stock/modifier-effects";
    public const string StockDocuments = "/api/v1/stock/documents";
    public const string StockDocumentReverseFormat = StockDocuments + "/{0}/reverse";
    public const string StockCountFormat = "/api/v1/stock/counts/{0}";
}
