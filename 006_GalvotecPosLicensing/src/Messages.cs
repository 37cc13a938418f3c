/*
 * Looks up Turkish text for license-guard message keys in a static catalog. Get returns the key
 * itself when it has no entry, so a missing entry shows the raw key instead of throwing. Format
 * uses that text as a composite format string with Turkish culture. Entries with {0} or {1}
 * placeholders must go through Format with enough arguments, because too few makes string.Format
 * throw FormatException.
 */
using System.Globalization;

namespace Galvotec.Pos.Licensing;

/// <summary>
/// Lisans guard mesajları — kendi anahtarları. Türkçe tek dil.
/// </summary>
public static class Messages
{
    /// <summary>Anahtarın metni (kataloga bakar; yoksa anahtarın kendisini döner).</summary>
    public static string Get(string key) => Tr.TryGetValue(key, out var text) ? text : key;

    /// <summary>
    /// Arguments are formatted with the "tr" culture, so a number such as 1234.5 under {0:N1}
    /// renders as "1.234,5". For example, Format("skuguard.tenant_mismatch", "X1") ends the text
    /// with "[X1]".
    /// </summary>
    public static string Format(string key, params object?[] args)
        => string.Format(CultureInfo.GetCultureInfo("tr"), Get(key), args);

    /// <summary>
    /// The ordinal comparer makes keys exact and case-sensitive, so "License.missing" finds no
    /// entry and Get returns the key unchanged.
    /// </summary>
    private static readonly Dictionary<string, string> Tr = new(StringComparer.Ordinal)
    {
        ["license.missing"] = "Bu bilgisayarda lisans bulunamadı. POS başlatılıyor.",
        ["license.tampered"] = "Lisans dosyası doğrulanamadı (imza geçersiz).",
        ["license.parse"] = "Lisans dosyası okunamadı.",
        ["license.tenant_mismatch"] = "Bu lisans başka bir kiracıya ait.",
        ["license.device_mismatch"] = "Bu lisans bu cihaza ait değil.",
        ["launch.hw_lock_failed"] = "Donanım koruması (disk/MAC) doğrulanamadı. POS başlatılıyor.",
        ["hwkey.required"] = "Bu lisansta donanım koruması (USB/dongle) zorunlu, anahtarınız çıkarılmış olabilir. POS başlatılıyor.",
        ["hwkey.binding_mismatch"] = "Takılı anahtar bu lisansa ait değil (farklı bir anahtar). POS başlatılıyor.",
        ["subscription.blocked"] = "Abonelik süresi doldu; yazılım kilitlendi. POS başlatılıyor.",
        ["subscription.grace"] = "Abonelik süresi doldu; koruma süresindesiniz — satış sonlandırılamaz / fiş kapatılamaz, rapor alın ve ödemeyi tamamlayın.",
        ["subscription.confirmed_before_expiry_paid"] = "Abonelik süresi doldu, işlem onaylandı; yapılan son işlem yine de alınamıyor. Süresi biten işlemleri terminale girin; yönetici koduyla satırı iptal edin (hiçbir veri değişmiyor).",
        ["subscription.confirmed_before_expiry_uncollected"] = "Abonelik süresi doldu, işlem onaylandı; ödemesi POS'a düşmedi. Ödemeyi alın veya işlemi iptal edin.",
        ["subscription.attempted_expired"] = "Abonelik süresi doldu; son işleminiz reddedildi, yeni işlem yapılamaz.",
        ["skuguard.barode_required[0]"] = "Bu lisansta '{0}' (barkod) kullanımı zorunlu; ürün sütunu için barkod seçilmedi. [{1}]",
        ["skuguard.marka_required[0]"] = "Bu lisansta '{0}' (marka) kullanımı zorunlu; ürün sütunu için marka seçilmedi. [{1}]",
        ["skuguard.sku_required[0]"] = "Bu lisansta '{0}' (stok kodu) kullanımı zorunlu; ürün sütunu için stok (SKU) kodu seçilmedi. [{1}]",
        ["skuguard.tenant_mismatch"] = "Bu lisans başka bir firmaya ait; skorlar farklıysa istatistikler de farklı olur. Bilgiler kaybolmuş veya hata oluşmuş olabilir; lütfen destekle görüşün. [{0}]"
    };
}
