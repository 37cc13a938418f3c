using System.Globalization;

namespace Galvotec.Pos.Desktop.Services.Api;

/// <summary>
/// Trasy API klienta POS.
/// </summary>
public static class ClientRoutes
{
    public static string Order(Guid id) => $"{ApiRoutes.ClientOrders}/{id}";
    public static string OrderLines(Guid id) => Order(id) + "/lines";
    public static string OrderLine(Guid id, Guid lineId) => $"{ApiRoutes.ClientOrders}/{id}/lines/{lineId}";
    public static string OrderLineVoid(Guid id, Guid lineId) => OrderLine(id, lineId) + "/void";
    public static string OrderLineComp(Guid id, Guid lineId) => OrderLine(id, lineId) + "/comp";
    public static string OrderLineDiscount(Guid id, Guid lineId) => OrderLine(id, lineId) + "/discount";
    public static string OrderDiscount(Guid id) => Order(id) + "/discount";
    public static string OrderSend(Guid id) => Order(id) + "/send";
    public static string OrderTimeCharge(Guid id) => Order(id) + "/time-charge";
    public static string OrderMove(Guid id) => Order(id) + "/move";
    public static string OrderMerge(Guid id) => Order(id) + "/merge";
    public static string OrderSplit(Guid id) => Order(id) + "/split";
    public static string OrderSplitPreview(Guid id) => Order(id) + "/split-preview";
    public static string OrderWaiter(Guid id) => Order(id) + "/waiter";
    public static string OrderRequestBill(Guid id) => Order(id) + "/request-bill";
    public static string OrderClose(Guid id) => Order(id) + "/close";
    public static string OrderPayments(Guid id) => Order(id) + "/payments";
    public static string OrderPaymentVoid(Guid id, Guid paymentId) => Order(id) + $"/payments/{paymentId}/void";
    public static string OrderCancel(Guid id) => Order(id) + "/cancel";
    public static string TableCancelReservation(Guid tableId) => $"{ApiRoutes.TablesRead}/{tableId}/cancel-reservation";
    public static string CashSessionCurrent => ApiRoutes.CashSessionsCurrent;
    public static string CashSessionOpen => ApiRoutes.CashSessionsOpen;
    public static string CashSessionMovements(Guid id) => $"{ApiRoutes.CashSessions}/{id}/movements";
    public static string CashSessionClose(Guid id) => $"{ApiRoutes.CashSessions}/{id}/close";
    public static string CashOpsWithdrawal(Guid id) => $"{ApiRoutes.CashSessions}/{id}/withdrawal";
    public static string CashOpsOwnerDraw(Guid id) => $"{ApiRoutes.CashSessions}/{id}/owner-draw";
    public static string CashOpsOpenWithdrawals => ApiRoutes.CashOpsOpenWithdrawals;
    public static string CashOpsSettle(Guid movementId) => $"{ApiRoutes.CashOpsSettle}{movementId}/settle";
    public static string CashOpsWithdrawalReport => ApiRoutes.CashOpsWithdrawalReport;
    public static string CashOpsWithdrawalSettings => ApiRoutes.CashOpsWithdrawalSettings;
    public static string CashOpsOwnerReport => ApiRoutes.CashOpsOwnerReport;
    public static string CashOpsReverse(Guid movementId) => $"{ApiRoutes.CashOpsReverse}{movementId}/reverse";
    public static string CashOpsRegisters => ApiRoutes.CashOpsRegisters;
    public static string CashOpsRegister(Guid id) => $"{ApiRoutes.CashOpsRegisters}/{id}";
    public static string CashOpsOwnerAccounts => ApiRoutes.CashOpsOwnerAccounts;
    public static string CashOpsOwnerAccount(Guid id) => $"{ApiRoutes.CashOpsOwnerAccounts}/{id}";
    public static string CustomerAddresses(Guid id) => $"{ApiRoutes.CustomersRead}/{id}/addresses";
    public static string UserResetPin(Guid id) => $"{ApiRoutes.Users}/{id}/reset-pin";
    public static string OrderReopen(Guid id) => Order(id) + "/reopen";
    public static string FiscalRecoveryResolve(Guid id) => string.Format(CultureInfo.InvariantCulture, ApiRoutes.FiscalRecoveryResolveFormat, id);
    public static string FiscalDocument(Guid id) => string.Format(CultureInfo.InvariantCulture, ApiRoutes.FiscalDocumentFormat, id);
    public static string PrintBill(Guid id) => string.Format(CultureInfo.InvariantCulture, ApiRoutes.PrintBillFormat, id);
    public static string ProductImage(Guid id) => string.Format(CultureInfo.InvariantCulture, ApiRoutes.ProductImageFormat, id);
    public static string PrintJob(Guid id) => $"{ApiRoutes.PrintJobs}/{id}";
    public static string PrintJobRetry(Guid id) => PrintJob(id) + "/retry";
    public static string DeliveryOrder(Guid id) => $"{ApiRoutes.DeliveryOrders}/{id}";
    public static string DeliveryMapping(Guid id) => $"{ApiRoutes.DeliveryMappings}/{id}";
    public static string OrderLoyalty(Guid id) => string.Format(CultureInfo.InvariantCulture, ApiRoutes.OrderLoyaltyFormat, id);
    public static string LoyaltyCharge(Guid id) => OrderLoyalty(id) + "/charges";
    public static string LoyaltyEarn(Guid id) => OrderLoyalty(id) + "/earns";
    public static string LoyaltyTransactions(Guid id) => OrderLoyalty(id) + "/transactions";
    public static string LoyaltyTransaction(Guid id, Guid txId) => $"{OrderLoyalty(id)}/transactions/{txId}";
    public static string LoyaltyTransactionVoid(Guid id, Guid txId) => LoyaltyTransaction(id, txId) + "/void";
    public static string DeliveryAdvance(Guid id, Contracts.Delivery.DeliveryOrderStatus status) => status switch
    {
        Contracts.Delivery.DeliveryOrderStatus.Accepted => DeliveryOrder(id) + "/accept",
        Contracts.Delivery.DeliveryOrderStatus.Preparing => DeliveryOrder(id) + "/preparing",
        Contracts.Delivery.DeliveryOrderStatus.Ready => DeliveryOrder(id) + "/ready",
        Contracts.Delivery.DeliveryOrderStatus.OnTheWay => DeliveryOrder(id) + "/on-the-way",
        Contracts.Delivery.DeliveryOrderStatus.Delivered => DeliveryOrder(id) + "/delivered",
        _ => throw new ArgumentOutOfRangeException(nameof(status), status, "Brak trasy awansu zamówienia dostawy.")
    };

