/*
 * Collects the HTTP contract as compile-time constants: the API version and prefix, a default
 * port, header names and route paths. Every route is a full literal and is not built from Prefix,
 * so each path can be read and searched exactly as written. Paths whose names end in Template
 * carry one {0} slot for string.Format. The static methods at the end of Routes build id paths by
 * interpolating a Guid onto a route constant. These are const fields, so their values are copied
 * into each assembly compiled against them, and a changed path reaches a caller only after that
 * caller is rebuilt.
 */
using System;

namespace Galvotec.Pos.Contracts;

/// <summary>
/// POS sunucusunun HTTP API sözleşmesi: sürüm, önek, varsayılan port, başlık adları ve uç noktalar.
/// </summary>
public static class PosApi
{
    /// <summary>
    /// A separate literal. Nothing in this class derives Prefix or any route from it, so editing
    /// Version alone leaves every path still containing v1.
    /// </summary>
    public const string Version = "v1";
    /// <summary>
    /// Equals "/api/" plus Version, written out by hand. The versioned routes below repeat this
    /// text in full and do not concatenate it.
    /// </summary>
    public const string Prefix = "/api/v1";
    /// <summary>
    /// Holds only the port number. The routes below are host-relative paths beginning with '/', so
    /// a full address also needs a scheme and a host in front of them.
    /// </summary>
    public const int DefaultPort = 5150;

    /// <summary>
    /// Only the header names are fixed here. HTTP header names compare case-insensitively, so a
    /// header read back with different casing is still the same header.
    /// </summary>
    public const string ApprovalPinHeader = "X-Approval-Pin";
    /// <summary>
    /// Idempotency-Key is the conventional header for a client-chosen key that marks a repeated
    /// request as the same request. The constant keeps both sides on one spelling.
    /// </summary>
    public const string IdempotencyKeyHeader = "Idempotency-Key";
    /// <summary>
    /// Prefer and Preference-Applied form a request/response pair: the client states preferences in
    /// Prefer, and the server names the ones it honoured in Preference-Applied.
    /// </summary>
    public const string PreferHeader = "Prefer";
    public const string PreferenceAppliedHeader = "Preference-Applied";
    /// <summary>
    /// The device id and the device secret travel as two separate headers, not as one combined
    /// value.
    /// </summary>
    public const string DeviceIdHeader = "X-Device-Id";
    public const string DeviceSecretHeader = "X-Device-Secret";

    /// <summary>Uç nokta yolları. "Template" ile bitenler string.Format ile doldurulur.</summary>
    public static class Routes
    {
        /// <summary>
        /// Health and OpenApi sit outside the /api/v1 prefix, so their paths contain no version
        /// segment.
        /// </summary>
        public const string Health = "/health";
        public const string OpenApi = "/openapi/v1.json";
        public const string Setup = "/api/v1/setup";
        public const string ServerInfo = "/api/v1/system/info";
        public const string AuditVerify = "/api/v1/system/audit/verify";
        public const string AuditLogs = "/api/v1/system/audit";
        /// <summary>
        /// Backups is under /api/v1/system, while Backup and the Backup* routes below are under
        /// /api/v1/backup. The two names differ by one letter, so check the path before using
        /// either.
        /// </summary>
        public const string Backups = "/api/v1/system/backups";
        public const string Backup = "/api/v1/backup";
        public const string CustomerDisplay = "/api/v1/customer-display";
        public const string BackupSettings = "/api/v1/backup/settings";
        public const string BackupRestore = "/api/v1/backup/restore";
        public const string BackupImport = "/api/v1/backup/import";
        public const string BackupFiles = "/api/v1/backup/files";

        /// <summary>
        /// The auth routes share /api/v1/auth. Devices further down is /api/v1/devices, a separate
        /// tree from AuthDevices even though both paths end in devices.
        /// </summary>
        public const string AuthDevices = "/api/v1/auth/devices";
        public const string AuthLoginUsers = "/api/v1/auth/login-users";
        public const string AuthPinLogin = "/api/v1/auth/pin-login";
        public const string AuthMe = "/api/v1/auth/me";
        public const string AuthChangePin = "/api/v1/auth/change-pin";
        public const string AuthVerifyApproval = "/api/v1/auth/verify-approval";
        public const string AuthDeviceIntegrity = "/api/v1/auth/device-integrity";
        public const string AuthDeviceSession = "/api/v1/auth/device-session";

