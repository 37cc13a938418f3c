/*
 * Holds the Turkish wording for cup-label settings, the customer-name prompt at the till and the
 * label reprint actions. It also has three switches that map the printing enums to display labels
 * taken from the Strings resources. The constants are fixed values, and each switch falls back to
 * a default label for any enum value it does not name.
 */
using Galvotec.Pos.Contracts.Printing;
using Strings = Galvotec.Pos.Desktop.Resources.Strings;

namespace Galvotec.Pos.Desktop.Domain;

/// <summary>Bardak etiketi ekranı metinleri — yalın Türkçe.</summary>
public static class CupLabelTexts
{
    public const string Section = "Bardak etiketi";

    public const string Intro = "Kahve gibi içeceklerde bardağa yapıştırılan küçük etikete içeceğin adı, seçenekleri ve müşterinin adı basılır. Her bardak için bir etiket çıkar.";

    public const string Printer = "Etiket yazıcısı";

    public const string PrinterHint = "Etiketin basılacağı yazıcı. Önce Yazıcılar bölümünde yazıcıyı ekleyin (USB ise Windows yazıcısı, ağ ise IP adresi); \"Kapalı\" seçilirse etiket basılmaz.";

    public const string PrinterOff = "Kapalı (etiket basılmaz)";

    public const string Language = "Yazıcı dili";

    /// <summary>
    /// The three printer languages described here match the three labels that LanguageText returns.
    /// </summary>
    public const string LanguageHint = "Yazıcının kutusunda ya da kılavuzunda yazar. Çoğu etiket yazıcısı TSPL kullanır; Zebra ise ZPL. Etiket yazıcınız yoksa ESC/POS seçip fiş yazıcısına küçük bardak fişi bastırabilirsiniz.";

    public const string Size = "Etiket boyutu";

    public const string SizeHint = "Rulodaki tek etiketin eni × boyu (mm). Listede yoksa \"Özel\" seçip ölçüyü yazın.";

    public const string SizeCustom = "Özel";

    public const string Width = "En (mm)";

    public const string Height = "Boy (mm)";

    public const string Gap = "Boşluk (mm)";

    public const string GapHint = "Boşluk: iki etiket arasındaki mesafe; çoğu ruloda 2 mm.";

    public const string Dpi = "Çözünürlük";

    /// <summary>
    /// The 203 and 300 dpi values are written into the hint text and do not follow any list of
    /// choices in code.
    /// </summary>
    public const string DpiHint = "Çoğu etiket yazıcısı 203 dpi'dır; kutuda 300 dpi yazıyorsa onu seçin.";

    public const string Margin = "Kenar payı (mm)";

    public const string MarginHint = "Yazı kenara çok yakın ya da kesik çıkıyorsa artırın.";

    public const string Rotate = "Etiketi ters (180°) bas";

    public const string RotateHint = "Etiket yazıcıdan baş aşağı çıkıyorsa işaretleyin.";

    public const string Invert = "Renkleri ters çevir";

    public const string InvertHint = "Deneme etiketi siyah zeminli (negatif) çıkıyorsa işaretleyin.";

    public const string Template = "Görünüm";

    /// <summary>
    /// The three looks described here match the three labels that TemplateText returns.
    /// </summary>
    public const string TemplateHint = "Sade: çerçevesiz. Klasik: ince çerçeve, üstte küçük logo. Modern: logo ortada, üst ve altta çift çizgi.";

    public const string Fields = "Etikette görünenler";

    /// <summary>
    /// This hint states that the customer name, drink and options always print and price never
    /// does; the toggles below cover only the optional fields.
    /// </summary>
    public const string FieldsHint = "Müşteri adı, içecek ve seçenekler her zaman basılır; fiyat basılmaz.";

    public const string ShowBusinessName = "İşletme adı";

    public const string ShowDateTime = "Tarih ve saat";

    /// <summary>
    /// The date in this hint is only an example of the printed format.
    /// </summary>
    public const string ShowDateTimeHint = "Siparişin mutfağa gönderildiği an (ör. 05.10.2026 14:32); küçük etikette tarih kısalır, saat her zaman görünür.";

    public const string ShowCounter = "Bardak sayacı (1/2, 2/2)";

    public const string ShowOrderNo = "Sipariş numarası";

    public const string ShowLogo = "Logo göster";

    public const string LogoFromReceipt = "Hesap fişinde yüklü logo kullanılır.";

    public const string LogoPick = "Logo seç";

    public const string LogoClear = "Logoyu kaldır";

    public const string LogoHint = "Logo siyah-beyaza çevrilir ve etiketin üstünde küçük basılır; yer yetmezse kendiliğinden küçülür ya da basılmaz.";

    public const string FooterNote = "Alt not (isteğe bağlı)";

    public const string FooterNoteHint = "Etiketin en altına küçük bir satır: \"Afiyet olsun\" ya da sosyal medya adınız. Boş bırakılırsa satır basılmaz.";

    public const string AskName = "Müşteri adını sor";

    public const string AskNameHint = "Etiketli ürün mutfağa gönderilirken (ya da ödeme alınırken) ad boşsa kasada küçük bir pencere açılır.";

