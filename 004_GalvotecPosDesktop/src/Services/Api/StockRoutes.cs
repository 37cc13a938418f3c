using System.Globalization;

namespace Galvotec.Pos.Desktop.Services.Api;

/// <summary>
/// Trasy magazynu — pozycje, magazyny, dostawcy, receptury, dokumenty, inwentaryzacja.
/// </summary>
public static class StockRoutes
{
    public static string Item(Guid id) => $"{ApiRoutes.StockItems}/{id}";
    public static string ItemMenuLink(Guid id) => string.Format(CultureInfo.InvariantCulture, ApiRoutes.StockItemMenuLinkFormat, id);
    public static string ItemCard(Guid id) => string.Format(CultureInfo.InvariantCulture, ApiRoutes.StockItemCardFormat, id);
    public static string ItemAdjust(Guid id) => string.Format(CultureInfo.InvariantCulture, ApiRoutes.StockItemAdjustFormat, id);
    public static string ItemCost(Guid id) => string.Format(CultureInfo.InvariantCulture, ApiRoutes.StockItemCostFormat, id);
    public static string Warehouse(Guid id) => $"{ApiRoutes.StockWarehouses}/{id}";
    public static string Supplier(Guid id) => $"{ApiRoutes.StockSuppliers}/{id}";
    public static string Recipe(Guid id) => $"{ApiRoutes.StockRecipes}/{id}";
    public static string ModifierEffects(Guid modifierId) => $"{ApiRoutes.StockModifierEffects}/{modifierId}";
    public static string Document(Guid id) => $"{ApiRoutes.StockDocuments}/{id}";
    public static string DocumentReverse(Guid id) => string.Format(CultureInfo.InvariantCulture, ApiRoutes.StockDocumentReverseFormat, id);
    public static string Count(Guid id) => string.Format(CultureInfo.InvariantCulture, ApiRoutes.StockCountFormat, id);
    public static string CountLines(Guid id) => Count(id) + "/lines";
    public static string CountApprove(Guid id) => Count(id) + "/approve";
    public static string CountCancel(Guid id) => Count(id) + "/cancel";
    public static string DeliveryRelayRejectionAck(Guid id) => string.Format(CultureInfo.InvariantCulture, ApiRoutes.DeliveryRelayRejectionAckFormat, id);

    public const string Warehouses = ApiRoutes.StockWarehouses;
    public const string Suppliers = ApiRoutes.StockSuppliers;
    public const string Recipes = ApiRoutes.StockRecipes;
    public const string ModifierEffectsList = ApiRoutes.StockModifierEffects;
    public const string Documents = ApiRoutes.StockDocuments;
    public const string DocPurchase = "/api/v1/stock/purchases";
    public const string DocOpening = "/api/v1/stock/openings";
    public const string DocTransfer = "/api/v1/stock/transfers";
    public const string DocWaste = "/api/v1/stock/waste";
    public const string DocSupplierReturn = "/api/v1/stock/supplier-returns";
    public const string DocBranchTransferOut = "/api/v1/stock/branch-transfers/out";
    public const string DocBranchTransferIn = "/api/v1/stock/branch-transfers/in";
    public const string Counts = "/api/v1/stock/counts";
    public const string Levels = "/api/v1/stock/levels";
    public const string Movements = "/api/v1/stock/movements";
    public const string ChainVerify = "/api/v1/stock/movements/verify";
    public const string Alerts = "/api/v1/stock/alerts";
    public const string MenuSetup = "/api/v1/stock/menu-setup";
    public const string SupplierBalances = "/api/v1/stock/supplier-balances";
    public const string SupplierPayments = "/api/v1/stock/supplier-payments";
    public const string VarianceReport = "/api/v1/stock/reports/variance";
    public const string PurchaseReport = "/api/v1/stock/reports/purchases";
    public const string ProfitabilityReport = "/api/v1/stock/reports/profitability";
    public const string RecipeCostReport = "/api/v1/stock/reports/recipe-costs";
}
