/*
 * Builds the relative paths the desktop client calls on the POS server, mostly by combining route
 * constants from the shared contracts with entity ids. Id-based routes are built in layers:
 * Order(id), PrintJob(id), DeliveryOrder(id) and OrderLoyalty(id) form prefixes that other methods
 * extend with action segments. Editing one of these base methods therefore moves every path built
 * on it. Routes shaped as a contract template with a {0} slot are filled with string.Format under
 * the invariant culture. The constants at the end pass contract routes through unchanged, some
 * still holding a {0} placeholder for the caller to fill, and the class keeps no state.
 */
using System.Globalization;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Connections;
using Galvotec.Pos.Contracts.Promotions;
using Galvotec.Pos.Contracts.QrMenu;

namespace Galvotec.Pos.Desktop.Services.Api;

/// <summary>
/// Trasy API klienta POS.
/// </summary>
public static class ClientRoutes
{
    /// <summary>
    /// Base of the order sub-routes below; a Guid interpolates in its default hyphenated form, so
    /// the result is ClientOrders, a slash and the 36-character id.
    /// </summary>
    public static string Order(Guid id) => $"{ApiRoutes.ClientOrders}/{id}";
    public static string OrderLines(Guid id) => Order(id) + "/lines";
    /// <summary>
    /// Spells out the ClientOrders prefix itself instead of calling Order(id); it yields the same
    /// text, so both forms must change together if the order path changes.
    /// </summary>
    public static string OrderLine(Guid id, Guid lineId) => $"{ApiRoutes.ClientOrders}/{id}/lines/{lineId}";
    /// <summary>
    /// Void, comp and discount act on a single line, so they extend OrderLine and need both the
    /// order id and the line id.
    /// </summary>
    public static string OrderLineVoid(Guid id, Guid lineId) => OrderLine(id, lineId) + "/void";
    public static string OrderLineComp(Guid id, Guid lineId) => OrderLine(id, lineId) + "/comp";
    public static string OrderLineDiscount(Guid id, Guid lineId) => OrderLine(id, lineId) + "/discount";
    public static string OrderDiscount(Guid id) => Order(id) + "/discount";
    public static string OrderSend(Guid id) => Order(id) + "/send";
    public static string OrderTimeCharge(Guid id) => Order(id) + "/time-charge";
    public static string OrderMove(Guid id) => Order(id) + "/move";
    public static string OrderMerge(Guid id) => Order(id) + "/merge";
    public static string OrderSplit(Guid id) => Order(id) + "/split";
    public static string OrderSplitPreview(Guid id) => Order(id) + "/split/preview";
    public static string OrderWaiter(Guid id) => Order(id) + "/waiter";
    public static string OrderRequestBill(Guid id) => Order(id) + "/request-bill";
    public static string OrderClose(Guid id) => Order(id) + "/close";
    public static string OrderPayments(Guid id) => Order(id) + "/payments";
    /// <summary>
    /// The payment id sits between the payments segment and void, so both ids are required.
    /// </summary>
    public static string OrderPaymentVoid(Guid id, Guid paymentId) => Order(id) + $"/payments/{paymentId}/void";
    public static string OrderCancel(Guid id) => Order(id) + "/cancel";
    /// <summary>
    /// Table and cash-session routes do not hang off orders; each starts from its own contract
    /// prefix.
    /// </summary>
    public static string TableCancelReservation(Guid tableId) => $"{ApiRoutes.TablesRead}/{tableId}/cancel-reservation";
    public static string CashSessionCurrent => ApiRoutes.CashSessionsCurrent;
    public static string CashSessionOpen => ApiRoutes.CashSessionsOpen;
    public static string CashSessionMovements(Guid id) => $"{ApiRoutes.CashSessions}/{id}/movements";
    public static string CashSessionClose(Guid id) => $"{ApiRoutes.CashSessions}/{id}/close";
    public static string CashOpsWithdrawal(Guid id) => $"{ApiRoutes.CashSessions}/{id}/withdrawal";
    /// <summary>
    /// Unlike the withdrawal route above, this one puts the id after an owner-draw segment under
    /// the CashOps prefix rather than under a cash session.
    /// </summary>
    public static string CashOpsOwnerDraw(Guid id) => $"{ApiRoutes.CashOps}/owner-draw/{id}";
    public static string CashOpsOpenWithdrawals => ApiRoutes.CashOpsOpenWithdrawals;
    /// <summary>
    /// The movement id is concatenated straight onto the contract value with no slash added here,
    /// so any separator has to come from that constant; CashOpsReverse below follows the same
    /// pattern.
    /// </summary>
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
    /// <summary>
    /// These fill contract format strings whose {0} slot takes the id; the invariant culture keeps
    /// the output independent of the machine's regional settings.
    /// </summary>
    public static string FiscalRecoveryResolve(Guid id) => string.Format(CultureInfo.InvariantCulture, ApiRoutes.FiscalRecoveryResolveFormat, id);
    public static string FiscalDocument(Guid id) => string.Format(CultureInfo.InvariantCulture, ApiRoutes.FiscalDocumentFormat, id);
    public static string PrintBill(Guid id) => string.Format(CultureInfo.InvariantCulture, ApiRoutes.PrintBillFormat, id);
    public static string ProductImage(Guid id) => string.Format(CultureInfo.InvariantCulture, ApiRoutes.ProductImageFormat, id);
    public static string PrintJob(Guid id) => $"{ApiRoutes.PrintJobs}/{id}";
    public static string PrintJobRetry(Guid id) => PrintJob(id) + "/retry";
    public static string DeliveryOrder(Guid id) => $"{ApiRoutes.DeliveryOrders}/{id}";
    public static string DeliveryMapping(Guid id) => $"{ApiRoutes.DeliveryMappings}/{id}";
    /// <summary>
    /// OrderLoyalty is the prefix for the loyalty routes that follow, which append charges, earns
    /// or transactions.
    /// </summary>
    public static string OrderLoyalty(Guid id) => string.Format(CultureInfo.InvariantCulture, ApiRoutes.OrderLoyaltyFormat, id);
    public static string LoyaltyCharge(Guid id) => OrderLoyalty(id) + "/charges";
    public static string LoyaltyEarn(Guid id) => OrderLoyalty(id) + "/earns";
    public static string LoyaltyTransactions(Guid id) => OrderLoyalty(id) + "/transactions";
    public static string LoyaltyTransaction(Guid id, Guid txId) => $"{OrderLoyalty(id)}/transactions/{txId}";
    /// <summary>
    /// Void needs the transaction id as well, producing OrderLoyalty(id)/transactions/txId/void.
    /// </summary>
    public static string LoyaltyTransactionVoid(Guid id, Guid txId) => LoyaltyTransaction(id, txId) + "/void";
    /// <summary>
    /// Maps a target delivery status to the endpoint that advances the order into it, e.g. Ready
    /// gives DeliveryOrder(id)/ready and Accepted gives DeliveryOrder(id)/accept. Only the five
    /// listed statuses have routes; any other value, including a number cast to the enum, throws
    /// ArgumentOutOfRangeException.
    /// </summary>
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
    public const string ServerInfo = PosApi.Routes.ServerInfo;
    /// <summary>
    /// These constants take their values at compile time from the contract route constants, so a
    /// change there needs this assembly rebuilt to take effect.
    /// </summary>
    public const string RegisterDevice = PosApi.Routes.AuthDevices;
    public const string LoginUsers = PosApi.Routes.AuthLoginUsers;
    public const string Login = PosApi.Routes.AuthPinLogin;
    public const string ChangePin = PosApi.Routes.AuthChangePin;
    public const string VerifyApproval = PosApi.Routes.AuthVerifyApproval;
    public const string MenuSnapshot = PosApi.Routes.MenuSnapshot;
    public const string MenuCategories = PosApi.Routes.Categories;
    public const string MenuProducts = PosApi.Routes.Products;
    public const string MenuModifierGroups = PosApi.Routes.ModifierGroups;
    public const string MenuTaxRates = PosApi.Routes.TaxRates;
    public const string Floor = PosApi.Routes.Floor;
    public const string FloorAreas = PosApi.Routes.Areas;
    public const string FloorTables = PosApi.Routes.Tables;
    public const string SettingsTableRent = PosApi.Routes.FloorTableRent;
    public const string Orders = ApiRoutes.ClientOrders;
    public const string OrderFiscalStatus = PosApi.Routes.OrderFiscalStatusTemplate;
    public const string CustomerDisplay = PosApi.Routes.CustomerDisplay;
    public const string DeliveryCouriersRoot = PosApi.Routes.DeliveryCouriers;
    public const string DeliveryCourierById = PosApi.Routes.DeliveryCourierTemplate;
    public const string ImportTemplateKind = PosApi.Routes.ImportTemplateTemplate;
    public const string ImportPreviewKind = PosApi.Routes.ImportPreviewTemplate;
    public const string ImportApplyKind = PosApi.Routes.ImportApplyTemplate;
    public const string BackupGet = ConnectionsRoutes.CloudBackup;
    public const string BackupsPassphrase = PosApi.Routes.BackupPassphrase;
    public const string BackupList = ConnectionsRoutes.CloudBackupList;
    public const string BackupUploadNow = ConnectionsRoutes.CloudBackupUploadNow;
    public const string BackupRestoreFromCloud = ConnectionsRoutes.CloudBackupRestore;
    public const string BackupRecoveryEmailStart = ConnectionsRoutes.RecoveryEmailStart;
    public const string BackupRecoveryEmailVerify = ConnectionsRoutes.RecoveryEmailVerify;
    public const string BackupRecoveryKitEmail = ConnectionsRoutes.RecoveryKitEmail;
    public const string BackupRecoveryKitReveal = ConnectionsRoutes.RecoveryKitReveal;
    /// <summary>
    /// The cup-label routes are literal paths rather than contract values, so they must be kept in
    /// step with the server by hand.
    /// </summary>
    public const string CupLabelSettings = "/api/printing/cup-label/settings";
    public const string CupLabelRuntime = "/api/printing/cup-label/runtime";
    public const string CupLabelTest = "/api/printing/cup-label/test";
    /// <summary>
    /// Holds a {0} slot for the order id; callers fill it, e.g. with string.Format under the
    /// invariant culture as the methods above do.
    /// </summary>
    public const string CupLabelReprintAsset = "/api/orders/{0}/cup-labels/reprint";
    /// <summary>
    /// Promotion and QR menu constants come from their own contract route classes; members whose
    /// source is named Template are passed through unformatted.
    /// </summary>
    public const string PromotionCoupons = PromotionRoutes.CouponsTemplate;
    public const string PromotionCouponsGenerate = PromotionRoutes.CouponsGenerateTemplate;
    public const string PromotionCouponsCsv = PromotionRoutes.CouponsCsvTemplate;
    public const string PromotionsValidate = PromotionRoutes.CouponValidate;
    public const string PromotionsReport = PromotionRoutes.Report;
    public const string PromotionsOrder = PromotionRoutes.OrderTemplate;
    public const string PromotionsOrderCoupon = PromotionRoutes.OrderCouponTemplate;
    public const string PromotionsOrderStaffDiscount = PromotionRoutes.OrderStaffTemplate;
    public const string PromotionsOrderLoyaltyMember = PromotionRoutes.OrderMemberTemplate;
    public const string PromotionsOrderRecalculate = PromotionRoutes.OrderRecalculateTemplate;
    public const string PromotionsOrderSuppress = PromotionRoutes.OrderRemoveTemplate;
    public const string PromotionsOrderRestore = PromotionRoutes.OrderRestoreTemplate;
    public const string QrMenuStatus = QrMenuRoutes.Status;
    public const string QrMenuSettings = QrMenuRoutes.Settings;
    public const string QrMenuPublish = QrMenuRoutes.Publish;
    public const string QrMenuSlugCheck = QrMenuRoutes.SlugCheck;
    public const string QrMenuLogo = QrMenuRoutes.Logo;
    /// <summary>
    /// Builds on QrRequests, which is declared further down; constant fields may refer to each
    /// other in any order, so moving these lines does not change the values.
    /// </summary>
    public const string QrMenuCategories = QrRequests + "/categories";
    public const string QrMenuProducts = QrMenuRoutes.Products;
    public const string QrMenuTables = QrMenuRoutes.Tables;
    public const string QrMenuStats = QrRequests + "/stats";
    public const string QrMenuApplyOrder = QrRequests + "/stats/apply";
    /// <summary>
    /// Shared prefix for the QR menu request routes: categories, stats, stats/apply and settings
    /// all append to it.
    /// </summary>
    public const string QrRequests = "/api/v1/qr-menu/requests";
    public const string QrRequestSettings = QrRequests + "/settings";
}