    /// <summary>
    /// AskText reads its labels from the Strings resources, not from these constants, so editing
    /// these three does not change what AskText returns.
    /// </summary>
    public const string AskAlways = "Her zaman";

    public const string AskTakeAway = "Yalnız al götür ve paket";

    public const string AskNever = "Sorma";

    public const string Products = "Hangi ürünlere etiket basılsın";

    /// <summary>
    /// A product's own setting overrides its category's setting, and "Kategoriye göre" leaves the
    /// product following its category.
    /// </summary>
    public const string ProductsHint = "Kategoriyi işaretleyin; o kategorinin tüm ürünlerine etiket basılır. Bir ürünü ayrıca açıp kapatabilirsiniz (ürün ayarı kategoriyi ezer).";

    public const string ProductFollow = "Kategoriye göre";

    public const string ProductOn = "Bas";

    public const string ProductOff = "Basma";

    public const string SelectCategory = "Ürünleri görmek için soldan bir kategoriye dokunun.";

    public const string Preview = "Önizleme";

    public const string PreviewHint = "Etiketin gerçek oranlı görüntüsü (örnek sipariş). Siyah alanlar basılır.";

    public const string PreviewFontMissing = "Önizleme için yazı tipi bulunamadı.";

    public const string PreviewFailed = "Önizleme çizilemedi. Ayarları kaydedebilir ve deneme etiketi basabilirsiniz.";

    public const string Test = "Deneme etiketi bas";

    public const string TestSent = "Deneme etiketi yazıcıya gönderildi.";

    public const string TestNeedsPrinter = "Önce etiket yazıcısını seçin.";

    public const string Saved = "Bardak etiketi ayarı kaydedildi.";

    /// <summary>
    /// The allowed size ranges are written into the text, so they do not follow whatever validation
    /// limits the code applies.
    /// </summary>
    public const string Invalid = "Etiket boyutu 20–110 × 15–100 mm olmalı.";

    public const string NameTitle = "Müşteri adı (isteğe bağlı)";

    /// <summary>
    /// This hint says an empty name makes the label show the order number instead.
    /// </summary>
    public const string NameHint = "Bardak etiketine basılır. Boş bırakırsanız etikette sipariş numarası yazar.";

    public const string PrintWithName = "Etiketi bas";

    public const string PrintWithoutName = "Adsız bas";

    /// <summary>
    /// {0} receives a suggested name, such as the first word of the member reference or customer
    /// name that CupLabelRules.Suggest returns, cut to 30 characters.
    /// </summary>
    public const string NameSuggestionFormat = "Öneri: {0}";

    /// <summary>
    /// This text says the kitchen send still went through and the name will be retried on the next
    /// send.
    /// </summary>
    public const string NameSaveFailed = "Müşteri adı kaydedilemedi; ürünler mutfağa gönderildi. Ad bir sonraki gönderimde yeniden denenecek.";

    public const string CustomerLabel = "Müşteri adı (etiket)";

    public const string CustomerLabelFormat = "Etiket: {0}";

    public const string ReprintLine = "Etiketi yeniden bas (seçili satır)";

    public const string ReprintOrder = "Etiketleri yeniden bas (tüm adisyon)";

    public const string ReprintAction = "Bardak etiketini yeniden bas";

    /// <summary>
    /// An interpolated string built only from constant parts is allowed as a const, so the value is
    /// the plain literal and {0} stays a format placeholder for the number of labels sent.
    /// </summary>
    public const string ReprintDoneFormat = $"{"{0} etiket yazıcıya gönderildi."}";

    public const string ReprintNone = "Bu satırda basılacak etiket yok (ürün etiketli değil ya da mutfağa gönderilmedi).";

    public const string SelectLineFirst = "Önce bir satır seçin.";

    /// <summary>
    /// Always and Never get their own labels. TakeAwayAndDelivery, like any other value, falls to
    /// the take-away label.
    /// </summary>
    public static string AskText(CustomerNamePrompt p) => p switch
    {
        CustomerNamePrompt.Always => Strings.CupLabel_AskAlways,
        CustomerNamePrompt.Never => Strings.CupLabel_AskNever,
        _ => Strings.CupLabel_AskTakeAway,
    };

    /// <summary>
    /// Tspl and Zpl are matched explicitly, and every other value is labelled ESC/POS.
    /// </summary>
    public static string LanguageText(CupLabelLanguage l) => l switch
    {
        CupLabelLanguage.Tspl => Strings.CupLabel_LangTspl,
        CupLabelLanguage.Zpl => Strings.CupLabel_LangZpl,
        _ => Strings.CupLabel_LangEscPos,
    };

    /// <summary>
    /// Simple and Modern are matched explicitly, and every other value is labelled Classic.
    /// </summary>
    public static string TemplateText(CupLabelTemplate t) => t switch
    {
        CupLabelTemplate.Simple => Strings.CupLabel_TemplateSimple,
        CupLabelTemplate.Modern => Strings.CupLabel_TemplateModern,
        _ => Strings.CupLabel_TemplateClassic,
    };
}
