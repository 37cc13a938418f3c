namespace Galvotec.Pos.Licensing;

/// <summary>
/// Lisans durumundan türeyen operasyon yetki paketi: satış, gün kapanışı ve
/// açılışı, mali cihaz kullanımı, yönetim, gelişmiş rapor, açık sipariş
/// kapanışı, veri görüntüleme ve yönetici PIN'iyle kapanış.
/// </summary>
public sealed record OperationCapabilities
{
    /// <summary>Satış yapılabilir mi?</summary>
    public bool CanSell { get; init; }

    /// <summary>Gün kapatılabilir mi?</summary>
    public bool CanCloseDay { get; init; }

    /// <summary>Yeni gün açılabilir mi?</summary>
    public bool CanOpenNewDay { get; init; }

    /// <summary>Mali cihaz kullanılabilir mi?</summary>
    public bool CanUseFiscalDevice { get; init; }

    /// <summary>Yönetim işlemleri yapılabilir mi?</summary>
    public bool CanManage { get; init; }

    /// <summary>Gelişmiş raporlar alınabilir mi?</summary>
    public bool CanAdvancedReport { get; init; }

    /// <summary>Açık siparişler kapatılabilir mi?</summary>
    public bool CanSettleOpenOrders { get; init; }

    /// <summary>Veriler görüntülenebilir mi?</summary>
    public bool CanViewData { get; init; }

    /// <summary>Yönetici PIN'iyle kapanış yapılabilir mi?</summary>
    public bool CanCloseOutWithManagerPin { get; init; }

    /// <summary>Yönetici PIN'iyle kapanış dışında tüm operasyonlar açık.</summary>
    public static OperationCapabilities Full { get; } = new()
    {
        CanSell = true,
        CanCloseDay = true,
        CanOpenNewDay = true,
        CanUseFiscalDevice = true,
        CanManage = true,
        CanAdvancedReport = true,
        CanSettleOpenOrders = true,
        CanViewData = true,
    };

    /// <summary>Satış ve gün kapanışı açık; yeni gün, yönetim ve gelişmiş rapor kapalı.</summary>
    public static OperationCapabilities Restricted { get; } = new()
    {
        CanSell = true,
        CanCloseDay = true,
        CanOpenNewDay = false,
        CanUseFiscalDevice = true,
        CanManage = false,
        CanAdvancedReport = false,
        CanSettleOpenOrders = true,
        CanViewData = true,
    };

    /// <summary>Hiçbir operasyon açık değil.</summary>
    public static OperationCapabilities Locked { get; } = new();

    /// <summary>Yalnızca kapanış: gün kapanışı, mali cihaz, açık sipariş kapanışı
    /// ve yönetici PIN'iyle kapanış açık.</summary>
    public static OperationCapabilities LockedWithCloseOut { get; } =
        Locked with
        {
            CanCloseOutWithManagerPin = true,
            CanUseFiscalDevice = true,
            CanSettleOpenOrders = true,
            CanCloseDay = true,
        };

    /// <summary>Satış ve yeni gün kapalı; kapanış, raporlar ve veri görüntüleme açık.</summary>
    public static OperationCapabilities SalesLockedReportsOpen { get; } =
        Locked with
        {
            CanSell = false,
            CanCloseDay = true,
            CanOpenNewDay = false,
            CanUseFiscalDevice = true,
            CanManage = false,
            CanAdvancedReport = true,
            CanSettleOpenOrders = true,
            CanViewData = true,
            CanCloseOutWithManagerPin = true,
        };

    /// <summary>Süresi dolmuş lisansın yetki paketi: deneme olmayan, 5. nesil ve
    /// üstü abonelik satışı kapalı raporları açık pakete, diğerleri yalnızca
    /// kapanış paketine düşer.</summary>
    public static OperationCapabilities ForExpired(LicensePayload? lic)
    {
        // Only a non-trial subscription whose rights generation is 5 or more gets the reports-open
        // set. A null licence fails the pattern and falls back to the close-out set.
        bool modernGenerationLicense = lic is
        {
            // The property pattern also fails when Rights is null, so such a licence gets the
            // close-out set.
            Type: LicenseType.Subscription,
            IsTrial: false,
        } and { Rights.Generation: >= 5 };
        // Both results keep day closing, fiscal device use, open-order settling and manager-PIN
        // close-out. Only the modern set adds advanced reports and data viewing. Neither allows
        // selling, opening a new day or management.
        return modernGenerationLicense
            ? SalesLockedReportsOpen
            : LockedWithCloseOut;
    }

    /// <summary>Süren deneme: mali cihaz dışında tam yetki.</summary>
    public static OperationCapabilities TrialActive { get; } =
        Full with { CanUseFiscalDevice = false };

    /// <summary>Süresi dolmuş deneme: satış, yeni gün, mali cihaz ve yönetim kapalı.</summary>
    public static OperationCapabilities TrialExpired { get; } =
        new()
        {
            CanSell = false,
            CanCloseDay = true,
            CanOpenNewDay = false,
            CanUseFiscalDevice = false,
            CanManage = false,
            CanAdvancedReport = true,
            CanSettleOpenOrders = true,
            CanViewData = true,
        };
}