        public const string Devices = "/api/v1/devices";
        /// <summary>
        /// Both device templates take one argument at {0}. For example,
        /// string.Format(DeviceDeactivateTemplate, id) with a Guid id gives
        /// /api/v1/devices/&lt;id&gt;/deactivate, with the Guid in its default 36-character
        /// hyphenated form.
        /// </summary>
        public const string DeviceDeactivateTemplate = "/api/v1/devices/{0}/deactivate";
        public const string DeviceActivateTemplate = "/api/v1/devices/{0}/activate";

        /// <summary>
        /// MenuSnapshot, Categories, Products, ModifierGroups, MenuAvailability and TaxRates share
        /// /api/v1/menu. NotificationSummary sits in this block but lives under
        /// /api/v1/notifications.
        /// </summary>
        public const string MenuSnapshot = "/api/v1/menu/snapshot";
        public const string Categories = "/api/v1/menu/categories";
        public const string Products = "/api/v1/menu/products";
        public const string ModifierGroups = "/api/v1/menu/modifier-groups";
        /// <summary>
        /// Has the same base as Products. Filling {0} with an id yields
        /// /api/v1/menu/products/&lt;id&gt;/portions, the same shape that the ProductAvailability
        /// helper builds by interpolation.
        /// </summary>
        public const string ProductPortionsTemplate = "/api/v1/menu/products/{0}/portions";
        public const string MenuAvailability = "/api/v1/menu/availability";
        public const string NotificationSummary = "/api/v1/notifications/summary";
        public const string TaxRates = "/api/v1/menu/tax-rates";

        /// <summary>
        /// Areas, FloorTableRent, Tables and TablesPassive all extend the Floor path. TablesPassive
        /// puts the fixed segment passive at the depth where the table helpers place an id.
        /// </summary>
        public const string Floor = "/api/v1/floor";
        public const string Areas = "/api/v1/floor/areas";
        public const string FloorTableRent = "/api/v1/floor/table-rent";
        public const string Tables = "/api/v1/floor/tables";
        public const string TablesPassive = "/api/v1/floor/tables/passive";

        /// <summary>
        /// Calls, settings, status, test and blocked hang directly off /api/v1/caller-id, while the
        /// two Bridge routes add a bridge segment. CallerIdCalls and CallerIdBlocked are also the
        /// bases for the id helpers at the end of this class.
        /// </summary>
        public const string CallerIdCalls = "/api/v1/caller-id/calls";
        public const string CallerIdSettings = "/api/v1/caller-id/settings";
        public const string CallerIdStatus = "/api/v1/caller-id/status";
        public const string CallerIdTest = "/api/v1/caller-id/test";
        public const string CallerIdBridgeCalls = "/api/v1/caller-id/bridge/calls";
        public const string CallerIdBridgeHeartbeat = "/api/v1/caller-id/bridge/heartbeat";
        public const string CallerIdBlocked = "/api/v1/caller-id/blocked";

        /// <summary>
        /// The fixed children availability, settings, pending-pre-orders and summary sit at the
        /// same depth as the id that the Reservation helper appends, as in
        /// /api/v1/reservations/&lt;id&gt;.
        /// </summary>
        public const string Reservations = "/api/v1/reservations";
        public const string ReservationAvailability = "/api/v1/reservations/availability";
        public const string ReservationSettings = "/api/v1/reservations/settings";
        public const string ReservationPendingPreOrders = "/api/v1/reservations/pending-pre-orders";
        public const string ReservationSummary = "/api/v1/reservations/summary";

