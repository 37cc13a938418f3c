using Galvotec.Pos.Core.Common;

/// <summary>
/// Server texts and codes read as <c>Tr</c>: the Connections page's cards and messages, PIN
/// recovery codes and audit names. Members named <c>*_Text_*</c> hide their text: they are not
/// recovered and return their own name (nameof). <see cref="Get"/> reads the domain message
/// resources and falls back to the key.
/// </summary>
public static class Tr
{
    public static string Get(string key) => DomainMessages.Get(key);

    // Hidden strings: each returns its own name.
    public static string DEV_Text_414 => nameof(DEV_Text_414);
    public static string DEV_Text_864 => nameof(DEV_Text_864);
    public static string DEV_Text_2094 => nameof(DEV_Text_2094);
    public static string DEV_Text_2639 => nameof(DEV_Text_2639);
    public static string FAST_Text_336 => nameof(FAST_Text_336);
    public static string OPS_Text_UpsertOwnerAccount => nameof(OPS_Text_UpsertOwnerAccount);
    public static string OPS_Text_UpsertRegister => nameof(OPS_Text_UpsertRegister);

    public static class Auth
    {
        public const string PinRecoveryCloudUnavailable = ErrorCodes.RecoveryUnavailable;
        public const string PinRecoveryCloudRateLimited = ErrorCodes.RateLimited;
        public const string PinRecoveryTicketInvalid = ErrorCodes.RecoveryTicketInvalid;
        public const string PinRecoveryCloudCodeInvalid = ErrorCodes.RecoveryCodeInvalid;
        public const string PinRecoveryUserNotAuthorized = ErrorCodes.PermissionDenied;
        public const string PinRecoveryDeviceRejected = ErrorCodes.RecoveryTargetInvalid;
        public const string PinRecoveryStatusApproved = "approved";
        public const string PinRecoveryCloudStatusUnavailable = "PIN kurtarma bulut durumu okunamadı ({Error})";
        public const string RecoverySupportCodeMissing = "Kayıtlı kurtarma kodu yok; destek hattını arayın.";
        public const string RecoverySupportPhone = "0850 000 00 00";
    }

    public static class Audit
    {
        public const string PinRecoveryStart = "auth.pin-recovery.start";
        public const string PinRecoveryCloudVerify = "auth.pin-recovery.cloud-verify";
        public const string PinRecoveryCloudStatus = "auth.pin-recovery.cloud-status";
        public const string PinRecoveryAttempt = "auth.pin-recovery.attempt";
        public const string PinRecoveryComplete = "auth.pin-recovery.complete";
        public const string PinRecoveryMethodCloud = "cloud";
        public const string PinRecoveryMethodCloudApproval = "cloud-approval";
        public const string PinRecoveryMethodAdminCode = "admin-code";
        public const string AdminRecoveryCodeReplaced = "Yönetici kurtarma kodu yenilendi";
        public const string DeviceRejected = "auth.pin-recovery.device-rejected";
    }

    public static class Login
    {
        public const string Locked = ErrorCodes.UserLocked;
        public const string ThrottleIpPrefix = "ip:";
    }

    public static class Users
    {
        public const string PinTooRepetitive = ErrorCodes.PinInvalidFormat;
    }

    // Shared words.
    public const string NoValue = "—";
    public const string ListSeparator = ", ";
    /// <summary>The relay's connected state as <c>RelayConnectionState.ToString()</c> gives it.</summary>
    public const string StateNameConnected = nameof(Galvotec.Pos.Delivery.Relay.RelayConnectionState.Connected);
    public const string state_connected = "Bağlı";
    public const string state_disabled = "Kapalı";
    public const string state_enabled = "Açık";
    public const string state_locked = "Kilitli";
    public const string state_not_configured = "Ayarlanmadı";
    public const string state_offline = "Çevrimdışı";
    public const string state_unsupported = "Desteklenmiyor";
    public const string state_warning = "Uyarı";

    // Errors and entities.
    public const string ErrorModuleNotLicensed = ErrorCodes.LicenseModuleDisabled;
    public const string ErrorCloudBackup = ErrorCodes.BackupFailed;
    public const string ErrorConfirmRequired = ErrorCodes.ValidationFailed;
    public const string ErrorRestore = ErrorCodes.BackupRestoreFailed;
    public const string EntityDeliveryChannel = "Paket servis kanalı";
    public const string EntityCloudBackup = "Bulut yedeği";
    public const string NotFoundCategory = "Kategori";
    public const string CategorySortListMismatch = "Ürün listesi kategorinin ürünleriyle aynı olmalı.";
    public const string QrMenuCostMarginPermission = "Maliyet ve kâr marjını görme yetkiniz yok.";

    // Audit and permission areas.
    public const string AuditDeliveryConnectionSaved = "delivery.connection.saved";
    public const string AuditDeliveryChannelSaved = "delivery.channel.saved";
    public const string AuditDisabled = "Kapalı";
    public const string PermDelivery = "Paket servis";
    public const string PermDeliveryChannels = "Paket servis kanalları";
    public const string PermLoyalty = "Sadakat";
    public const string FiscalAreaSettings = "Yazarkasa ayarları";