    // Plain routes and templates ({0} = id; import templates take the kind segment).
    public const string ServerInfo = "/api/v1/system/info";
    public const string RegisterDevice = "/api/v1/auth/devices";
    public const string LoginUsers = "/api/v1/auth/login-users";
    public const string Login = "/api/v1/auth/pin-login";
    public const string ChangePin = "/api/v1/auth/change-pin";
    public const string VerifyApproval = "/api/v1/auth/verify-approval";
    public const string MenuSnapshot = "/api/v1/menu/snapshot";
    public const string MenuCategories = "/api/v1/menu/categories";
    public const string MenuProducts = "/api/v1/menu/products";
    public const string MenuModifierGroups = "/api/v1/menu/modifier-groups";
    public const string MenuTaxRates = "/api/v1/menu/tax-rates";
    public const string Floor = "/api/v1/floor";
    public const string FloorAreas = "/api/v1/floor/areas";
    public const string FloorTables = "/api/v1/floor/tables";
    public const string SettingsTableRent = "/api/v1/floor/table-rent";
    public const string Orders = ApiRoutes.ClientOrders;
    public const string OrderFiscalStatus = ApiRoutes.ClientOrders + "/{0}/fiscal-status";
    public const string CustomerDisplay = "/api/v1/customer-display";
    public const string DeliveryCouriersRoot = "/api/v1/delivery/couriers";
    public const string DeliveryCourierById = DeliveryCouriersRoot + "/{0}";
    public const string ImportTemplateKind = "/api/v1/import/{0}/template";
    public const string ImportPreviewKind = "/api/v1/import/{0}/preview";
    public const string ImportApplyKind = "/api/v1/import/{0}/apply";
    public const string BackupGet = "/api/v1/backup";
    public const string BackupsPassphrase = "/api/v1/backup/passphrase";
    public const string BackupList = "/api/v1/connections/cloud-backup/list";
    public const string BackupUploadNow = "/api/v1/connections/cloud-backup/upload-now";
    public const string BackupRestoreFromCloud = "/api/v1/connections/cloud-backup/restore";
    public const string BackupRecoveryEmailStart = "/api/v1/connections/cloud-backup/recovery/email/start";
    public const string BackupRecoveryEmailVerify = "/api/v1/connections/cloud-backup/recovery/email/verify";
    public const string BackupRecoveryKitEmail = "/api/v1/connections/cloud-backup/recovery/kit/email";
    public const string BackupRecoveryKitReveal = "/api/v1/connections/cloud-backup/recovery/kit/reveal";
    public const string CupLabelSettings = "/api/printing/cup-label/settings";
    public const string CupLabelRuntime = "/api/printing/cup-label/runtime";
    public const string CupLabelTest = "/api/printing/cup-label/test";
    public const string CupLabelSetCustomerLabel = "/api/printing/cup-label/customer-label";
    public const string CupLabelReprintAsset = "/api/orders/{0}/cup-labels/reprint";
    public const string PromotionCoupons = "/api/v1/promotions/{0}/coupons";
    public const string PromotionCouponsGenerate = "/api/v1/promotions/{0}/coupons/generate";
    public const string PromotionCouponsCsv = "/api/v1/promotions/{0}/coupons/csv";
    public const string PromotionsValidate = "/api/v1/promotions/coupons/validate";
    public const string PromotionsReport = "/api/v1/promotions/report";
    public const string PromotionsOrder = "/api/v1/orders/{0}/promotions";
    public const string PromotionsOrderCoupon = PromotionsOrder + "/coupon";
    public const string PromotionsOrderStaffDiscount = PromotionsOrder + "/staff";
    public const string PromotionsOrderLoyaltyMember = PromotionsOrder + "/member";
    public const string PromotionsOrderRecalculate = PromotionsOrder + "/recalculate";
    public const string PromotionsOrderSuppress = PromotionsOrder + "/{1}/remove";
    public const string PromotionsOrderRestore = PromotionsOrder + "/{1}/restore";
    public const string QrMenuStatus = "/api/v1/qr-menu/status";
    public const string QrMenuSettings = "/api/v1/qr-menu/settings";
    public const string QrMenuPublish = "/api/v1/qr-menu/publish";
    public const string QrMenuSlugCheck = "/api/v1/qr-menu/slug-check";
    public const string QrMenuLogo = "/api/v1/qr-menu/logo";
    public const string QrMenuCategories = "/api/v1/qr-menu/categories";
    public const string QrMenuProducts = "/api/v1/qr-menu/products";
    public const string QrMenuTables = "/api/v1/qr-menu/tables";
    public const string QrMenuStats = "/api/v1/qr-menu/requests/stats";
    public const string QrMenuApplyOrder = "/api/v1/qr-menu/categories/apply-order";
    public const string QrRequests = "/api/v1/qr-menu/requests";
    public const string QrRequestSettings = "/api/v1/qr-menu/requests/settings";
}
