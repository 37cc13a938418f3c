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
        LicenseModule.Tables => "Masa, salon ve kat planı",
        LicenseModule.KitchenDisplay => "Mutfak ekranı (KDS)",
        _ => ModuleCatalog.DisplayName(module),
    };
}