        /// <summary>
        /// This block mixes areas. SetMenus is /api/v1/set-menus, FloorQuickTables and
        /// AreaCopyTemplate are under /api/v1/floor, and the rest are under /api/v1/menu.
        /// </summary>
        public const string SetMenus = "/api/v1/set-menus";
        public const string FloorQuickTables = "/api/v1/floor/quick-tables";
        /// <summary>
        /// string.Format(AreaCopyTemplate, areaId) gives /api/v1/floor/areas/&lt;areaId&gt;/copy,
        /// one level below Areas plus the copy segment.
        /// </summary>
        public const string AreaCopyTemplate = "/api/v1/floor/areas/{0}/copy";
        public const string MenuBulk = "/api/v1/menu/bulk";
        public const string CategoriesOrder = "/api/v1/menu/categories/order";
        public const string ProductsOrder = "/api/v1/menu/products/order";
        /// <summary>
        /// ProductsOrder, ProductsPriceChange and ProductsBulk are fixed children of the Products
        /// path. ProductsBulkPreview and ProductsBulkUndo in turn extend the ProductsBulk path.
        /// </summary>
        public const string ProductsPriceChange = "/api/v1/menu/products/price-change";
        public const string ProductsBulk = "/api/v1/menu/products/bulk";
        public const string ProductsBulkPreview = "/api/v1/menu/products/bulk/preview";
        public const string ProductsBulkUndo = "/api/v1/menu/products/bulk/undo";
        public const string MenuStationsMove = "/api/v1/menu/stations/move";
        public const string ProductPermanentTemplate = "/api/v1/menu/products/{0}/permanent";
        /// <summary>
        /// The permanent templates put the id under categories or products. For example,
        /// string.Format(CategoryPermanentTemplate, id) gives
        /// /api/v1/menu/categories/&lt;id&gt;/permanent.
        /// </summary>
        public const string CategoryPermanentTemplate = "/api/v1/menu/categories/{0}/permanent";
        public const string ModifierGroupProductsTemplate = "/api/v1/menu/modifier-groups/{0}/products";

        /// <summary>
        /// Orders is the base for the OrderDeposit and OrderTimeCharge helpers. The many
        /// /api/v1/orders/{0}/... templates below repeat this text rather than building on the
        /// constant.
        /// </summary>
        public const string Orders = "/api/v1/orders";
        public const string Payments = "/api/v1/payments";
        /// <summary>
        /// Kitchen is /api/v1/kitchen/lines, not /api/v1/kitchen. KitchenStatus is its sibling
        /// /api/v1/kitchen/status, not a child of it.
        /// </summary>
        public const string Kitchen = "/api/v1/kitchen/lines";
        public const string KitchenStatus = "/api/v1/kitchen/status";
        public const string Customers = "/api/v1/customers";
        /// <summary>
        /// Filling {0} gives /api/v1/customers/&lt;id&gt;/account, one level below Customers.
        /// </summary>
        public const string CustomerAccountTemplate = "/api/v1/customers/{0}/account";
        public const string CashSessions = "/api/v1/cash-sessions";

        /// <summary>
        /// ReportEndOfDay is the parent path of ReportCloseDay, ReportCloseAllDays and
        /// ReportPrintDay. ReportDayCloseStatus and ReportAutoClose use their own day-close-status
        /// and day-close segments directly under /api/v1/reports.
        /// </summary>
        public const string ReportEndOfDay = "/api/v1/reports/end-of-day";
        public const string ReportCloseDay = "/api/v1/reports/end-of-day/close";
        public const string ReportDayCloseStatus = "/api/v1/reports/day-close-status";
        public const string ReportCloseAllDays = "/api/v1/reports/end-of-day/close-all";
        public const string ReportAutoClose = "/api/v1/reports/day-close/auto";
        public const string ReportPrintDay = "/api/v1/reports/end-of-day/print";
        public const string ReportBusinessDays = "/api/v1/reports/business-days";
        public const string ReportProductSales = "/api/v1/reports/product-sales";
        public const string ReportUserSales = "/api/v1/reports/user-sales";
        public const string ReportXReport = "/api/v1/reports/x-report";

        public const string Users = "/api/v1/users";
        public const string Roles = "/api/v1/roles";
        public const string Permissions = "/api/v1/permissions";
        public const string Settings = "/api/v1/settings";
        /// <summary>
        /// SettingsSecurity and SettingsScaleBarcode are fixed children of the Settings path.
        /// </summary>
        public const string SettingsSecurity = "/api/v1/settings/security";
        public const string SettingsScaleBarcode = "/api/v1/settings/scale-barcode";

