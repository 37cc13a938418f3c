using Galvotec.Pos.Contracts.Licensing;

namespace Galvotec.Pos.Desktop.Domain;

/// <summary>
/// Lisans modüllerinin kullanıcıya gösterilen adları.
/// </summary>
public static class ModuleNames
{
    /// <summary>Modül anahtarından görünen ada (büyük/küçük harf duyarsız).</summary>
    private static readonly IReadOnlyDictionary<string, string> Names = new Dictionary<string, string>(
        StringComparer.OrdinalIgnoreCase)
    {
        ["File"] = "Servis Araçları",
        ["Takeaway"] = "Paket Servis",
        [nameof(LicensedModule.KitchenDisplay)] = "Mutfak Ekranı",
        [nameof(LicensedModule.WaiterTerminal)] = "Garson",
        ["Cashier"] = "Kasiyer",
        ["TableOrder"] = "QR Müşteri Siparişi",
        [nameof(LicensedModule.QrMenu)] = "Dijital Menü",
        [nameof(LicensedModule.Delivery)] = "Eve Sipariş",
        [nameof(LicensedModule.AdvancedReports)] = "Raporlama",
        [nameof(LicensedModule.FiscalDevice)] = "ÖKC Yazarkasa",
        ["NoFiscal"] = "ÖKC Olmadan",
        ["MobileClients"] = "Mobil Garson & Kurye",
        ["Payment"] = "Ödeme",
        ["Pdks"] = "Personel Puantaj",
    };

    /// <summary>Modülün görünen adı.</summary>
    public static string Of(LicensedModule module) => FromKey(module.ToString());

    /// <summary>
    /// Tanımlı modülde kendi görünen adı; tanımsızsa sunucunun verdiği adın görünen adı,
    /// o da yoksa modül anahtarının görünen adı.
    /// </summary>
    public static string Display(LicensedModule module, string? serverName) =>
        Enum.IsDefined(module) ? Of(module)
            : string.IsNullOrWhiteSpace(serverName) ? FromKey(module.ToString())
            : FromKey(serverName.Trim());

    /// <summary>Anahtarın görünen adı — bilinmeyen anahtar olduğu gibi döner (eski istemci, yeni modül).</summary>
    public static string FromKey(string key) =>
        Names.TryGetValue(key, out var isim) ? isim : key;
}
