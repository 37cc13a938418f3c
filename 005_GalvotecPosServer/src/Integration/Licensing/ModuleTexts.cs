using Galvotec.Pos.Licensing;

namespace Galvotec.Pos.Server.Integration.Licensing;

/// <summary>
/// Lisans modüllerinin kullanıcıya gösterilen açıklamaları; tanımsız modüller
/// için katalogdaki görünen ad kullanılır.
/// </summary>
public static class ModuleTexts
{
    // Açıklamalar yalnız Türkçe.
    public static string Description(LicenseModule module) => module switch
    {
        LicenseModule.Business => "İşletme yönetimi — çekirdek",
        LicenseModule.Service => "Servis yönetimi",
        LicenseModule.PosCore => "Perakende adisyon akışı — çekirdek",
        LicenseModule.Retail => "Perakende raporları — çekirdek",
        LicenseModule.Restaurant => "Masa, salon ve kat planı",
        LicenseModule.Kitchen => "Mutfak ekranı (KDS)",
        LicenseModule.Reservation => "Randevu ve rezervasyon",
        LicenseModule.ClosePeriod => "Dönem sonu raporu",
        LicenseModule.PriceTools => "Toplu zam ve doğrulama",
        LicenseModule.Report => "Perakende raporları — çekirdek",
        _ => ModuleCatalog.DisplayName(module),
    };
}