        /// <summary>
        /// Fiscal routes come in two families: fixed paths under /api/v1/fiscal, and per-order
        /// templates under /api/v1/orders/{0}/. FiscalXReport and ReportXReport are different paths
        /// that end in the same segment.
        /// </summary>
        public const string FiscalStatus = "/api/v1/fiscal/status";
        public const string FiscalXReport = "/api/v1/fiscal/x-report";
        public const string FiscalBankEod = "/api/v1/fiscal/bank-eod";
        public const string FiscalReports = "/api/v1/fiscal/reports";
        public const string FiscalOpenReceiptResolve = "/api/v1/fiscal/open-receipt/resolve";
        public const string FiscalSimulate = "/api/v1/fiscal/simulate";
        /// <summary>
        /// Sits among the fiscal routes but its path is under /api/v1/loyalty.
        /// </summary>
        public const string LoyaltySimulatorScenarios = "/api/v1/loyalty/simulator";
        /// <summary>
        /// This template and FiscalRecoveryQueryDeviceTemplate both extend
        /// /api/v1/orders/{0}/fiscal-recovery. For example,
        /// string.Format(FiscalRecoveryResolveTemplate, orderId) gives
        /// /api/v1/orders/&lt;orderId&gt;/fiscal-recovery/resolve.
        /// </summary>
        public const string FiscalRecoveryResolveTemplate = "/api/v1/orders/{0}/fiscal-recovery/resolve";
        public const string FiscalDocumentTemplate = "/api/v1/orders/{0}/fiscal-document";
        public const string PrintBillTemplate = "/api/v1/orders/{0}/print-bill";
        public const string OrderFiscalStatusTemplate = "/api/v1/orders/{0}/fiscal-status";
        public const string OrderFiscalCancelTemplate = "/api/v1/orders/{0}/fiscal-cancel";
        public const string OrderFiscalAbortTemplate = "/api/v1/orders/{0}/fiscal-abort";
        public const string OrderFiscalReturnTemplate = "/api/v1/orders/{0}/fiscal-return";
        public const string FiscalRecoveryQueryDeviceTemplate = "/api/v1/orders/{0}/fiscal-recovery/query-device";
        public const string FiscalReconcile = "/api/v1/fiscal/reconcile";
        public const string FiscalReconcileLatest = "/api/v1/fiscal/reconcile/latest";
        /// <summary>
        /// Places {0} after an items segment below FiscalReconcile. FiscalReconcileLatest is a
        /// fixed child at the same depth as items.
        /// </summary>
        public const string FiscalReconcileItemResolveTemplate = "/api/v1/fiscal/reconcile/items/{0}/resolve";
        public const string FiscalCancellations = "/api/v1/fiscal/cancellations";

        /// <summary>
        /// Has the same base as ProductPortionsTemplate and differs only in its last segment,
        /// image.
        /// </summary>
        public const string ProductImageTemplate = "/api/v1/menu/products/{0}/image";
        public const string IntegrationSecrets = "/api/v1/integrations/secrets";

        /// <summary>
        /// CupLabelSettings is the parent path of CupLabelRuntime and CupLabelTest. The two Order*
        /// label templates that end this block live under /api/v1/orders, not /api/v1/printing.
        /// </summary>
        public const string PrintingSettings = "/api/v1/printing/settings";
        public const string PrintingJobs = "/api/v1/printing/jobs";
        public const string PrintingPreviews = "/api/v1/printing/previews";
        public const string PrintingTest = "/api/v1/printing/test";
        public const string PrintingDeliveryTickets = "/api/v1/printing/delivery-tickets";
        /// <summary>
        /// Both delivery-ticket templates put {0} directly below PrintingDeliveryTickets, as in
        /// /api/v1/printing/delivery-tickets/&lt;id&gt;/reprint.
        /// </summary>
        public const string PrintingDeliveryTicketReprintTemplate = "/api/v1/printing/delivery-tickets/{0}/reprint";
        public const string PrintingDeliveryTicketStatusTemplate = "/api/v1/printing/delivery-tickets/{0}/status";
        public const string PrintingBillPreview = "/api/v1/printing/bill-preview";
        public const string PrintingScan = "/api/v1/printing/scan";
        public const string PrintingProbe = "/api/v1/printing/probe";
        public const string CupLabelSettings = "/api/v1/printing/cup-label";
        public const string CupLabelRuntime = "/api/v1/printing/cup-label/runtime";
        public const string CupLabelTest = "/api/v1/printing/cup-label/test";
        public const string OrderCustomerLabelTemplate = "/api/v1/orders/{0}/customer-label";
        public const string OrderCupLabelReprintTemplate = "/api/v1/orders/{0}/cup-labels/reprint";

