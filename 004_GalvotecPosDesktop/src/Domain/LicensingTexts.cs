/*
 * Turkish trial and membership messages shared by the status band, the status page and the
 * blocking windows, held as constants. Strings with a {0} placeholder are composite-format
 * templates. TrialRules fills the trial, grace and renewal band templates through string.Format
 * with the tr-TR culture after clamping or choosing the day count. It also picks between paired
 * texts such as TrialBand and TrialBandExpired.
 */
using Galvotec.Pos.Contracts.Licensing;

namespace Galvotec.Pos.Desktop.Domain;

/// <summary>
/// Deneme/üyelik metinleri: durum şeridi, durum sayfası ve engelleme pencereleri aynı
/// Türkçe cümleleri kullanır.
/// </summary>
public static class LicensingTexts
{
    /// <summary>
    /// TrialRules.TrialBandText fills this with Math.Max(0, daysLeft ?? 0), so both a null count
    /// and a count of -2 show 0.
    /// </summary>
    public const string TrialBand = "Lokmo deneme sürümü · {0} gün kaldı · Satın al";
    /// <summary>
    /// Chosen over TrialBand whenever the expired flag is true, whatever the day count.
    /// </summary>
    public const string TrialBandExpired = "Lokmo deneme süreniz doldu · Satın al";
    /// <summary>
    /// GraceBandText clamps the count to at least 1, so 0 or a negative value reads as 1 day.
    /// </summary>
    public const string GraceBand = "Lokmo üyeliğinizin süresi doldu · {0} gün içinde kilitlenecek · Yenile";
    /// <summary>
    /// RenewalBandText uses this only when more than one day is left; 8 days is shown as 8,
    /// unclamped.
    /// </summary>
    public const string RenewalBand = "Lokmo üyeliğiniz {0} gün sonra bitiyor · Yenile";
    /// <summary>
    /// Returned for a count of 1 or less, including 0 and negatives, so the renewal band never
    /// shows a count below 2.
    /// </summary>
    public const string RenewalBandLastDay = "Lokmo üyeliğiniz yarın bitiyor · Bugün yenileyin";
    public const string RenewalDialogTitle = "Üyelik bitişi yaklaşıyor";
    /// <summary>
    /// The three-day extra period and the features left open are stated in the text only; nothing
    /// in this class computes or enforces them.
    /// </summary>
    public const string RenewalDialog = "Lokmo üyeliğinizin bitmesine {0} gün kaldı. Bitişten sonra 3 gün ek süre verilir; sonra kasa kilitlenir (açık adisyonları kapatma, gün sonu, raporlar ve yedek alma açık kalır). Kesintisiz çalışmak için Yönetim → Lisans'tan yenileyin.";
    public const string TrialExpiredTitle = "Lokmo deneme süreniz doldu";
    public const string TrialExpiredBody = "Lokmo deneme süreniz doldu. Verileriniz korunuyor. Satın alarak kaldığınız yerden devam edin.";
    public const string MembershipTitle = "Lokmo üyeliğinizin süresi doldu";
    public const string MembershipBody = "Lokmo üyeliğinizin süresi doldu. Verileriniz güvende.";
    public const string SuspendedTitle = "Lisansınız durduruldu";
    public const string CloseOutHint = "Açık adisyonları kapatmak ve gün sonu almak için yönetici PIN'i gerekir.";
    /// <summary>
    /// LicenseTypeText returns this whenever isTrial is true and ignores the license type string.
    /// </summary>
    public const string TypeTrial = "Lokmo ücretsiz deneme (14 gün)";
    /// <summary>
    /// Used for a non-trial licence whose type string is null, empty or whitespace; any non-blank
    /// type gets a fixed generic label instead.
    /// </summary>
    public const string TypeAnnual = "Lokmo yıllık üyelik";
    public const string DealerPurchaseTitle = "Satın alma ve yenileme";
    public const string DealerPurchase = "Lokmo lisansı, ek modüller ve yıllık yenileme yetkili bayiniz üzerinden alınır. Fiyat ve ödeme için bayinizle görüşün; bayiniz işlemi yaptıktan sonra \"Kontrol et\" düğmesine basın. Bayinizi bilmiyorsanız vendor.example üzerinden bize yazın.";
    public const string DealerPriceText = "Fiyat için bayinize danışın";
    public const string QuoteModuleTail = "Ana üyeliğinizle birlikte {0} tarihinde yenilenir.";
    public const string QuoteRenewalTail = "Yeni üyelik bitişi: {0}.";
    public const string QuoteUpgradeTail = "Kalan sürenin fark tutarıdır; bitiş tarihi değişmez: {0}.";
    public const string PurchaseFirst = "Deneme sürümünde modül satın alınamaz. Önce paketinizi satın alın.";
    public const string PaymentOpened = "Ödeme sayfası tarayıcıda açıldı. Ödemeyi tamamladıktan sonra \"Ödeme yaptım, kontrol et\" düğmesine basın.";
    public const string PaymentNotYet = "Ödeme henüz lisansınıza yansımadı. Birkaç dakika sonra yeniden deneyin.";
    public const string ModuleOpened = "{0} modülü açıldı.";
    public const string MembershipRenewed = "Üyeliğiniz yenilendi. Kaldığınız yerden devam edebilirsiniz.";
    public const string TrialConverted = "Lokmo tam lisansa geçildi; tüm verileriniz, menünüz ve ayarlarınız korundu. Mali fiş için yazarkasa (ÖKC) ayarını yapın: Yönetim → ÖKC.";
    public const string TrialOffline = "Lokmo ücretsiz deneme için internet bağlantısı gerekir. Bağlantınızı kontrol edin ya da lisans anahtarınızla devam edin.";
    public const string TrialRemoteOnly = "Ücretsiz deneme yalnız sunucu bilgisayarından başlatılabilir.";
    public const string TrialReceiptNotice = "Deneme sürümünde adisyonlar yazarkasaya gitmez; kapanışta \"LOKMO DENEME SÜRÜMÜ — MALİ BELGE YERİNE GEÇMEZ\" yazılı bilgi fişi basılır.";
    public const string KvkkUrl = "https://vendor.example/kvkk";
    public const string ReportWatermark = "DENEME";
    public const string StateTrialExpired = "Deneme süresi doldu";
    public const string StateSubscriptionGrace = "Üyelik ek süresinde";
    public const string StateMembershipExpired = "Üyelik süresi doldu";
    /// <summary>
    /// Destek satırı — ekranda her engelleme bununla biter.
    /// </summary>
    public static string SupportLine => "Destek: Lokmo Destek · 0 500 000 00 00";
}
