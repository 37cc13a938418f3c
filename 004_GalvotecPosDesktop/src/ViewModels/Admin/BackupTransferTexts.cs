namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>
/// Yerel yedek dışa/içe aktarımının Türkçe metinleri — VM ile güvenlik ekranı
/// aynı sözleşmeyi kullansın diye tek yerde.
/// </summary>
public static class BackupTransferTexts
{
    /// <summary>Lokmo yedek uzantısı.</summary>
    public const string Extension = ".k16bak";

    /// <summary>Kaydet/Aç diyalogunda Lokmo yedeği filtresi.</summary>
    public const string FileFilter = "Lokmo yedeği (*.k16bak)|*.k16bak";

    /// <summary>Dışa aktarma ekranı başlığı.</summary>
    public const string ExportTitle = "Yedeği dışa aktar";

    /// <summary>
    /// Dışa aktarma rehberi: kullanıcı dosyanın nereye gittiğini elle aramasın.
    /// </summary>
    public const string ExportHint =
        "Seçili yedeği (seçim yoksa şimdi alınan yeni yedeği) USB belleğe, " +
        "başka bir diske ya da Drive klasörüne kopyalar. Ürün fotoğrafları ve " +
        "müşteri ekranı görselleri için dosya yedeği (.k16files) varsa yanına birlikte yazılır.";

    /// <summary>Başarıyla kopyalandıktan sonraki durum mesajı ({0}=dosya adı).</summary>
    public const string Exported = "Yedek dışa aktarıldı: {0}";

    /// <summary>Görsel yedeğiyle birlikte ({0}=db yedeği, {1}=görsel dosyası).</summary>
    public const string ExportedWithFiles = "Yedek dışa aktarıldı: {0} (görsel dosya yedeği: {1})";

    /// <summary>Otomatik yedek ve dosya yedeği politikası başlığı.</summary>
    public const string FilesPolicyTitle = "Neler yedeklenir?";

    /// <summary>Otomatik yedek politikası.</summary>
    public const string AutoPolicy =
        "Yedekler her gece ve gün sonunda otomatik alınır, son 14 gün ve 8 hafta bu bilgisayarda, son 4 gün bulutta şifreli saklanır.";

    /// <summary>Günlük otomatik yedeğin saat notu.</summary>
    public const string DailyTimeHint =
        "Bilgisayar bu saatte kapalıysa gece yedeği açılışta alınır.";

    /// <summary>Dosya yedeği politikası — bulut yedeğine GİRMEZ uyarısıyla.</summary>
    public const string FilesPolicy =
        "Bulut yedeği yalnız veritabanını içerir. Ürün fotoğrafları ve müşteri " +
        "ekranı görselleri bu bilgisayardaki yedekte tutulur; disk arızasına " +
        "karşı yedek klasörünü ikinci bir diske/USB'ye kopyalamanız önerilir.";

    /// <summary>Yedek klasörü satırı ({0}=yol, {1}=ek rehber).</summary>
    public const string FilesFolder = "Yedek klasörü: {0}. {1}";

    /// <summary>Harici klasör ayarlı değilken rehber.</summary>
    public const string ExternalNotSet =
        "Aşağıdaki 'Harici klasör' ayarına ikinci bir disk ya da USB seçerseniz her yedek oraya da otomatik kopyalanır.";

    /// <summary>Harici klasör ayarlıyken durum bilgisi ({0}=klasör).</summary>
    public const string ExternalSet =
        "Her yedek ayrıca harici klasöre de kopyalanıyor: {0}";

    /// <summary>Yedek listesindeki "Görseller" sütun başlığı.</summary>
    public const string FilesColumn = "Görseller";

    /// <summary>Listede yanındaki dosya yedeği var.</summary>
    public const string FilesYes = "Var";

    /// <summary>Listede yan dosya yedeği yok.</summary>
    public const string FilesNo = "Yok";

    /// <summary>Dosyadan içe aktarma başlığı.</summary>
    public const string ImportTitle = "Dosyadan geri yükle";

    /// <summary>Dosyadan içe aktarma rehberi (USB/başka PC — gittiği yer belli).</summary>
    public const string ImportHint =
        "Başka bir bilgisayarda ya da USB bellekte duran " + Extension + " dosyasını seçin " +
        "(yanında aynı adlı -dosyalar.k16files varsa fotoğraflar ve görseller de gelir). " +
        "Yedek parolasını (kurtarma kodu) yazın; geri yüklemeden önce mevcut verilerin " +
        "otomatik yedeği alınır.";

    /// <summary>Yedek parolası alanı.</summary>
    public const string ImportPassword = "Yedek parolası (kurtarma kodu)";

    /// <summary>Anlaşıldı onay kutusu.</summary>
    public const string ImportUnderstood = "Mevcut verilerin dosyadakilerle değişeceğini anladım.";

    /// <summary>Dosya seçip geri yükleme düğmesi.</summary>
    public const string ImportButton = "Dosya seç ve geri yükle";

    /// <summary>Onay diyaloğu ({0}=dosya adı).</summary>
    public const string ImportWarning =
        "{0} dosyası geri yüklenecek. Bu bilgisayardaki mevcut veriler dosyadakilerle " +
        "değişir; öncesinde otomatik güvenlik yedeği alınır. Devam edilsin mi?";

    /// <summary>Onay kutusu işaretsizken aksiyon.</summary>
    public const string NeedUnderstood = "Önce mevcut verilerin değişeceğini onaylayın.";

    /// <summary>Yanlış uzantı seçildiğinde.</summary>
    public const string WrongExtension = "Lütfen " + Extension + " uzantılı bir Lokmo yedeği seçin.";

    /// <summary>Dosya boyutu üst sınırı aşıldığında.</summary>
    public const string TooLarge = "Yedek dosyası 2 GB'tan büyük olamaz.";

    /// <summary>
    /// Dosya yedeğinin eş adı: db yedeğinin uzantısız adına
    /// <c>-dosyalar.k16files</c> eklenir.
    /// </summary>
    public static string FilesPairName(string databaseBackupFileName) =>
        Path.GetFileNameWithoutExtension(databaseBackupFileName) + "-dosyalar.k16files";
}