        /// <summary>
        /// License routes group into direct actions and the subpaths offline, trial, setup and
        /// store. LicenseTrialOtpEmail extends the LicenseTrialOtp path, and the setup claim routes
        /// share /api/v1/license/setup/claim.
        /// </summary>
        public const string LicenseStatus = "/api/v1/license/status";
        public const string LicenseActivate = "/api/v1/license/activate";
        public const string LicenseRefresh = "/api/v1/license/refresh";
        public const string LicenseOfflineChallenge = "/api/v1/license/offline/challenge";
        public const string LicenseOfflineApply = "/api/v1/license/offline/apply";
        public const string LicenseTrialOtp = "/api/v1/license/trial/otp";
        public const string LicenseTrialStart = "/api/v1/license/trial/start";
        public const string LicenseTrialOtpEmail = "/api/v1/license/trial/otp/email";
        public const string LicenseCheck = "/api/v1/license/check";
        public const string LicenseSetupActivate = "/api/v1/license/setup/activate";
        public const string LicenseSetupClaimOtp = "/api/v1/license/setup/claim/otp";
        public const string LicenseSetupClaimVerify = "/api/v1/license/setup/claim/verify";
        public const string LicenseStoreModules = "/api/v1/license/store/modules";
        public const string LicenseStoreModuleQuote = "/api/v1/license/store/module-quote";
        public const string LicenseStoreRenewalQuote = "/api/v1/license/store/renewal-quote";
        public const string LicenseStoreUpgradeQuote = "/api/v1/license/store/upgrade-quote";

        public const string DeliveryStatus = "/api/v1/delivery/status";
        public const string DeliveryOrders = "/api/v1/delivery/orders";
        public const string DeliverySettings = "/api/v1/delivery/settings";
        public const string DeliveryMenuMappings = "/api/v1/delivery/menu-mappings";
        public const string DeliveryMenuSync = "/api/v1/delivery/menu/sync";
        public const string DeliveryStoreStatus = "/api/v1/delivery/store-status";
        public const string DeliverySimulate = "/api/v1/delivery/simulate";
        public const string DeliveryCouriers = "/api/v1/delivery/couriers";
        /// <summary>
        /// string.Format with an order id gives
        /// /api/v1/delivery/orders/&lt;id&gt;/relay-rejection/ack, two segments below
        /// DeliveryOrders.
        /// </summary>
        public const string DeliveryRelayRejectionAckTemplate = "/api/v1/delivery/orders/{0}/relay-rejection/ack";

        /// <summary>
        /// OrderLoyaltyTemplate and AppBalancePaymentTemplate in this block are under
        /// /api/v1/orders. AppBalancePaymentTemplate nests a payments segment under one order,
        /// which is separate from the top-level Payments route.
        /// </summary>
        public const string LoyaltyStatus = "/api/v1/loyalty/status";
        public const string LoyaltyMemberLookup = "/api/v1/loyalty/member-lookup";
        public const string LoyaltyRedeemReward = "/api/v1/loyalty/rewards/redeem";
        public const string LoyaltyCounterTopUps = "/api/v1/loyalty/counter-topups";
        public const string LoyaltyCounterTopUpSettings = "/api/v1/loyalty/counter-topups/settings";
        public const string LoyaltyCounterTopUpReconciliation = "/api/v1/loyalty/counter-topups/reconciliation";
        /// <summary>
        /// Puts {0} directly below LoyaltyCounterTopUps, at the same depth as the fixed settings
        /// and reconciliation children. A path at that depth therefore holds either one of those
        /// two names or an id.
        /// </summary>
        public const string LoyaltyCounterTopUpTemplate = "/api/v1/loyalty/counter-topups/{0}";
        public const string OrderLoyaltyTemplate = "/api/v1/orders/{0}/loyalty";
        public const string AppBalancePaymentTemplate = "/api/v1/orders/{0}/payments/app-balance";

