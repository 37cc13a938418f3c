namespace Galvotec.Pos.Server.Security;

/// <summary>
/// İşlem bağlamı (<see cref="OpContextFactory"/>) ve denetim kaydı için satın alma ve QR menü
/// işlem adları; <c>...NotFound</c> adları bulunamayan kaydın türüdür.
/// </summary>
public static class OperationCodes
{
    public const string PurchaseView = "purchase.view";
    public const string PurchaseUpdate = "purchase.update";
    public const string PurchasePost = "purchase.post";
    public const string PurchaseCancel = "purchase.cancel";
    public const string PurchaseSend = "purchase.send";
    public const string PurchaseReceive = "purchase.receive";
    public const string PurchaseRevert = "purchase.revert";

    public const string PurchaseNotFound = "Satın alma taslağı";
    public const string StockItemNotFound = "Stok kalemi";
    public const string SupplierNotFound = "Tedarikçi";
    public const string WarehouseNotFound = "Depo";
    public const string InventoryDocumentLineRequired = "stock_document_lines_required";

    public const string QrMenuPublish = "qrmenu.publish";
    public const string QrMenuSettingsUpdate = "qrmenu.settings.update";
    public const string QrMenuLogoSet = "qrmenu.logo.set";
    public const string QrMenuLogoRemove = "qrmenu.logo.remove";
    public const string QrMenuProductUpdate = "qrmenu.product.update";
    public const string QrMenuProductSoldOut = "qrmenu.product.sold-out";
    public const string QrMenuProductResume = "qrmenu.product.resume";
    public const string QrMenuImageSet = "qrmenu.image.set";
    public const string QrMenuImageRemove = "qrmenu.image.remove";
    public const string QrRequestAccept = "qrrequest.accept";
    public const string QrRequestReject = "qrrequest.reject";
    public const string QrRequestSeen = "qrrequest.seen";
    public const string QrRequestSettingsUpdate = "qrrequest.settings.update";
}
