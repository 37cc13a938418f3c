/*
 * Holds the Turkish captions and messages for the ready-image library window and for the image
 * picker on the product card, all as compile-time constants. Several of them are format strings
 * filled with counts, names or a file name.
 */
namespace Galvotec.Pos.Desktop.Domain;

/// <summary>
/// Hazır görsel kütüphanesi penceresi ve ürün karttaki seçim düğmesinin metinleri (TR)
/// </summary>
public static class ImageLibraryTexts
{
    public const string Pick = "Görsel seç";
    public const string OwnPhoto = "Kendi fotoğrafım…";
    public const string Remove = "Görseli kaldır";
    public const string Title = "Hazır görseller";
    public const string Hint = "Markasız, telif sorunsuz ürün görselleri. Dokunun, ürüne hemen kaydedilir; QR menüye de gider.";
    public const string SearchHint = "Ürün adı yazın (ör. latte, tost, kola)";
    public const string AllCategories = "Tümü";
    public const string Suggested = "Önerilen";
    public const string NoResult = "Bu adla görsel yok. Başka bir ad deneyin ya da kategoriden seçin.";
    /// <summary>
    /// The doubled backslash is a C# escape, so the message shows a single backslash in the folder
    /// path.
    /// </summary>
    public const string NotInstalled = "Görsel kütüphanesi bu kurulumda yok (Assets\\UrunGorselleri).";
    public const string Close = "Kapat";
    public const string Applied = "Hazır görsel kaydedildi: {0}. QR menüye de gider.";
    public const string SaveProductFirst = "Hazır görsel için önce ürünü kaydedin.";
    public const string CountFormat = "{0} görsel";

    /// <summary>Toplu uygulama: {0} = eşleşen ürün sayısı, {1} = eşleşen ürün adlarından örnek</summary>
    public const string BulkTitle = "Hazır görseller";
    /// <summary>
    /// {0} is the number of matched products and {1} is a sample of their names, as the summary
    /// above states.
    /// </summary>
    public const string BulkText = "{0} ürün için hazır görsel bulundu (ör. {1}). Hepsine uygulansın mı? Sonradan ürün kartından değiştirebilirsiniz.";
    public const string BulkApply = "Uygula";
    public const string BulkSkip = "Şimdi değil";
    /// <summary>
    /// The slots are the done count and the total, for example "Görseller uygulanıyor: 3/10…". The
    /// ellipsis is a single character.
    /// </summary>
    public const string BulkProgress = "Görseller uygulanıyor: {0}/{1}…";
    /// <summary>
    /// BulkDone and BulkPartial start with a space so they can be appended after another sentence.
    /// BulkPartial adds a second count for products that failed.
    /// </summary>
    public const string BulkDone = " {0} ürüne hazır görsel eklendi.";
    public const string BulkPartial = " {0} ürüne hazır görsel eklendi; {1} ürün eklenemedi.";

    /// <summary>Lisans bildirimi</summary>
    public const string LicenseTitle = "Açık kaynak ve lisans bildirimleri";
    /// <summary>
    /// The + joins literals, so the compiler folds the license notice into a single constant. The
    /// path backslashes are escaped as \\.
    /// </summary>
    public const string LicenseText =
        "Ürün görsel kütüphanesi (Yönetim → Menü → Görsel seç): GALVOTEC tarafından RealVisXL V5.0 modeliyle üretilmiş markasız görseller. " +
        "Model lisansı CreativeML Open RAIL++-M; lisans metni program klasöründe Assets\\UrunGorselleri\\LICENSE-CreativeML-OpenRAIL-M.md (özet: LISANS.md).";
    public const string OpenLicense = "Lisans metnini aç";
}