        public const string StockItems = "/api/v1/stock/items";
        /// <summary>
        /// The four stock-item templates put {0} directly below StockItems and differ only in the
        /// last segment: menu-link, card, adjust or cost.
        /// </summary>
        public const string StockItemMenuLinkTemplate = "/api/v1/stock/items/{0}/menu-link";
        public const string StockItemCardTemplate = "/api/v1/stock/items/{0}/card";
        public const string StockItemAdjustTemplate = "/api/v1/stock/items/{0}/adjust";
        public const string StockItemCostTemplate = "/api/v1/stock/items/{0}/cost";
        public const string StockSetupResale = "/api/v1/stock/setup/resale";
        public const string StockSetupRecipes = "/api/v1/stock/setup/recipes";
        public const string StockSetupMenu = "/api/v1/stock/setup/menu";
        public const string StockWarehouses = "/api/v1/stock/warehouses";
        public const string StockSuppliers = "/api/v1/stock/suppliers";
        public const string StockRecipes = "/api/v1/stock/recipes";
        public const string StockModifierEffects = "/api/v1/stock/modifier-effects";
        public const string StockPurchases = "/api/v1/stock/purchases";
        public const string StockSupplierPayments = "/api/v1/stock/supplier-payments";
        public const string StockSupplierBalances = "/api/v1/stock/supplier-balances";
        public const string StockOpening = "/api/v1/stock/opening";
        public const string StockTransfers = "/api/v1/stock/transfers";
        public const string StockWaste = "/api/v1/stock/waste";
        public const string StockReturns = "/api/v1/stock/returns";
        public const string StockBranchTransfersOut = "/api/v1/stock/branch-transfers/out";
        public const string StockBranchTransfersIn = "/api/v1/stock/branch-transfers/in";
        public const string StockDocuments = "/api/v1/stock/documents";
        /// <summary>
        /// Filling {0} gives /api/v1/stock/documents/&lt;id&gt;/reverse, with the id one level
        /// below StockDocuments.
        /// </summary>
        public const string StockDocumentReverseTemplate = "/api/v1/stock/documents/{0}/reverse";
        public const string StockCounts = "/api/v1/stock/counts";
        /// <summary>
        /// Has no trailing segment, so the filled path /api/v1/stock/counts/&lt;id&gt; addresses
        /// one count directly below StockCounts.
        /// </summary>
        public const string StockCountTemplate = "/api/v1/stock/counts/{0}";
        public const string StockLevels = "/api/v1/stock/levels";
        public const string StockAlerts = "/api/v1/stock/alerts";
        public const string StockMovements = "/api/v1/stock/movements";
        /// <summary>
        /// Despite its name, the path is a child of StockMovements: /api/v1/stock/movements/verify.
        /// </summary>
        public const string StockChainVerify = "/api/v1/stock/movements/verify";
        public const string StockReportVariance = "/api/v1/stock/reports/variance";
        public const string StockReportRecipeCosts = "/api/v1/stock/reports/recipe-costs";
        public const string StockReportProfitability = "/api/v1/stock/reports/profitability";
        public const string StockReportPurchases = "/api/v1/stock/reports/purchases";

        /// <summary>
        /// BranchMenuPackageImport and BranchPendingMenuPackage extend the BranchMenuPackages path,
        /// and BranchPendingMenuPackageApply extends the pending path.
        /// </summary>
        public const string BranchProfile = "/api/v1/branch/profile";
        public const string BranchMenuPackages = "/api/v1/branch/menu-packages";
        public const string BranchMenuPackageImport = "/api/v1/branch/menu-packages/import";
        public const string BranchReportPackage = "/api/v1/branch/report-package";
        public const string BranchSync = "/api/v1/branch/sync";
        public const string BranchPendingMenuPackage = "/api/v1/branch/menu-packages/pending";
        public const string BranchPendingMenuPackageApply = "/api/v1/branch/menu-packages/pending/apply";

        public const string BackupPassphrase = "/api/v1/backup/passphrase";
        /// <summary>
        /// Defined apart from the delivery block, but its path is the id child of DeliveryCouriers:
        /// /api/v1/delivery/couriers/&lt;id&gt;.
        /// </summary>
        public const string DeliveryCourierTemplate = "/api/v1/delivery/couriers/{0}";
        public const string BranchDevPendingPackage = "/api/v1/branch/dev/pending-package";
        public const string BranchDevSamplePackage = "/api/v1/branch/dev/sample-package";

