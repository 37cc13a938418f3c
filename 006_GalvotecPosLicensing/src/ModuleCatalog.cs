/*
 * Holds the licensable module catalog as fixed lists and switch mappings: user-facing labels for
 * modules, editions and plans, default module sets per edition, and exclusion lists for free,
 * trial and lapsed-renewal cases. DefaultModules returns StandardModules for Professional. For
 * Enterprise it rebuilds the same contents from Karar194LokmoModules plus four extras. It returns
 * an empty list for any other value. TryParse accepts a code only on an exact-case name match, and
 * Enum.IsDefined rejects numeric strings such as "999" that parse but name no member.
 */
namespace Galvotec.Pos.Licensing;

/// <summary>
/// Satışa sunulan özellik kataloğu: modül listeleri, son kullanıcıda görünen etiketler ve
/// sürümlerin varsayılan modülleri.
/// </summary>
public static class ModuleCatalog
{
    /// <summary>Tüm katalog modülleri — TEK.</summary>
    public static IReadOnlyList<LicenseModule> All { get; } = Enum.GetValues<LicenseModule>();

    /// <summary>TEK satılan paket: PROFESYONEL.</summary>
    public const Edition SoldEdition = Edition.Professional;
    /// <summary>
    /// Maps each module to its label. Any value outside the switch, such as an integer cast to
    /// LicenseModule, falls back to its enum name through ToString.
    /// </summary>
    public static string DisplayName(LicenseModule module) => module switch
    {
        LicenseModule.Tables => "Tablo & sipariş",
        LicenseModule.Delivery => "Paket servis",
        LicenseModule.Loyalty => "Sadakat",
        LicenseModule.Inventory => "Reçete / stok",
        LicenseModule.KitchenDisplay => "Mutfak ekranı",
        LicenseModule.WaiterTerminal => "Çalışan & yönetici",
        LicenseModule.AdvancedReports => "Gelişmiş raporlar",
        LicenseModule.MultiLocation => "Çoklu şube",
        LicenseModule.FiscalDevice => "Mali cihaz",
        LicenseModule.CloudBackup => "Bulut yedekleme",
        LicenseModule.OwnerApp => "Sahip uygulaması",
        LicenseModule.Promotions => "Kampanya & kampanya promosyonu",
        LicenseModule.QrMenu => "QR menü + online sipariş",
        _ => module.ToString(),
    };

    /// <summary>
    /// Professional is shown as "Standart", the same label DisplayName(LicensePlan) gives to every
    /// non-Free plan. Undefined values fall back to their enum name.
    /// </summary>
    public static string DisplayName(Edition edition) => edition switch
    {
        Edition.Starter => "Başlangıç",
        Edition.Professional => "Standart",
        Edition.Enterprise => "Kurumsal",
        _ => edition.ToString(),
    };
    /// <summary>
    /// Compares against the single SoldEdition constant, so this returns true only for
    /// Professional, and false for Starter and Enterprise.
    /// </summary>
    public static bool IsSold(Edition edition) => edition == SoldEdition;

    /// <summary>Sürümün varsayılan modül listesi; tanınmayan sürüm için boş.</summary>
    public static IReadOnlyList<LicenseModule> DefaultModules(Edition edition) => edition switch
    {
        Edition.Starter => [LicenseModule.Tables, LicenseModule.FiscalDevice, LicenseModule.CloudBackup, LicenseModule.QrMenu],
        Edition.Professional => StandardModules,
        Edition.Enterprise => [.. Karar194LokmoModules, LicenseModule.OwnerApp, LicenseModule.Promotions, LicenseModule.QrMenu, LicenseModule.Delivery],
        _ => [],
    };

    /// <summary>
    /// StandardModules spreads this list in its own static initializer. Static initializers run in
    /// declaration order, so this property must stay above StandardModules, or that spread would
    /// read null and type initialization would fail.
    /// </summary>
    public static IReadOnlyList<LicenseModule> Karar194LokmoModules { get; } =
    [
        LicenseModule.Tables,
        LicenseModule.FiscalDevice,
        LicenseModule.CloudBackup,
        LicenseModule.Inventory,
        LicenseModule.KitchenDisplay,
        LicenseModule.WaiterTerminal,
        LicenseModule.AdvancedReports,
    ];
    /// <summary>Standart modül listesi: <see cref="Karar194LokmoModules"/> + OwnerApp, Promotions, QrMenu, Delivery.</summary>
    public static IReadOnlyList<LicenseModule> StandardModules { get; } =
    [
        .. Karar194LokmoModules, LicenseModule.OwnerApp, LicenseModule.Promotions, LicenseModule.QrMenu, LicenseModule.Delivery,
    ];

    /// <summary>
    /// Holds nine modules: StandardModules without WaiterTerminal and OwnerApp. Like every other
    /// list here, it is built once and shared.
    /// </summary>
    public static IReadOnlyList<LicenseModule> Karar222StandardModules { get; } =
    [
        LicenseModule.Tables, LicenseModule.FiscalDevice, LicenseModule.CloudBackup, LicenseModule.Inventory,
        LicenseModule.KitchenDisplay, LicenseModule.AdvancedReports, LicenseModule.Promotions, LicenseModule.QrMenu,
        LicenseModule.Delivery,
    ];
    /// <summary>Süresi dolmuş yenilemede kapatılan modüller.</summary>
    public static IReadOnlyList<LicenseModule> RenewalLapsedExcluded { get; } =
    [
        LicenseModule.CloudBackup, LicenseModule.QrMenu, LicenseModule.OwnerApp, LicenseModule.WaiterTerminal,
        LicenseModule.Loyalty, LicenseModule.MultiLocation,
    ];

    /// <summary>Plan kodunun müşteri tarafındaki etiketi.</summary>
    public static string DisplayName(LicensePlan plan) => plan switch
    {
        LicensePlan.Free => "Başlangıç",
        _ => "Standart",
    };
    /// <summary>
    /// Holds three modules. This list shares Loyalty and MultiLocation with RenewalLapsedExcluded
    /// but adds Delivery, and it leaves out CloudBackup, QrMenu, OwnerApp and WaiterTerminal.
    /// </summary>
    public static IReadOnlyList<LicenseModule> TrialFullStageExcluded { get; } =
    [
        LicenseModule.Delivery, LicenseModule.Loyalty, LicenseModule.MultiLocation,
    ];

    /// <summary>Ücretsiz pakette açık modüller.</summary>
    public static IReadOnlyList<LicenseModule> FreeModules { get; } =
        [LicenseModule.Tables];

    /// <summary>Ücretsiz pakette kapalı modüller.</summary>
    public static IReadOnlyList<LicenseModule> FreeExcludedModules { get; } =
    [
        LicenseModule.WaiterTerminal, LicenseModule.KitchenDisplay, LicenseModule.Inventory, LicenseModule.MultiLocation,
        LicenseModule.CloudBackup, LicenseModule.OwnerApp, LicenseModule.Delivery, LicenseModule.Promotions,
        LicenseModule.QrMenu, LicenseModule.AdvancedReports, LicenseModule.Loyalty,
    ];

    /// <summary>Kod → modül; büyük/küçük harf duyarlı, yalnız tanımlı değerler kabul edilir.</summary>
    public static bool TryParse(string? code, out LicenseModule module)
        => Enum.TryParse(code, ignoreCase: false, out module) && Enum.IsDefined(module);
}
