/*
 * Builds the relative paths for the stock API. Methods insert an id into a contract route, either
 * by appending it after a slash or by filling a {0} format slot under the invariant culture. The
 * constants pass list and document-type routes through unchanged. Count(id) is the prefix that the
 * lines, approve and cancel routes extend.
 */
using System.Globalization;
using Galvotec.Pos.Contracts;

namespace Galvotec.Pos.Desktop.Services.Api;

/// <summary>
/// Trasy magazynu — pozycje, magazyny, dostawcy, receptury, dokumenty, inwentaryzacja.
/// </summary>
public static class StockRoutes
{
    /// <summary>
    /// Plain concatenation gives StockItems, a slash and the id; the item sub-routes below instead
    /// rely on contract format strings to place the id.
    /// </summary>
    public static string Item(Guid id) => $"{ApiRoutes.StockItems}/{id}";
    /// <summary>
    /// The invariant culture keeps the formatted id from depending on the workstation's regional
    /// settings.
    /// </summary>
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
    /// <summary>
    /// The count route comes from a format string, and the three methods after it append their
    /// action segment to that formatted result, e.g. Count(id)/approve.
    /// </summary>
    public static string Count(Guid id) => string.Format(CultureInfo.InvariantCulture, ApiRoutes.StockCountFormat, id);
    public static string CountLines(Guid id) => Count(id) + "/lines";
    public static string CountApprove(Guid id) => Count(id) + "/approve";
    public static string CountCancel(Guid id) => Count(id) + "/cancel";
    /// <summary>
    /// Sits among the stock routes although its template is a delivery relay one; it is formatted
    /// the same way.
    /// </summary>
    public static string DeliveryRelayRejectionAck(Guid id) => string.Format(CultureInfo.InvariantCulture, ApiRoutes.DeliveryRelayRejectionAckFormat, id);

    /// <summary>
    /// Warehouses, Suppliers, Recipes, ModifierEffectsList and Documents hold the same base values
    /// that the id methods above append to, so a list request and a single-item request share one
    /// prefix.
    /// </summary>
    public const string Warehouses = ApiRoutes.StockWarehouses;
    public const string Suppliers = ApiRoutes.StockSuppliers;
    public const string Recipes = ApiRoutes.StockRecipes;
    public const string ModifierEffectsList = ApiRoutes.StockModifierEffects;
    public const string Documents = ApiRoutes.StockDocuments;
    public const string DocPurchase = PosApi.Routes.StockPurchases;
    public const string DocOpening = PosApi.Routes.StockOpening;
    public const string DocTransfer = PosApi.Routes.StockTransfers;
    public const string DocWaste = PosApi.Routes.StockWaste;
    public const string DocSupplierReturn = PosApi.Routes.StockReturns;
    public const string DocBranchTransferOut = PosApi.Routes.StockBranchTransfersOut;
    public const string DocBranchTransferIn = PosApi.Routes.StockBranchTransfersIn;
    public const string Counts = PosApi.Routes.StockCounts;
    public const string Levels = PosApi.Routes.StockLevels;
    public const string Movements = PosApi.Routes.StockMovements;
    public const string ChainVerify = PosApi.Routes.StockChainVerify;
    public const string Alerts = PosApi.Routes.StockAlerts;
    public const string MenuSetup = PosApi.Routes.StockSetupMenu;
    public const string SupplierBalances = PosApi.Routes.StockSupplierBalances;
    public const string SupplierPayments = PosApi.Routes.StockSupplierPayments;
    public const string VarianceReport = PosApi.Routes.StockReportVariance;
    public const string PurchaseReport = PosApi.Routes.StockReportPurchases;
    public const string ProfitabilityReport = PosApi.Routes.StockReportProfitability;
    public const string RecipeCostReport = PosApi.Routes.StockReportRecipeCosts;
}
