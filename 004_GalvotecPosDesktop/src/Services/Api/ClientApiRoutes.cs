using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Health;

namespace Galvotec.Pos.Desktop.Services.Api;

/// <summary>
/// Desktop-side names for the server routes, query keys and texts that <see cref="PosApiClient"/>
/// uses but <see cref="PosApi.Routes"/> does not spell the same way. Each entry points at the
/// contracts constant it stands for, so a changed contract route follows through a rebuild.
/// Routes used with <c>.Replace("{id}", …)</c> carry an <c>{id}</c> slot; the others used with
/// string.Format carry <c>{0}</c>.
/// </summary>
internal static class ClientApiRoutes
{
    // ---- base, formats, headers ----
    /// <summary>Contract routes are absolute (<c>/api/v1/…</c>), so the base under the server URL is the root.</summary>
    public const string ApiBase = "/";
    public const string AcceptJson = "application/json";
    public const string DateFmt = "yyyy-MM-dd";
    public const string TimestampFmt = "O";
    public const string HeaderDeviceId = PosApi.DeviceIdHeader;
    public const string HeaderDeviceSecret = PosApi.DeviceSecretHeader;

    // ---- query keys ----
    public const string QDate = "date";
    public const string QReservedAt = "at";
    public const string QExcludeReservation = "excludeId";
    public const string QModule = "module";
    public const string QEdition = "edition";
    public const string QueryConfirmTrue = "?confirm=true";

    public static class QueryParam
    {
        public const string Kind = "kind";
        public const string FileName = "fileName";
        public const string FromDate = "from";
        public const string ToDate = "to";
        public const string PageSize = "pageSize";
        public const string BusinessDate = "businessDate";
    }

    // ---- auth / device / support ----
    public const string Login = PosApi.Routes.AuthPinLogin;
    public const string DeviceIntegrityReport = PosApi.Routes.AuthDeviceIntegrity;
    public const string ClientErrorReport = SupportRoutes.ClientErrors;
    public const string SupportHealth = SupportRoutes.Health;
    public const string SupportBundle = SupportRoutes.Bundle;
    public const string RemoteSessions = SupportRoutes.RemoteSessions;
    public const string PairingAdminCreate = PosApi.Routes.Devices + "/pairing-codes";
    public const string PairingAdminCancel = PairingAdminCreate;

    // ---- licence / trial / store ----
    public const string TrialStart = PosApi.Routes.LicenseTrialStart;
    public const string TrialOtp = PosApi.Routes.LicenseTrialOtp;
    public const string TrialOtpEmail = PosApi.Routes.LicenseTrialOtpEmail;
    public const string SetupActivate = PosApi.Routes.LicenseSetupActivate;
    public const string SetupClaimOtp = PosApi.Routes.LicenseSetupClaimOtp;
    public const string SetupClaimVerify = PosApi.Routes.LicenseSetupClaimVerify;
    public const string LicensingModules = PosApi.Routes.LicenseStoreModules;
    public const string LicensingQuote = PosApi.Routes.LicenseStoreModuleQuote;
    public const string LicensingRenew = PosApi.Routes.LicenseStoreRenewalQuote;
    public const string LicensingUpgrade = PosApi.Routes.LicenseStoreUpgradeQuote;
    public const string LicensingNotificationsSummary = PosApi.Routes.NotificationSummary;

    // ---- settings ----
    public const string SecuritySettings = PosApi.Routes.SettingsSecurity;
    public const string ScaleBarcodeSettings = PosApi.Routes.SettingsScaleBarcode;

    // ---- reservations (suffixes after Reservation(id)) ----
    public const string ReservationArrive = "/arrive";
    public const string ReservationNoShow = "/no-show";
    public const string ReservationCancel = "/cancel";