        /// <summary>
        /// All three import templates place the {0} value as the segment right after
        /// /api/v1/import. The argument is an object for string.Format, so any value that formats
        /// to text fits, as in /api/v1/import/&lt;value&gt;/preview.
        /// </summary>
        public const string ImportTemplateTemplate = "/api/v1/import/{0}/template";
        public const string ImportPreviewTemplate = "/api/v1/import/{0}/preview";
        public const string ImportApplyTemplate = "/api/v1/import/{0}/apply";

        public const string BackupIntegrity = "/api/v1/backup/integrity";
        /// <summary>
        /// The constant is named Confirm, but its path ends in confirm-deletion. Both this route
        /// and BackupIntegrityAck are children of BackupIntegrity.
        /// </summary>
        public const string BackupIntegrityConfirm = "/api/v1/backup/integrity/confirm-deletion";
        public const string BackupIntegrityAck = "/api/v1/backup/integrity/ack-auto-restore";

        /// <summary>
        /// Unlike the Template constants, these helpers accept only a Guid, so the argument type is
        /// checked at compile time. The Guid is interpolated in its default hyphenated form, as in
        /// /api/v1/menu/products/&lt;guid&gt;/availability.
        /// </summary>
        public static string ProductAvailability(Guid id) => $"{Products}/{id}/availability";

        /// <summary>
        /// Builds /api/v1/floor/tables/&lt;id&gt;/deactivate from Tables. DeviceDeactivateTemplate
        /// gives devices the same shape through string.Format.
        /// </summary>
        public static string TableDeactivate(Guid id) => $"{Tables}/{id}/deactivate";

        public static string TableActivate(Guid id) => $"{Tables}/{id}/activate";

        /// <summary>
        /// Returns the bare call path. The four helpers below each add one more segment:
        /// open-order, dismiss, called-back or block.
        /// </summary>
        public static string CallerIdCall(Guid id) => $"{CallerIdCalls}/{id}";

        public static string CallerIdOpenOrder(Guid id) => $"{CallerIdCalls}/{id}/open-order";

        public static string CallerIdDismiss(Guid id) => $"{CallerIdCalls}/{id}/dismiss";

        public static string CallerIdCalledBack(Guid id) => $"{CallerIdCalls}/{id}/called-back";

        public static string CallerIdBlock(Guid id) => $"{CallerIdCalls}/{id}/block";

        /// <summary>
        /// This helper and the review helper below extend CallerIdBlocked, so their id sits under
        /// /api/v1/caller-id/blocked rather than under /calls as in CallerIdBlock.
        /// </summary>
        public static string CallerIdBlockedItem(Guid id) => $"{CallerIdBlocked}/{id}";

        public static string CallerIdBlockedReview(Guid id) => $"{CallerIdBlocked}/{id}/review";

        public static string Reservation(Guid id) => $"{Reservations}/{id}";

        public static string ReservationPreOrder(Guid id) => $"{Reservations}/{id}/pre-order";

        public static string ReservationDeposit(Guid id) => $"{Reservations}/{id}/deposit";

        /// <summary>
        /// The transfer, seat and dismiss helpers repeat the pre-order interpolation rather than
        /// calling ReservationPreOrder, so a change to that segment must be made in each of them.
        /// </summary>
        public static string ReservationPreOrderTransfer(Guid id) => $"{Reservations}/{id}/pre-order/transfer";

        public static string ReservationPreOrderSeat(Guid id) => $"{Reservations}/{id}/pre-order/seat";

        public static string ReservationPreOrderDismiss(Guid id) => $"{Reservations}/{id}/pre-order/dismiss";

        public static string OrderDeposit(Guid id) => $"{Orders}/{id}/deposit";

        /// <summary>
        /// For example, OrderTimeCharge(id) gives /api/v1/orders/&lt;id&gt;/time-charge, the same
        /// shape the order templates produce through string.Format.
        /// </summary>
        public static string OrderTimeCharge(Guid id) => $"{Orders}/{id}/time-charge";
    }
}
