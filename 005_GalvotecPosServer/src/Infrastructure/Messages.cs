using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Server.Infrastructure;

/// <summary>
/// The server's message keys and texts. A member passed as a <see cref="DomainException"/> code
/// is a domain code (its status comes from <see cref="PosExceptionHandler.StatusFor"/>); the
/// others are texts, formats or log templates. Texts are Turkish, like the domain messages.
/// </summary>
public static class Messages
{
    // Session check (SessionValidationMiddleware).
    public const string NotLoggedIn = ErrorCodes.Unauthorized;
    public const string DeviceNotActivated = DomainCodes.DeviceDisabled;
    public const string PasswordChangeRequired = ErrorCodes.PinChangeRequired;

    // Caller ID.
    public const string CallerIdKayitBulunamadi = "Arama kaydı";
    public const string CallerIdMusteriAdresBulunamadi = "Müşteri adresi";
    public const string YeniMusteriAdiGerekli = ErrorCodes.NameRequired;
    public const string CallerIdModuIlkCagri = "Henüz arama yok";

    // Day close.
    public const string ZReportBlockedByActiveUsers = "z_report_blocked_by_active_users";

    // Delivery.
    public const string DeliveryOrderNotFound = "Paket sipariş";
    public const string OrderNotFound = "Sipariş";
    public const string DeliveryRejected = "Platform durumu reddetti.";
    public const string DeliveryRejectedFormat = "{0} reddedildi: {1}";
    public const string SecurityEventDeliveryRejected = "delivery.status-rejected";
    public const string DeliveryOrderChangedRejected = "status-rejected";
    public const string WarningDeliveryRejectRelayOrderIdProfile =
        "Delivery rejection for unknown relay order {RelayOrderId} ignored.";
    public const string DeliveryOrderRejected = "Delivery order {OrderNo}: status {Rejected} rejected ({Reason}).";

    // Stock and menu links.
    public const string NotLinkedToProduct = "stock_item_not_linked";
    public const string ProductHasOrders = ErrorCodes.StockItemMenuLinked;

    private static readonly Dictionary<string, string> Catalog = new(StringComparer.Ordinal)
    {
        ["Promotion"] = "Kampanya",
        ["CouponCodeInvalid"] = ErrorCodes.PromotionCouponInvalid,
        ["CouponCodeDuplicateSuffix"] = " (zaten kayıtlı)",
        ["CouponCodeRandomDuplicate"] = ErrorCodes.PromotionCouponInvalid,
    };

    /// <summary>The text kept under <paramref name="key"/>; an unknown key is returned as it is.</summary>
    public static string Get(string key) => Catalog.TryGetValue(key, out var text) ? text : key;

    /// <summary>Codes the authentication, authorization and rate-limit rejections write.</summary>
    public static class Rejections
    {
        public const string AuthRequired = DomainCodes.Unauthorized;
        public const string ForbiddenGeneric = DomainCodes.RoleForbidden;
        public const string TooManyRequests = DomainCodes.RateLimited;
    }

    /// <summary>Start-up log templates.</summary>
    public static class Startup
    {
        public const string ServerStarting = "Galvotec POS server {Version} started.";
    }

    /// <summary>Texts of database administration problems.</summary>
    public static class Problem
    {
        /// <summary>{0} is the database in the backup, {1} the demo database name.</summary>
        public const string WrongBackupDatabase =
            "Yedek başka bir veritabanına ait ({0}); yalnız bu sunucunun veritabanı ya da {1} geri yüklenebilir.";
        public const string DatabaseAdminUnavailable = "Veritabanı yönetim işlemi şu an yapılamıyor.";
        public const string BackupNotFound = "Yedek bulunamadı: ";
        public const string FieldKeyMismatchMachine = "Şifreli alan anahtarı bu makinedeki anahtarla uyuşmuyor.";
        public const string UnsafeBackup = "Yedek güvenli değil.";
        public const string RestoreSpace = "Geri yükleme için diskte yeterli yer yok.";
        public const string DatabaseAdminFailed = "Veritabanı yönetim işlemi başarısız: ";
        public const string DetailSeparator = " — ";
        public const string DatabaseAdminTimeout = "Veritabanı yönetim işlemi zaman aşımına uğradı.";
        public const string DatabaseAdminLost = "Veritabanı yönetim isteği kayboldu.";
    }

    /// <summary>Log templates of database administration.</summary>
    public static class Log
    {
        public const string AdminDelegated = "Database operation {Operation} handed to the updater as request {RequestId}.";
        public const string UpdaterNotLaunched = "The updater could not be launched for a database request.";
    }
}
