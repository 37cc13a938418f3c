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
}