    // ---- floor / menu ----
    public const string AreaTemplate = PosApi.Routes.Areas + "/{id}";
    public const string TableTemplate = PosApi.Routes.Tables + "/{id}";
    public const string AreasQuick = PosApi.Routes.FloorQuickTables;
    public const string TableListPassive = PosApi.Routes.TablesPassive;
    public const string MenuCategoriesReorder = PosApi.Routes.CategoriesOrder;
    public const string MenuProductsReorder = PosApi.Routes.ProductsOrder;
    public const string MenuPrices = PosApi.Routes.ProductsPriceChange;
    public const string MenuProductDeletePermanentTemplate = PosApi.Routes.ProductPermanentTemplate;
    public const string MenuCategoryDeletePermanentTemplate = PosApi.Routes.CategoryPermanentTemplate;

    // ---- orders / customers / reports / backup / branch ----
    public const string OrderTemplate = PosApi.Routes.Orders + "/{id}";
    public const string CustomerStatementTemplate = PosApi.Routes.CustomerAccountTemplate + "/statement";
    public const string CustomerDisplayMedia = PosApi.Routes.CustomerDisplay + "/media";
    public const string ReportsEndOfDayPrint = PosApi.Routes.ReportPrintDay;
    public const string BackupConfirmSuspiciousDeletion = PosApi.Routes.BackupIntegrityConfirm;
    public const string BackupAcknowledgeAutoRestore = PosApi.Routes.BackupIntegrityAck;
    public const string BranchSyncPendingMenu = PosApi.Routes.BranchPendingMenuPackage;
    public const string BranchSyncPendingMenuApply = PosApi.Routes.BranchPendingMenuPackageApply;

    // ---- fiscal ----
    /// <summary>Guard keys (not URLs) for the fiscal cancel / return / reconciliation calls.</summary>
    public const string FiscalCancel = "fiscal-cancel";
    public const string FiscalReturn = "fiscal-return";
    public const string FiscalCancelOrderTemplate = PosApi.Routes.OrderFiscalCancelTemplate;
    public const string FiscalReturnOrderTemplate = PosApi.Routes.OrderFiscalReturnTemplate;
    public const string FiscalAbortPaymentTemplate = PosApi.Routes.OrderFiscalAbortTemplate;
    public const string FiscalQueryTemplate = PosApi.Routes.FiscalRecoveryQueryDeviceTemplate;
    public const string FiscalReconciliationRun = PosApi.Routes.FiscalReconcile;
    public const string FiscalReconciliationLatest = PosApi.Routes.FiscalReconcileLatest;
    public const string FiscalReconciliationResolveTemplate = PosApi.Routes.FiscalReconcileItemResolveTemplate;

    /// <summary>Error codes, user texts and log templates of the hand-built PIN login call.</summary>
    public static class Responses
    {
        public static class ErrorBody
        {
            public const string empty_body = "empty_response";
            public const string server_url_missing = "Sunucu adresi ayarlanmamış.";
        }

        public static class Timeout
        {
            public const string PinLoginTimedOut = "PIN girişi zaman aşımına uğradı.";
            public const string EmptyLoginResponse = "Boş giriş yanıtı.";
        }

        public static class Lifecycle
        {
            public const string PinLoginFailed = "PIN login failed: {Status} {Code} {Path} trace={TraceId}";
        }
    }
}

/// <summary>Routes of the counter loyalty top-up endpoints (contracts spell them as PosApi.Routes.LoyaltyCounterTopUp*).</summary>
internal static class LoyaltyCounterTopUpRoutes
{
    public const string Root = PosApi.Routes.LoyaltyCounterTopUps;
    public const string Settings = PosApi.Routes.LoyaltyCounterTopUpSettings;
    public const string Reconciliation = PosApi.Routes.LoyaltyCounterTopUpReconciliation;
    /// <summary>One top-up; <c>{0}</c> is its id.</summary>
    public const string ById = PosApi.Routes.LoyaltyCounterTopUpTemplate;
    // Action suffixes appended after ById.
    public const string Void = "void";
    public const string Reprint = "reprint";
    public const string Abandon = "abandon";
}