    // Connections: generic.
    public const string ConnectionsModulePrefix = "";
    public const string ConnectionsModuleOffSuffix = " modülü lisansınızda yok.";
    public const string ConnectionsLicenseRequired = " modülü için lisans gerekir.";
    public const string ConnectionsConnectionError = "Bağlantı hatası";
    public const string ConnectionsCheckInternetAction = "İnternet bağlantısını kontrol edin.";
    public const string CloudUnreachable = "Buluta ulaşılamadı.";
    public const string CloudRelayUnreachable = "Bulut köprüsüne ulaşılamıyor";
    public const string CloudRelayNoConnection = "Bulut köprüsüne bağlanılamadı.";

    // Connections: fiscal.
    public const string TrialSimulatorActive = "Simülatör açık";
    public const string TrialFiscalSupport = "Deneme sürümünde fişler simülatörde kesilir.";
    public const string TrialFiscalSupportAction = "Yazarkasa bağlantısı için destek isteyin.";
    public const string FiscalModeSimulator = "Eğitim (simülatör)";
    public const string FiscalModeSimulatorDetail = "Fişler simülatörde kesilir; mali değeri yoktur.";
    public const string FiscalModeFiscalRequired = "Yazarkasa ile";
    public const string FiscalModeFiscalRequiredDetail = "Her satışın fişi yazarkasadan kesilir.";
    public const string FiscalModeFiscalRequiredAction = "Yazarkasa durumunu kontrol edin.";
    public const string FiscalChangeModeAction = "Çalışma biçimini değiştirin.";
    public const string ConnectionsFiscalNotConfigured = "Yazarkasa ayarlanmadı";
    public const string ConnectionsFiscalConfigureAction = "Yazarkasayı ayarlayın.";
    public const string ConnectionsFiscalRecheckAction = "Bağlantıyı yeniden deneyin.";
    public const string FiscalDeviceReady = "hazır";
    public const string FiscalStatusCheckAction = "Durumu görmek için \"Şimdi kontrol et\"e basın.";
    public const string FiscalAddressInvalid = "Yazarkasa adresi veya portu geçersiz.";
    public const string FiscalTrialTestNotReal = "Deneme sürümünde yazarkasa testi gerçek cihazla yapılmaz.";
    public const string FiscalDeviceProbeFailed = "Yazarkasaya bağlanılamadı: ";
    public const string FiscalProbeNoAnswer = "cihaz yanıt vermedi.";
    public const string FiscalProbeHttpFailed = "cihaza ağ üzerinden ulaşılamadı.";
    public const string FiscalTestOkPrefix = "";
    public const string FiscalTestOkSuffix = " yazarkasası bağlı ve hazır.";
    public const string FiscalPendingNotSupported = "Bu yazarkasa bekleyen satışları listeleyemiyor.";
    public const string FiscalPendingEmpty = "Yazarkasada bekleyen satış yok.";
    public const string FiscalPendingCountPrefix = "Yazarkasada ";
    public const string FiscalPendingCountSuffix = " bekleyen satış var.";
    public const string FiscalPendingUnavailable = "Bekleyen satışlar okunamadı: ";

    public static string FiscalUnknownVendor(string vendor) => $"Bilinmeyen yazarkasa markası {vendor}".TrimEnd() + ".";
    public static string FiscalDuplicateDepartment(decimal vatRate) => $"%{vatRate} KDV için birden fazla departman var.";
    public static string FiscalDuplicateDepartmentCategory(string category, decimal vatRate)
        => $"%{vatRate} KDV ve {category} kategorisi için birden fazla departman var.";

    // Connections: delivery.
    public const string ConnectionsDeliveryTitle = "Paket servis";
    public const string ConnectionsDeliverySubtitle = "Yemeksepeti, Getir, Trendyol, Migros siparişleri";
    public const string ConnectionsDeliveryModulePrefix = "";
    public const string ConnectionsDeliveryModuleSuffix = " modülü lisansınızda yok.";
    public const string ConnectionsDeliveryLicenseAction = "Lisansınıza paket servis modülünü ekleyin.";
    public const string ConnectionsDeliveryNotConfigured = "Paket servis bağlantısı ayarlanmadı.";
    public const string ConnectionsDeliveryNotConfiguredDetail = "Cihaz kimliği ve cihaz anahtarı girilmedi.";
    public const string ConnectionsDeliveryConfigureAction = "Paket servis bağlantısını ayarlayın.";
    public const string ConnectionsDeliveryDisabled = "Paket servis bağlantısı kapalı.";
    public const string ConnectionsDeliveryNoChannel = "Kanal yok";
    public const string ConnectionsDeliveryChannelsSuffix = " kanal bağlı";
    public const string ConnectionsDeliveryAddChannelAction = "Bir pazaryeri kanalı ekleyin.";
    public const string ConnectionsRelayStatePrefix = "Köprü durumu: ";
    public const string ConnectionsRelayStateSuffix = ".";
    public const string DeliveryCloudListUnavailable = "Buluttaki mağaza listesi alınamadı.";
    public const string DeliveryRelayNotConfigured = "Paket servis köprüsü ayarlanmadı.";
    public const string DeliveryChannelNotConfigured = "Ayarlanmadı";
    public const string DeliveryChannelCloudUnknown = "Bulut durumu bilinmiyor";
    public const string DeliveryChannelOff = "Kapalı";
    public const string DeliveryTestOkPrefix = "Köprü bağlı; bulutta ";
    public const string DeliveryTestOkSuffix = " mağaza kayıtlı.";
    public const string DeliveryTestOkNoList = "Köprü bağlı; mağaza listesi alınamadı.";

