/*
 * Holds the agreement and consent wording for the legal approval step. The page addresses are
 * built by joining a base address constant to a path for each page.
 */
namespace Galvotec.Pos.Desktop.Domain;

public static class LegalUiTexts
{
    /// <summary>
    /// The three page constants below are this base followed by a path. Because const concatenation
    /// is folded at compile time, changing the base moves all three.
    /// </summary>
    public const string SiteBaseUrl = "https://www.vendor.example";
    public const string AgreementUrl = SiteBaseUrl + "/lisans-ve-hizmet-sozlesmesi";
    public const string DpaUrl = SiteBaseUrl + "/veri-isleme-sozlesmesi";
    public const string ExplicitConsentUrl = SiteBaseUrl + "/acik-riza";

    /// <summary>
    /// Zorunlu onay kutusu metni
    /// </summary>
    public const string RequiredBox =
        "Lisans ve Hizmet Sözleşmesini ve Veri İşleme Sözleşmesini kabul ediyorum; KVKK Aydınlatma Metnini okudum.";
    /// <summary>
    /// These are short link labels for the agreement, data processing and information notice texts.
    /// </summary>
    public const string ReadAgreement = "Sözleşme";
    public const string ReadDpa = "Veri işleme";
    public const string ReadKvkk = "Aydınlatma";

    /// <summary>
    /// The text marks this consent as optional, unlike the required box. NeedRequired warns only
    /// about the required one.
    /// </summary>
    public const string WhatsAppConsent =
        "Kodu WhatsApp ile almak için telefon numaramın ve kodun yurt dışındaki WhatsApp sunucularına aktarılmasına açık rıza veriyorum (isteğe bağlı).";
    public const string ReadExplicitConsent = "Açık rıza metni";

    /// <summary>Zorunlu kutu işaretlenmeden gösterilen uyarı</summary>
    public const string NeedRequired =
        "Devam etmek için sözleşme ve aydınlatma kutusunu işaretleyin.";

    /// <summary>Sözleşmenin önemli maddelerinin sade özeti</summary>
    public const string KeyTerms =
        "Önemli maddeler: fiş, fatura ve KDV ayarı gibi mali yükümlülükler sizdedir; GALVOTEC'nın sorumluluğu kast ve ağır kusur dışında son 12 ayda ödenen bedelle sınırlıdır; bulut yedek parolası yalnız sizdedir; tacir müşteride elektronik kayıtlar delil sözleşmesi kapsamındadır, yetkili yer Bursa'dır. Onayınız sürüm ve metin özetiyle kaydedilir.";
}
