/*
 * Translates between the fiscal device's JSON payloads and the app's shared fiscal models, with no
 * I/O and no mutable state. Small tolerant readers (Int, Long, Dec, Str, Bool) pull typed values
 * out of loosely typed JSON nodes. The parsers ToPendingSales, ToSaleInfo and ToReport use those
 * readers and the code-mapping switches to build pending-sale, sale and report models. Describe,
 * PendingSalesText and the message constants turn those models and error codes into
 * customer-facing Turkish text. Handle builds the identity fields shared by every request body.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Galvotec.Pos.Fiscal.Models;

namespace Galvotec.Pos.Fiscal.Vendors.Pavo;

/// <summary>
/// Pavo saf mantığı: protokol sabitleri, hata ve durum çevirileri, cihaz yanıtlarından satış/rapor
/// ayrıştırma ve Türkçe mesajlar. Hiçbir G/Ç yok; G/Ç'li akış <see cref="PavoDriver"/>'da.
/// </summary>
public static class PavoProtocol
{
    /// <summary>TLS'li servis portu.</summary>
    public const int SecurePort = 4567;

    /// <summary>TLS'siz servis portu.</summary>
    public const int InsecurePort = 4568;

    /// <summary>MainDocumentTypeId değeri: e-belge.</summary>
    public const int MainDocumentTypeEDocument = 1;

    /// <summary>IntegrationSaleTypeId değeri: kısmi iade.</summary>
    public const int IntegrationSaleTypePartialReturn = 6;

    /// <summary>Seri no uyuşmazlığında gösterilen, müşteriye uygun yönlendirme.</summary>
    public const string SerialHint =
        "Lokmo'daki Pavo seri numarasını kontrol edin: Yönetim → Bağlantılar → ÖKC → Pavo ayarları → \"Cihaz seri numarası\" (Pavo ekranının sol üstünde PAV ile başlar, ör. PAV860107449). Doğru IP'deki cihaza bağlandığınızdan da emin olun.";

    /// <summary>Pavo cihazı bu makineyle eşleşmemiş.</summary>
    public const string PairingNeededText =
        "Pavo ile eşleşme yok. Yönetim → Bağlantılar → ÖKC → \"Bağlantıyı dene\"ye basın ve Pavo ekranındaki eşleşme isteğini onaylayın.";

    /// <summary>Cihazın seri numarası okunamadığında gösterilen metin.</summary>
    public const string SerialMissingText =
        "Pavo cihazının seri numarası okunamadı. Yönetim → Bağlantılar → ÖKC → Pavo ayarları → \"Cihaz seri numarası\" alanına Pavo ekranının sol üstündeki numarayı yazın (PAV ile başlar, ör. PAV860107449), kaydedip yeniden deneyin.";

    public const string NoPendingSales = "NoPendingSales";

    /// <summary>Askıda satış mesajlarının başlığı.</summary>
    public const string PendingSaleTitle = "Pavo cihazında askıda satış var";

    /// <summary>Hata 30 geldi ama askıdaki satışlar okunamadığında.</summary>
    public const string PendingUnknownText =
        "Pavo cihazı devam eden bir satış olduğunu bildirdi (hata 30) ama askıdaki satışlar okunamadı. Pavo ekranında yarım kalan satışı tamamlayın ya da vazgeçin, sonra fişi yeniden deneyin. (Pavo hata 30)";

    /// <summary>
    /// Text for when the device reports error 30 but its pending-sale list is empty.
    /// PendingUnknownText covers the case where the list could not be read at all.
    /// </summary>
    public const string PendingEmptyText =
        "Pavo cihazı önceki satışı bitirmedi (hata 30), askıda satış görünmüyor: Pavo'yu ana ekrana alıp birkaç saniye sonra fişi yeniden deneyin.";

    /// <summary>İptalin Pavo ekranında onaylanması beklenirken gösterilen metin.</summary>
    public const string CancelConfirmOnDeviceText =
        "Pavo ekranında iptali onaylayın (ödeme özeti penceresi). Onaylanınca Lokmo'da \"Pavo'da sorgula\" ile sonuçlandırın; pencere kapanmadan cihaz başka istek almaz.";

    /// <summary>Kart reddedildiğinde gösterilen metin.</summary>
    public const string CardDeclinedText = "Kart reddedildi, başka ödeme seçin.";

    /// <summary>Satış durumu 8/10/21 ise e-belgenin henüz oluşturulamadığına dair uyarı; aksi halde null.</summary>
    public static string? DocumentWarning(int? status) => status is 8 or 10 or 21
        ? $"Satış kaydedildi, ödeme alındı. Pavo e-belgeyi şu an oluşturamadı (durum {status}; çoğunlukla cihazda internet yok). Satışa devam edebilirsiniz; belge internet gelince gönderilir, gönderilmezse Pavo Satış Portalı'ndan yeniden gönderin."
        : null;

    /// <summary>Pavo satış StatusId değerini ortak satış durumuna çevirir.</summary>
    public static FiscalSaleState MapSaleStatus(int? status) => status switch
    {
        1 or 2 or 23 => FiscalSaleState.Suspended,
        3 or 4 or 5 or 6 or 8 or 9 or 10 or 18 or 19 or 20 or 21 or 22 or 24 => FiscalSaleState.Completed,
        7 => FiscalSaleState.Abandoned,
        12 or 99 => FiscalSaleState.InProgress,
        11 or 13 or 15 or 17 => FiscalSaleState.Cancelled,
        14 or 16 => FiscalSaleState.CancelFailed,
        _ => FiscalSaleState.Unknown,
    };

    /// <summary>Satış durumu 15/17 ise e-belge iptalinin sürdüğüne dair not; aksi halde null.</summary>
    public static string? CancelDocumentNote(int? status) => status is 15 or 17
        ? " Pavo'da ödeme geri alındı; e-belge iptali sürüyor, internet bağlantısı varsa kendiliğinden tamamlanır."
        : null;

    /// <summary>Ödeme StatusId değeri 2, 10 ya da 12 ise ödeme tamamlanmış sayılır.</summary>
    public static bool IsPaymentCompleted(int? status) => status is 2 or 10 or 12;

    /// <summary>PaymentTypeId → ortak ödeme tipi: 1 nakit, 2 ve 6 kart, 3 yemek kartı.</summary>
    public static FiscalPaymentType MapPaymentType(int? paymentTypeId) => paymentTypeId switch
    {
        1 => FiscalPaymentType.Cash,
        2 or 6 => FiscalPaymentType.Card,
        3 => FiscalPaymentType.MealCard,
        _ => FiscalPaymentType.Other,
    };

    /// <summary>OperationTypeId: 2 ve 4 iptal, 3 iade; diğerleri ters işlem değildir.</summary>
    public static FiscalReversalKind? MapOperation(int? operationTypeId) => operationTypeId switch
    {
        2 or 4 => FiscalReversalKind.Void,
        3 => FiscalReversalKind.Refund,
        _ => null,
    };

    /// <summary>KDV oranı → Pavo vergi grubu kodu (ek ayar öncelikli; yoksa 1→KDV1, 10→KDV10, 20→KDV20).</summary>
    public static string? TaxGroupCode(decimal vatRate, Func<string, string?> extra) =>
        extra("Pavo.TaxGroup." + vatRate.ToString(CultureInfo.InvariantCulture)) ?? (vatRate == 1m ? "KDV1"
            : vatRate == 10m ? "KDV10"
            : vatRate == 20m ? "KDV20"
            : null);

    /// <summary>Vergi grubu bulunamayan KDV oranı için müşteriye sebebi anlatan metin.</summary>
    public static string VatNotMappedText(decimal vatRate, string lineName) =>
        $"%{vatRate.ToString("0.##", CultureInfo.GetCultureInfo("tr-TR"))} KDV'li ürün Pavo'ya henüz gönderilemiyor ({lineName}); satış kesilmedi. Bu ürünün KDV oranını kontrol edin, doğruysa Lokmo desteğiyle görüşün.";

    /// <summary>Müşteri birimi (ör. "kg", "KILOGRAM", "Gr") Pavo birim koduna çevrilir; bilinmeyen birimde adet (C62).</summary>
    public static string UnitCode(string unit) => (unit ?? "").Trim().ToUpperInvariant().Replace("İ", "I", StringComparison.Ordinal) switch
    {
        "KG" or "KGM" or "KILO" or "KILOGRAM" => "KGM",
        "GR" or "GRM" or "GRAM" => "GRM",
        "LT" or "LTR" or "LITRE" => "LTR",
        "ML" or "MLT" => "MLT",
        "MTR" or "METRE" or "M" => "MTR",
        _ => "C62",
    };

    /// <summary>Pavo ErrorCodeId değerini ortak hata koduna çevirir.</summary>
    public static FiscalErrorCode MapError(int code) => code switch
    {
        20 or 90 or 138 => FiscalErrorCode.DeviceBusy,
        30 => FiscalErrorCode.ReceiptAlreadyOpen,
        83 => FiscalErrorCode.CashierNotLoggedIn,
        41 => FiscalErrorCode.VatRateNotMapped,
        69 or 220 => FiscalErrorCode.PaymentIncomplete,
        14 => FiscalErrorCode.PaperOut,
        66 => FiscalErrorCode.PaymentExceedsTotal,
        71 or 74 or 85 => FiscalErrorCode.NotConfigured,
        194 => FiscalErrorCode.NotConnected,
        199 => FiscalErrorCode.ZReportRequired,
        1 or 6 or 101 or 102 or 228 => FiscalErrorCode.InvalidState,
        >= 21 and <= 70 or 113 or 135 or 136 or 172 or 174 or 175 or 178 or 196 or 226 => FiscalErrorCode.ValidationError,
        _ => FiscalErrorCode.DeviceError,
    };

    /// <summary>Hata koduna göre müşteriye yönelik öneri; bilinmeyen kodda null.</summary>
    public static string? Hint(int code) => code switch
    {
        20 => "Pavo cihazı önceki işlemi bitirmedi; yanıtı bekleyip tekrar deneyin.",
        30 => "Pavo cihazında açık bir satış var; cihazda tamamlayın ya da vazgeçin.",
        31 => "Pavo satışı belge tipi eksik olduğu için reddetti; satış kesilmedi. Lokmo'yu güncelleyin; sürerse Lokmo destekle görüşün.",
        71 => SerialHint,
        72 => "Bilgisayar ile Pavo cihazının saati 5 dakikadan fazla farklı; iki saati de otomatik saate alın, sonra tekrar deneyin.",
        92 => "Pavo raporu oluşturamadı. Pavo'nun internet bağlantısını kontrol edip tekrar deneyin; sürerse Pavo desteğe bildirin.",
        83 => "Pavo cihazında kullanıcı girişi yapın.",
        90 => "Pavo fiş yazdırıyor; bitince tekrar deneyin.",
        151 or 218 => "Pavo cihazının internet bağlantısı yok.",
        194 => "Pavo uygulaması henüz hazır değil; cihazda ana ekran açılana kadar bekleyin.",
        199 => "Banka gün sonu istiyor: önce gün sonu alın, sonra ödemeyi tekrar deneyin.",
        226 => "Ürün adı Pavo'da kabul edilmedi (genel ifade); ürün adını açık yazın.",
        56 or 110 => "Bu tutarda satış için müşteri (fatura) bilgisi zorunlu.",
        64 => "Yemek kartı Pavo'da harici ödeme aracı olarak tanımlı değil; Pavo'ya 'Harici Yemek Kartı' tanımlatın ya da Lokmo desteğiyle görüşün.",
        69 => "Ödeme tutarları satış toplamıyla uyuşmadı; satışı yeniden deneyin, sürerse Lokmo desteğiyle görüşün.",
        161 => "Pavo cihazında iade belgesi (İade Bilgi Fişi / Gider Pusulası) uygulaması etkin değil. Pavo desteğinden bu uygulamanın cihazınızda açılmasını isteyin; o zamana kadar kısmi iadeyi Pavo Satış Portalı'ndan yapabilirsiniz.",
        165 => "İade, Pavo'daki satışın ödemesiyle eşleşmedi (RelatedPaymentId). Satışı Lokmo'da yeniden açıp Pavo ile karşılaştırın; sürerse Lokmo desteğiyle görüşün.",
        168 => "Pavo iade satırında IsVoid alanını bekliyor; Lokmo'yu güncelleyin, sürerse Lokmo desteğiyle görüşün.",
        169 => "İade tutarı bu ödemenin kalan iade edilebilir tutarını aşıyor (daha önce iade yapılmış olabilir); daha düşük tutar deneyin.",
        171 => "Aynı ödeme için birden fazla iade satırı gönderildi; iadeyi tek satırda yeniden deneyin, sürerse Lokmo desteğiyle görüşün.",
        60 => "Pavo ödeme aracısını tanımadı; Yönetim → Bağlantılar → ÖKC → Pavo ayarlarındaki ödeme aracısı numaralarını kontrol edin.",
        67 => "Bu ödeme aracısı bu işlem türünü (iade/iptal) desteklemiyor; Pavo desteğine ya da bankanıza danışın.",
        68 => "Bu ödeme aracısının tutar limiti aşıldı; daha düşük tutar deneyin ya da başka ödeme türü kullanın.",
        160 => "Yemek kartı yalnız %10 KDV'li ürünlerle kullanılabiliyor. Hesabı ürüne göre bölün: %10'luk ürünleri yemek kartıyla, diğerlerini başka ödemeyle alın.",
        3 => "Satış iptal edilemiyor (belge türü ya da iptal süresi); yasal yol iadedir.",
        _ => null,
    };

    /// <summary>Seri no uyuşmazlığında tam metin. Cihazın okunan seri numarası biliniyorsa doğrudan o yazılır.</summary>
    public static string SerialMismatchText(string configured, string? device) => device is not null
        ? $"Pavo seri numarası uyuşmuyor: Lokmo'daki seri no {configured}, cihazdaki {device} ile aynı değil. " +
            $"Yönetim → Bağlantılar → ÖKC → Pavo ayarları → \"Cihaz seri numarası\" alanını {device} yapıp kaydedin; " +
            "ya da Lokmo'nun doğru cihaza (IP adresi) bağlandığını kontrol edin. (Pavo hata 71)"
        : $"Pavo seri numarası uyuşmuyor: Lokmo'daki seri no {configured} bu cihazınki değil. {SerialHint} (Pavo hata 71)";

    /// <summary>Askıdaki satışın ödeme alt-nesnesinde ödemenin alınmadığını gösteren StatusId değerleri.</summary>
    private static bool PaymentNotTaken(int? status) => status is 1 or 3 or 5 or 7 or 11 or 12;

    /// <summary>Ödeme cihazda kesilmedi ya da ters çevrildi.</summary>
    public static bool PaymentFailedOrReversed(int? status) => status is 3 or 5 or 7 or 11 or 12;

    /// <summary>Cihazdaki askıda satışlar listesini ayrıştırır: tutar, kalan ödeme, ödemenin alınıp alınmadığı,
    /// satışın bu uygulamadan gelip gelmediği ve kalemler.</summary>
    public static IReadOnlyList<FiscalPendingSale> ToPendingSales(JsonNode? data, string refererApp)
    {
        // Kökte { "Sales": [...] } ya da düz dizi kabul edilir.
        if ((data as JsonArray ?? (data as JsonObject)?["Sales"] as JsonArray) is not { } list) return Array.Empty<FiscalPendingSale>();
        // Entries keep the device's list order, so callers describing them see the device's
        // sequence.
        var result = new List<FiscalPendingSale>();
        foreach (var node in list)
        {
            // Null array entries are skipped rather than turned into zero-value sales.
            if (node is null) continue;
            // A missing or unparseable TotalPrice becomes 0, so the sale still appears in the
            // list.
            var total = Dec(node["TotalPrice"]) ?? 0;
            // This stays nullable on purpose. Defaulting it to 0 would make "0 < total" true and
            // mark every sale without this field as paid.
            var remaining = Dec(node["RemainingPaymentAmount"]);
            // A missing AddedPayments array becomes empty, so the Any check below is false and
            // only the remaining-amount test can mark the sale paid.
            var payments = node["AddedPayments"] as JsonArray ?? new JsonArray();
            // Alınmış bir ödeme varsa ya da kalan tutar toplamdan azsa para alınmış sayılır.
            var paymentTaken = payments.Any(p => p is not null && !PaymentNotTaken(Int(p["StatusId"]))) ||
                (remaining is { } r && r < total);
            // AddedSaleItems is preferred and SaleItems is the fallback. With neither, the sale
            // has no item texts. Each item is rendered like "1,5 x Ayran": the quantity uses tr-TR
            // formatting with up to three decimals, a missing quantity shows as 1 and a missing
            // name as "?".
            var saleItems = (node["AddedSaleItems"] as JsonArray) ?? (node["SaleItems"] as JsonArray) ?? new JsonArray();
            // StatusId 2 olan kalemler çıkarılmış sayılır.
            var items = saleItems
                .Where(i => i is not null && Int(i["StatusId"]) != 2)
                .Select(i => (Dec(i!["ItemQuantity"]) ?? 1).ToString("0.###", CultureInfo.GetCultureInfo("tr-TR"))
                    + " x " + (Str(i!["Name"]) ?? "?"))
                .ToList();
            // FromLokmo compares RefererApp to the given app name case-insensitively. A missing
            // RefererApp reads as null and therefore gives false.
            result.Add(new FiscalPendingSale
            {
                SaleNumber = Str(node["SaleNumber"]),
                OrderNo = Str(node["OrderNo"]),
                Total = total,
                Remaining = remaining,
                RawStatus = Int(node["StatusId"]),
                PaymentTaken = paymentTaken,
                FromLokmo = string.Equals(Str(node["RefererApp"]), refererApp, StringComparison.OrdinalIgnoreCase),
                Items = items,
            });
        }
        return result;
    }

    /// <summary>
    /// Formats with tr-TR group and decimal separators and two decimals, e.g. 1234.5 becomes
    /// "1.234,50 TL".
    /// </summary>
    private static string Money(decimal v) => v.ToString("N2", CultureInfo.GetCultureInfo("tr-TR")) + " TL";

    /// <summary>Bir askıda satış satırının okunur metni.
    /// <c>currentSaleKey</c> verilirse OrderNo ile karşılaştırılır (adisyon anahtarı); yoksa Lokmo/Pavo ayrımı yapılır.</summary>
    public static string Describe(FiscalPendingSale p, string? currentSaleKey = null)
    {
        // A matching OrderNo takes priority over the origin check. When currentSaleKey is null,
        // the comparison against the non-null OrderNo fails, so only the origin text is used.
        var who = p.OrderNo is { } ok && ok == currentSaleKey
            ? "bu adisyon"
            : p.FromLokmo ? "Lokmo'dan (başka adisyon)" : "Pavo cihazında başlatılmış";
        // The label falls back from SaleNumber to OrderNo to "?". At most five items are listed;
        // with seven items the first five are shown and " …" is appended.
        return $"No {p.SaleNumber ?? p.OrderNo ?? "?"} · {Money(p.Total)} · {who} · " +
            (p.PaymentTaken ? "ÖDEME ALINMIŞ" : "ödeme alınmadı") +
            (p.Items.Count > 0 ? " · " + string.Join(", ", p.Items.Take(5)) + (p.Items.Count > 5 ? " …" : "") : "");
    }

    /// <summary>Ödemesi alınmış tek askıda satışı anlatan mesaj.</summary>
    public static string PendingPaidText(FiscalPendingSale p) =>
        $"Pavo cihazında askıda satış var ve ödemesi alınmış ({Describe(p)}). " +
        "Bu satıştan vazgeçilmez (para alınmış olabilir): Pavo ekranında satışı tamamlayın, sonra Lokmo'da kurtarma ekranından \"Pavo'da sorgula\" ile sonuçlandırın. (Pavo hata 30)";

    /// <summary>Hata 30'da askıdaki satışların listesi ve duruma göre öneri.</summary>
    public static string PendingSalesText(IReadOnlyList<FiscalPendingSale> pending, string? currentSaleKey)
    {
        // Each sale is described against the same current key, and the descriptions are joined
        // with "; ".
        var detail = string.Join("; ", pending.Select(p => Describe(p, currentSaleKey)));
        // All on an empty list returns true, so an empty list gets the "abandon and resend"
        // advice. Any paid sale switches the advice to completing it on the device.
        var advice = pending.All(p => !p.PaymentTaken)
            ? "Yetkili: \"Vazgeç ve yeniden gönder\" ile Pavo'daki yarım satıştan vazgeçip bu fişi yeniden gönderin (ödemesi alınmamış satış güvenle bırakılır)."
            : "Ödemesi alınmış satıştan vazgeçilmez: Pavo ekranında tamamlayın; ödemesi alınmamış olanlardan yetkili onayıyla vazgeçilebilir.";
        // Produces title, details, advice and the error-30 tag in that order.
        return $"{PendingSaleTitle}: {detail}. {advice} (Pavo hata 30)";
    }

    /// <summary>Her istek gövdesinin ortak kimlik alanları. Tarih biçimi
    /// <c>yyyy-MM-dd'T'HH:mm:ss.ffffff</c>.</summary>
    public static JsonObject Handle(PavoHandle h) => new()
    {
        ["SerialNumber"] = h.SerialNumber ?? "",
        ["Fingerprint"] = h.Fingerprint,
        ["TransactionSequence"] = h.Sequence,
        ["TransactionDate"] = h.Date.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff", CultureInfo.InvariantCulture),
    };

    /// <summary>Yanıttan bir <see cref="int"/> okur; rakam dizesi ve ondalık sayı da kabul edilir.</summary>
    public static int? Int(JsonNode? n)
    {
        // Objects, arrays and null nodes are not JsonValue, so they yield null.
        if (n is not JsonValue v) return null;
        // The conversions are tried from most exact to most lenient: int, then long, then a
        // numeric string.
        if (v.TryGetValue<int>(out var i)) return i;
        if (v.TryGetValue<long>(out var l)) return (int)l;
        // A string value such as "12" is parsed with invariant culture. A JSON number never
        // reaches this branch as a string.
        if (v.TryGetValue<string>(out var s) && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var pi)) return pi;
        // Fractional numbers are truncated toward zero, e.g. 12.9 becomes 12 and -3.7 becomes -3.
        if (v.TryGetValue<double>(out var d)) return (int)d;
        return null;
    }

    /// <summary>Yanıttan bir <see cref="long"/> okur.</summary>
    public static long? Long(JsonNode? n)
    {
        // Non-value nodes give null, the same as in Int.
        if (n is not JsonValue v) return null;
        if (v.TryGetValue<long>(out var l)) return l;
        // Numeric strings such as "9007" are parsed with invariant culture and integer style only.
        if (v.TryGetValue<string>(out var s) && long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var pl)) return pl;
        // Fractional numbers are truncated, e.g. 42.8 becomes 42.
        if (v.TryGetValue<double>(out var d)) return (long)d;
        return null;
    }

    /// <summary>Yanıttan bir <see cref="decimal"/> okur.</summary>
    public static decimal? Dec(JsonNode? n)
    {
        // Non-value nodes give null.
        if (n is not JsonValue v) return null;
        // Decimal is tried before double so exact amounts like 10.10 keep their precision.
        if (v.TryGetValue<decimal>(out var m)) return m;
        if (v.TryGetValue<double>(out var d)) return (decimal)d;
        // NumberStyles.Number allows invariant group separators, e.g. "1,234.50" reads as 1234.50.
        if (v.TryGetValue<string>(out var s) && decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var pm)) return pm;
        return null;
    }

    /// <summary>Yanıttan bir dize okur; sayı/bool JSON düğümleri de dizeye çevrilir.</summary>
    public static string? Str(JsonNode? n)
    {
        if (n is not JsonValue v) return null;
        // A non-string value falls back to its JSON text, e.g. the number 123 becomes "123" and
        // true becomes "true".
        var s = v.TryGetValue<string>(out var str) ? str : v.ToString();
        // Blank text and the literal text "null" are both treated as absent.
        return string.IsNullOrWhiteSpace(s) || s == "null" ? null : s;
    }

    /// <summary>Yanıttan bir <see cref="bool"/> okur; yalnızca JSON boolean <c>true</c> doğru sayılır.</summary>
    public static bool Bool(JsonNode? n) => n is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    /// <summary>PostSales/GetSale yanıtını (ortak şema: AddedPayments, FinancialDocuments, AddedSaleItems,
    /// OrderNo)
    /// durum çevirisine indirger.</summary>
    public static FiscalSaleInfo ToSaleInfo(string saleKey, JsonNode? data)
    {
        // The status is read once and feeds both State and RawStatus.
        var statusId = Int(data?["StatusId"]);
        var payments = new List<FiscalSalePayment>();
        // A missing AddedPayments array leaves the payment list empty, which makes
        // AllPaymentsDeclined return false for this sale.
        if (data?["AddedPayments"] is JsonArray arr) foreach (var p in arr)
        {
            if (p is null) continue;
            // A non-null kind both flags the payment as a reversal and excludes it from the
            // NeverTaken check.
            var reversalKind = MapOperation(Int(p["OperationTypeId"]));
            // OnlinePayment may be absent. The null-conditional reads then give null card fields,
            // and AuthCode falls back to AuthorizationIdResponse on the payment itself.
            var online = p["OnlinePayment"];
            payments.Add(new FiscalSalePayment
            {
                Type = MapPaymentType(Int(p["PaymentTypeId"])),
                Amount = Dec(p["PaymentAmount"]) ?? 0,
                Mediator = Str(p["PaymentMediatorId"]),
                IsReversal = reversalKind is not null,
                ReversalKind = reversalKind,
                Completed = IsPaymentCompleted(Int(p["StatusId"])),
                AuthCode = Str(online?["AuthorizationCode"]) ?? Str(p["AuthorizationIdResponse"]),
                MaskedPan = Str(online?["CardNo"]),
                BankName = Str(online?["AcquirerName"]),
                PaymentId = Long(p["Id"]),
                RelatedPaymentId = Long(p["RelatedPaymentId"]),
                RawStatus = Int(p["StatusId"]),
                // Ters işlem olmayan ve StatusId'si 3/7/11 olan ödeme hiç alınmamış sayılır.
                NeverTaken = reversalKind is null && Int(p["StatusId"]) is 3 or 7 or 11,
            });
        }

        var lines = new List<FiscalSaleLine>();
        // A missing AddedSaleItems array yields no lines.
        if (data?["AddedSaleItems"] is JsonArray items) foreach (var i in items)
        {
            if (i is null) continue;
            // Total falls back to GrossPriceAmount, then 0. Removed uses the same StatusId 2 rule
            // that ToPendingSales uses to drop items.
            lines.Add(new FiscalSaleLine
            {
                ItemId = Long(i["Id"]),
                ItemNo = Int(i["ItemNo"]),
                Name = Str(i["Name"]),
                Quantity = Dec(i["ItemQuantity"]) ?? 0,
                UnitPrice = Dec(i["UnitPriceAmount"]) ?? 0,
                Total = Dec(i["TotalPriceAmount"]) ?? (Dec(i["GrossPriceAmount"]) ?? 0),
                VatRate = Dec(i["VATRate"]) ?? 0,
                TaxGroupCode = Str(i["TaxGroupCode"]),
                Removed = Int(i["StatusId"]) == 2,
            });
        }

        // documentNo keeps the first InvoiceNo or DocumentNo found, checked in list order, and
        // ignores later documents.
        string? documentNo = null;
        // HasDocument becomes true for any non-null document entry, even one with no number.
        var hasDocument = false;
        if (data?["FinancialDocuments"] is JsonArray docs) foreach (var d in docs)
        {
            if (d is null) continue;
            hasDocument = true;
            // Within one document, InvoiceNo wins over DocumentNo. Once a number is set, ??=
            // leaves it unchanged.
            documentNo ??= Str(d["InvoiceNo"]) ?? Str(d["DocumentNo"]);
        }

        // The device's OrderNo overrides the caller's saleKey when present. A null payload maps to
        // NotFound instead of going through MapSaleStatus.
        return new FiscalSaleInfo
        {
            SaleKey = Str(data?["OrderNo"]) ?? saleKey,
            State = data is null ? FiscalSaleState.NotFound : MapSaleStatus(statusId),
            RawStatus = statusId,
            DeviceSaleId = Long(data?["Id"]),
            DeviceSaleNumber = Str(data?["SaleNumber"]),
            DocumentNo = documentNo,
            HasDocument = hasDocument,
            ReturnedAmount = Dec(data?["ReturnedAmount"]) ?? Dec(data?["RefundedAmount"]) ?? Dec(data?["TotalReturnAmount"]),
            Total = Dec(data?["TotalPrice"]),
            // Saat dilimi yoksa yerel saat varsayılır.
            SaleDate = DateTimeOffset.TryParse(Str(data?["SaleDate"]), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeLocal, out var dt) ? dt : null,
            Payments = payments,
            Lines = lines,
        };
    }

    /// <summary>Ters işlem olmayan en az bir ödeme var ve hepsi hiç alınmamış, tamamlanmamışsa true.</summary>
    public static bool AllPaymentsDeclined(FiscalSaleInfo sale)
    {
        // Reversal entries are left out, so only the original payments decide the result.
        var payments = sale.Payments.Where(p => !p.IsReversal).ToList();
        // With no original payments the result is false, so a sale with no payments is never
        // reported as declined. Example: one non-reversal payment with StatusId 3 has NeverTaken
        // true and Completed false, so the result is true.
        return payments.Count > 0 && payments.All(p => p.NeverTaken && !p.Completed);
    }

    /// <summary>Z/X rapor yanıtını (<c>TotalPaymentAmount</c>/<c>TotalCancelledAmount</c> tutarları,
    /// <c>TotalPaymentCount</c>/<c>TotalCancelledCount</c> adetleri,
    /// <c>PaymentSummary[]</c>/<c>VATSummary[]</c>/<c>DocumentSummary[]</c> kırılımları) ortak rapora çevirir.</summary>
    public static FiscalReport ToReport(JsonNode batch, bool isZ, int zNo, DateTimeOffset at)
    {
        // Missing batch totals and counts default to 0, so the arithmetic below never sees null.
        var grand = Dec(batch["TotalPaymentAmount"]) ?? 0;
        var voidTotal = Dec(batch["TotalCancelledAmount"]) ?? 0;
        var totalLines = Int(batch["TotalPaymentCount"]) ?? 0;
        var cancelCount = Int(batch["TotalCancelledCount"]) ?? 0;

        // A missing PaymentSummary array gives an empty payment breakdown.
        var payments = ((batch["PaymentSummary"] as JsonArray) ?? new JsonArray())
            .Where(p => p is not null)
            .Select(p =>
            {
                // The type is guessed from the payment's display name, and the raw name is kept
                // alongside it.
                var type = PaymentTypeOf(Str(p!["PaymentType"]));
                var name = Str(p["PaymentType"]);
                // Because ?? binds looser than minus, PaymentTotal wins when present. Otherwise
                // the amount is PaymentSum minus CancelSum, e.g. 150 and 20 give 130.
                var amount = Dec(p["PaymentTotal"]) ?? (Dec(p["PaymentSum"]) ?? 0) - (Dec(p["CancelSum"]) ?? 0);
                return new PaymentTotal(type, name, amount);
            })
            .ToList();

        // A missing VATSummary array gives an empty breakdown and a VatTotal of 0.
        var vat = ((batch["VATSummary"] as JsonArray) ?? new JsonArray())
            .Where(v => v is not null)
            .Select(v =>
            {
                var tax = Dec(v!["TaxAmount"]) ?? 0;
                // The rate is parsed from the VATType text. The third value is base plus tax
                // (gross) and the fourth is the tax alone, e.g. base 100 and tax 20 give 120 and
                // 20.
                return new VatTotal(VatRateOf(Str(v["VATType"])), null, (Dec(v["BaseAmount"]) ?? 0) + tax, tax);
            })
            .ToList();

        // The first summary entry whose DocumentType starts with "Satış" (case-insensitive)
        // supplies the receipt count.
        var salesDoc = ((batch["DocumentSummary"] as JsonArray) ?? new JsonArray())
            .FirstOrDefault(d => d is not null && Str(d["DocumentType"]) is { } name
                && name.StartsWith("Satış", StringComparison.OrdinalIgnoreCase));

        // Without that entry, the count is total payments minus cancellations, floored at 0, e.g.
        // 12 and 2 give 10. Total and Paid are both the gross payment amount minus cancellations.
        return new FiscalReport
        {
            IsZReport = isZ,
            ZNo = zNo,
            // Satış belgesi adedi yoksa iptaller dışındaki tüm işlemler satış sayılır.
            ReceiptCount = Int(salesDoc?["DocumentCount"]) ?? Math.Max(0, totalLines - cancelCount),
            VoidCount = cancelCount,
            VoidTotal = voidTotal,
            Timestamp = at,
            Totals = new FiscalTotals
            {
                Total = grand - voidTotal,
                Paid = grand - voidTotal,
                VatTotal = vat.Sum(v => v.VatAmount),
                VatBreakdown = vat,
                Payments = payments,
            },
        };
    }

    /// <summary>
    /// The checks run in this order, so "Yemek Kartı" matches "yemek" before "kart" and maps to
    /// MealCard. Text matching none of the checks, or null, gives Other.
    /// </summary>
    private static FiscalPaymentType PaymentTypeOf(string? name) => (name ?? "").ToLowerInvariant() switch
    {
        var n when n.Contains("nakit") => FiscalPaymentType.Cash,
        var n when n.Contains("yemek") => FiscalPaymentType.MealCard,
        var n when n.Contains("kart") || n.Contains("kredi") || n.Contains("banka") => FiscalPaymentType.Card,
        _ => FiscalPaymentType.Other,
    };

    /// <summary>
    /// Skips to the first digit and takes digits with commas or dots, turning commas into dots. For
    /// example "KDV %10" gives 10 and "%1,5" gives 1.5. Text with no digits fails to parse and
    /// gives 0.
    /// </summary>
    private static decimal VatRateOf(string? name) =>
        decimal.TryParse(new string((name ?? "").SkipWhile(c => !char.IsDigit(c)).TakeWhile(c => char.IsDigit(c) || c is ',' or '.').ToArray()).Replace(',', '.'),
            NumberStyles.Number, CultureInfo.InvariantCulture, out var r) ? r : 0;
}