    // Connections: loyalty.
    public const string ConnectionsLoyaltyModuleOff = "Sadakat modülü kapalı.";
    public const string ConnectionsLoyaltyLicenseSuffix = " modülünü lisansınıza ekleyin.";
    public const string ConnectionsLoyaltyNotReady = "Sadakat bağlantısı açık değil veya API anahtarı girilmedi.";
    public const string ConnectionsLoyaltyConfigureAction = "Sadakat bağlantısını ayarlayın.";
    public const string ConnectionsLoyaltyOnline = "Sadakat bulutu bağlı.";
    public const string ConnectionsLoyaltyOffline = "Sadakat bulutuna ulaşılamıyor.";
    public const string ConnectionsLoyaltyDisabled = "Sadakat bağlantısı kapalı.";
    public const string ConnectionsLoyaltyNotConfigured = "Sadakat API anahtarı veya adresi girilmedi.";
    public const string ConnectionsLoyaltyConnected = "Sadakat bulutuna bağlanıldı.";
    public const string LoyaltyInvalidKeyFormat = "API anahtarı beklenen biçimde değil.";

    // Connections: cloud backup.
    public const string OffSiteCloudLockedFree = "Bulut yedek Standart pakette; bu pakette yedekler bu bilgisayarda alınır.";
    public const string OffSiteCloudLockedNote = "Bulut yedek bu pakette yok.";
    public const string OffSiteCloudLockedSuffix = " modülü lisansınızda yok.";
    public const string OffSiteCloudUnavailable = "Bulut yedek hizmeti kullanılamıyor.";
    public const string ConnectionsBackupPassphraseMissing = "Yedek şifresi belirlenmedi.";
    public const string ConnectionsCloudUploadDisabled = "Bulut yedek kapalı.";
    public const string ConnectionsCloudLockedSuffix = " modülünü lisansınıza ekleyin.";
    public const string ConnectionsCloudOffline = "Bulut yüklemesi kapalı.";
    public const string ConnectionsCloudUploadFailing = "Yükleme başarısız";
    public const string ConnectionsCloudUploadRetry = "Yükleme yeniden denenecek.";
    public const string ConnectionsCloudNoUploadYet = "Henüz yükleme yok";
    public const string ConnectionsCloudNoUploadYetDetail = "Buluta henüz yedek yüklenmedi.";
    public const string ConnectionsCloudUploadAction = "Şimdi yedek alıp yükleyin.";
    public const string lastUploadPrefix = "Son yükleme: ";
    public const string CloudBackupLastTimeFormat = "dd.MM.yyyy HH:mm";
    public const string CloudBackupCultureTag = "tr-TR";
    public const string CloudUploadAlwaysOn = CloudCannotBeDisabled;
    public const string CloudUploadAlwaysOnPrefix = CloudCannotBeDisabled + " ";
    public const string CloudUploadOff = "Bulut yüklemesi kapalı.";
    public const string CloudUploadDone = "Yedek buluta yüklendi.";
    public const string CloudUploadFailedPrefix = "Yedek buluta yüklenemedi: ";
    public const string CloudBackupNotAvailable = "Bulut yedek hizmeti kullanılamıyor.";
    public const string CloudBackupNoAddress = "Bulut yedek adresi yok.";
    public const string CloudBackupListFailed = "Bulut yedekleri listelenemedi: ";
    public const string CloudBackupDownloadFailed = "Bulut yedeği indirilemedi: ";
    private const string CloudCannotBeDisabled = "Bulut yedek standarttır, kapatılamaz.";

    // Connections: printing.
    public const string ConnectionsPrintingTitle = "Yazıcılar";
    public const string ConnectionsPrintingSubtitle = "Fiş, mutfak ve etiket yazıcıları";
    public const string ConnectionsPrintingNone = "Yazıcı eklenmedi.";
    public const string ConnectionsPrintingAddAction = "Bir yazıcı ekleyin.";
    public const string ConnectionsPrintingReady = "Hazır";
    public const string PrintingPreviewOnly = "Yalnız önizleme";
    public const string ConnectionsPrintersCountSuffix = " yazıcı: ";
    public const string ConnectionsPrintingPreviewAction = "Yazdırmak için önizleme modunu kapatın.";
}
