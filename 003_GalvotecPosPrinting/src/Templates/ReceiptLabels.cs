/*
 * Holds the fixed Turkish text printed on bills, kitchen and bar tickets, delivery slips and
 * end-of-day reports, as an immutable record where every label has a default. Callers can swap
 * single labels with a with-expression or an object initializer, and the shared Turkish instance
 * supplies the default set. Labels named with Format hold composite-format placeholders, so they
 * must go through string.Format before printing, while all others print as they are.
 */
namespace Galvotec.Pos.Printing.Templates;

/// <summary>
/// Fiş / mutfak fişi etiket seti — tek dil tr-TR.
/// </summary>
public sealed record ReceiptLabels
{
    // Başlık
    public string BillTitle { get; init; } = "HESAP FİŞİ";
    public string NonFiscalNotice { get; init; } = "BİLGİ FİŞİDİR - MALİ DEĞERİ YOKTUR";

    // Üst satırlar
    public string Table { get; init; } = "Masa";
    public string Check { get; init; } = "Adisyon";
    public string Waiter { get; init; } = "Garson";
    public string Guests { get; init; } = "Kişi";
    public string Date { get; init; } = "Tarih";

    // Tablo
    public string Product { get; init; } = "Ürün";
    public string Quantity { get; init; } = "Adet";
    public string Amount { get; init; } = "Tutar";

    // Toplamlar
    public string Subtotal { get; init; } = "Ara toplam";
    public string Total { get; init; } = "TOPLAM";
    public string GrandTotal { get; init; } = "GENEL TOPLAM (KDV dahil)";
    public string VatInfoTitle { get; init; } = "KDV dökümü (bilgi amaçlı)";
    /// <summary>
    /// Takes two arguments, the guest count at {0} and an already formatted amount at {1}. For
    /// example, 4 and "250,00" give "4 kişi · kişi başı 250,00 ₺". The currency sign is part of the
    /// label, so {1} should carry only the number.
    /// </summary>
    public string PerPersonFormat { get; init; } = "{0} kişi · kişi başı {1} ₺";

    // Bölümler
    public string SplitTitle { get; init; } = "Hesap bölümü";
    public string PaymentsTitle { get; init; } = "Ödemeler";
    public string LoyaltyQrCaption { get; init; } = "Puan kazanmak için okutun";
    public string ReviewQrCaption { get; init; } = "Bizi Google'da değerlendirin";
    /// <summary>
    /// The one placeholder {0} receives the network name.
    /// </summary>
    public string WifiFormat { get; init; } = "Wi-Fi: {0}";
    /// <summary>
    /// The one placeholder {0} receives the password text.
    /// </summary>
    public string WifiPasswordFormat { get; init; } = "Şifre: {0}";

    // KDV dökümü
    public string Vat { get; init; } = "KDV";

    // Ödeme / kalan satırları
    public string Remaining { get; init; } = "Kalan";

    // Mutfak / bar şeridi
    public string Complimentary { get; init; } = "İKRAM";
    public string Void { get; init; } = "İPTAL";
    public string Reprint { get; init; } = "TEKRAR BASKI";
    public string Note { get; init; } = "NOT";

    // Paket siparişi
    public string Customer { get; init; } = "Müşteri";
    public string Phone { get; init; } = "Tel";
    public string Address { get; init; } = "Adres";
    public string AddressNote { get; init; } = "Adres tarifi";
    public string Order { get; init; } = "Sipariş";
    public string Courier { get; init; } = "Kurye";
    public string Paid { get; init; } = "ÖDENDİ";
    public string ToCollect { get; init; } = "TAHSİL EDİLECEK";
    public string ScanForLocation { get; init; } = "Konum için okutun";

    // Gün sonu raporu
    public string EndOfDayTitle { get; init; } = "GÜN SONU RAPORU";
    public string InformationOnly { get; init; } = "BİLGİ AMAÇLIDIR - MALİ RAPOR DEĞİLDİR";
    public string Currency { get; init; } = "TL";

    /// <summary>
    /// Plain text with no placeholder, so it prints unchanged wherever it is used.
    /// </summary>
    public string TrialWatermark { get; init; } = "LOKMO DENEME SÜRÜMÜ — MALİ BELGE YERİNE GEÇMEZ";

    /// <summary>Varsayılan etiket seti — tr-TR.</summary>
    public static ReceiptLabels Turkish { get; } = new();
}
