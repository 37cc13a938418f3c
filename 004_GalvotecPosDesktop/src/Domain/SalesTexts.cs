/*
 * Turkish user-facing strings for the sales screen: cancellation and fiscal-receipt warnings,
 * search, quantity multiplier, guests, sold-out toggling, kitchen sending, undo, weighed items,
 * display settings, notes, the option wizard and payment. Every member is a compile-time constant
 * except NotePresets, and the class holds no logic or state. The members named …Format, and the
 * Undo* descriptions, are composite format strings. They must go through string.Format or an
 * equivalent with enough arguments for their highest placeholder index, or formatting throws
 * FormatException.
 */
namespace Galvotec.Pos.Desktop.Domain;

public static class SalesTexts
{
    public const string SelectedItemsPending = "Seçilen ürünlerin tutarı hesaplanamadı; seçimi yenileyip yeniden deneyin.";
    /// <summary>
    /// The message names two ways out: issue the receipt or reverse the payment.
    /// AwaitingFiscalBadge and AwaitingFiscalAction are the short label and button text for the
    /// same state.
    /// </summary>
    public const string AwaitingFiscalReceipt = "Bu adisyonun ödemesi alındı ama fişi kesilmedi. Önce fişi kesin ya da ödemeyi geri alın.";
    public const string AwaitingFiscalBadge = "Fiş bekliyor";
    public const string AwaitingFiscalAction = "Fişi kes";
    public const string CancelPaidTitle = "Ödemeli adisyonu iptal et";
    /// <summary>
    /// The PaymentKind adjectives below fit the single slot grammatically. For example, {0} =
    /// "kartlı" yields a sentence saying there is one unreceipted card payment.
    /// </summary>
    public const string CancelPaidFormat = "Bu adisyonda fişi kesilmemiş {0} ödeme var. Ödemeyi geri alıp adisyonu iptal et?";
    /// <summary>
    /// Reversing a card payment here does not refund the customer. The text says the card reversal
    /// must be done separately on the bank terminal or the register.
    /// </summary>
    public const string CancelPaidCardFormat = "Kartla alınan {0} müşteriye kendiliğinden dönmez: kart iptalini (iadesini) banka POS'unda ya da yazarkasada ayrıca yapın.";
    public const string CancelPaidConfirm = "Ödemeyi geri al ve iptal et";
    public const string CancelPaidApproval = "Ödemeyi geri alıp adisyonu iptal et";
    public const string CancelFiscalizedBlocked = "Bu adisyonun fişi kesilmiş; bu yolla iptal edilemez. İptal için fiş iptali / iade işlemini kullanın.";
    /// <summary>
    /// Cancellation is blocked while a register recovery is pending, because a card may already
    /// have been charged.
    /// </summary>
    public const string CancelRecoveryBlocked = "Bu adisyon yazarkasa kurtarması bekliyor (kart çekilmiş olabilir). Önce Ödeme ekranındaki kurtarmayı çözün.";
    public const string CancelNotAllowed = "Adisyonu iptal etme yetkiniz yok.";
    public const string PaymentKindCash = "nakit";
    public const string PaymentKindCard = "kartlı";
    public const string PaymentKindOther = "diğer";
    public const string Favorites = "Sık satılanlar";
    public const string FavoritesHint = "Bu kasada en çok eklenen ürünler";
    public const string SearchHint = "Ürün adı, kısa kod ya da barkod (F3)";
    /// <summary>
    /// {0} is the result count. The text says Enter adds a product only when there is exactly one
    /// result.
    /// </summary>
    public const string SearchResultFormat = "{0} sonuç · Enter tek sonucu ekler · Esc temizler";
    public const string SearchNoResult = "Sonuç yok. Kısa kod ya da barkodu deneyin.";
    public const string Multiplier = "Adet";
    /// <summary>
    /// With {0} = 3 this reads "3 ×".
    /// </summary>
    public const string MultiplierActiveFormat = "{0} ×";
    /// <summary>
    /// The multiplier applies to the next product added, and can be set from the keyboard as a
    /// number followed by *.
    /// </summary>
    public const string MultiplierHint = "Sonraki ürün bu adetle eklenir (klavyede 3 * ya da 3 yazıp ürüne dokunun)";
    public const string MultiplierTitle = "Kaç adet eklensin?";
    public const string Guest = "Kişi";
    public const string GuestShared = "Ortak";
    /// <summary>
    /// With 2 this gives "2. kişi", the Turkish ordinal form.
    /// </summary>
    public const string GuestActiveFormat = "{0}. kişi";
    public const string GuestTitle = "Sonraki ürünler hangi kişiye?";
    public const string GuestLineTitleFormat = "{0} — kişi";
    public const string GuestHint = "Kişiye göre hesap bölmede kullanılır. Ortak = masanın ortak ürünü.";
    public const string GuestOther = "Diğer…";
    public const string OptionsBadge = "Seçenekli";
    /// <summary>
    /// The string is only the placeholder, so the formatted result is just the argument's string
    /// form.
    /// </summary>
    public const string InOrderFormat = "{0}";
    public const string SoldOut = "Tükendi";
    /// <summary>
    /// For a sold-out item, a tap only informs; press-and-hold is what reopens it for sale.
    /// </summary>
    public const string SoldOutTapInfo = "Tükendi. Satışa açmak için basılı tutun.";
    public const string SoldOutConfirmTitle = "Tükendi yap";
    public const string ReopenConfirmTitle = "Satışa aç";
    /// <summary>
    /// {0} leads the sentence. Per the text, marking an item sold out also closes it on the waiter
    /// device and the QR menu, and SoldOutConfirmDayStart adds that it reopens automatically at day
    /// start.
    /// </summary>
    public const string SoldOutConfirmFormat = "{0} Tükendi olarak işaretlenecek; garson cihazı ve QR menüde kapanır.";
    public const string SoldOutConfirmDayStart = "Gün açılışında kendiliğinden satışa açılır.";
    public const string ReopenConfirmFormat = "{0} satışa açılacak; garson cihazı ve QR menüde açılır.";
    public const string AvailabilityConfirm = "Onayla";
    public const string AvailabilityCancel = "Vazgeç";
    public const string AvailabilityNoPermission = "Bu işlem için yetkiniz yok. Yönetici yetki verebilir.";
    /// <summary>
    /// An inactive product cannot be marked sold out.
    /// </summary>
    public const string AvailabilityInactive = "Pasif ürün Tükendi yapılamaz.";
    public const string AvailabilityServerDown = "Sunucuya ulaşılamıyor; işlem yapılamadı.";
    /// <summary>
    /// This and SendWithCountFormat put one value after the separator dot.
    /// </summary>
    public const string PendingHeaderFormat = "Mutfağa gönderilmedi · {0}";
    public const string SendWithCountFormat = "Mutfağa gönder · {0}";
    public const string Send = "Mutfağa gönder";
    public const string PayCashExact = "Nakit · tam";
    public const string PayCard = "Kart";
    public const string More = "Diğer";
    public const string Undo = "Geri al";
    /// <summary>
    /// Each Undo* description takes the item in {0}. For example, UndoRemoved with "Çay" gives "Çay
    /// çıkarıldı", which fits the slot of UndoFormat or UndoDone.
    /// </summary>
    public const string UndoFormat = "Geri al: {0}";
    public const string UndoAdded = "{0} eklendi";
    public const string UndoQuantity = "{0} adedi değişti";
    public const string UndoRemoved = "{0} çıkarıldı";
    public const string UndoNote = "{0} notu";
    public const string UndoGuest = "{0} kişisi";
    public const string UndoDone = "Geri alındı: {0}";
    /// <summary>
    /// The label says VAT is included in prices, not added on top.
    /// </summary>
    public const string Tax = "KDV (dahil)";
    public const string Deposit = "Kapora";
    public const string Lines = "Satır";
    public const string SentFormat = "{0} ürün mutfağa gönderildi";
    public const string LineQuantityTitleFormat = "{0} — adet";
    public const string LineWeightTitleFormat = "{0} — kg";
    public const string WeightTitleFormat = "{0} — kaç kg?";
    /// <summary>
    /// Weight is typed in kilograms with a comma decimal, for example 0,750 for 750 g. {0} is the
    /// per-kilogram price.
    /// </summary>
    public const string WeightHintFormat = "Kilogram olarak yazın (ör. 0,750). Kg fiyatı {0}.";
    /// <summary>
    /// The remedy named is entering the scale product code on the product card. In ScaleBarcode,
    /// only products with a non-blank ScalePlu reach the scale's PLU table.
    /// </summary>
    public const string ScalePluNotFoundFormat = "Bu terazi ürünü tanımlı değil (PLU {0}). Yönetim → Menü'de ürün kartına \"Terazi ürün kodu\"nu girin.";
    public const string ScaleDuplicateTitle = "Aynı etiket";
    /// <summary>
    /// Both slots sit inside the parenthesis. The user may still choose to add the same label
    /// again.
    /// </summary>
    public const string ScaleDuplicateFormat = "Bu terazi etiketi bu adisyonda az önce okutuldu ({0} · {1}). Yine de bir daha eklensin mi?";
    /// <summary>
    /// The escaped quotes wrap the {0} value in double quotes in the output.
    /// </summary>
    public const string ScaleProductNotWeighedFormat = "\"{0}\" kiloyla satılan ürün olarak işaretli değil.";
    public const string ScaleWeightInvalid = "Terazi barkodundaki ağırlık/tutar geçersiz.";
    public const string KgUnit = "kg";
    public const string Quantity = "Adet";

    public const string Repeat = "Bir daha";

    /// <summary>Yerel ekran yoğunluğu seçici etiketi ve hazır değerleri.</summary>
    public const string DensityLabel = "Ekran yoğunluğu (bu bilgisayar)";
    public const string DensityTouch = "Dokunmatik (büyük)";
    public const string DensityNormal = "Normal (fare)";
    /// <summary>
    /// Both density strings, like DensityRestartNote, say the change applies only after a restart.
    /// </summary>
    public const string DensityHint = "Dokunmatik: düğmeler en az 48, ana eylemler 56–64 birim; kiosk ve tablet için. Normal: daha sık yerleşim. Uygulama yeniden başlatılınca geçerli olur.";
    public const string DensityRestartNote = "Ekran yoğunluğu uygulama yeniden başlatılınca geçerli olur.";

    /// <summary>Yerel görünüm seçici etiketi ve hazır değerleri.</summary>
    public const string LookLabel = "Görünüm (bu bilgisayar)";
    public const string LookNew = "Yeni (önerilen)";
    public const string LookClassic = "Klasik";
    public const string LookSimple = "Sade";
    /// <summary>
    /// The text describes the LookNew, LookClassic and LookSimple choices; a change takes effect on
    /// restart.
    /// </summary>
    public const string LookHint = "Yeni: Gece ve Gündüz temalı yeni tasarım (çerçeve, giriş, salon, adisyon). Klasik: önceki görünüm. Sade: büyük düğmeli, tek ekranlı masa ve adisyon; ileri işlemler \"Diğer\" menüsünde. Değişiklik programı yeniden başlatınca geçerli olur.";
    public const string LookRestartNote = "Görünüm programı yeniden başlatınca geçerli olur.";
    public const string NightTheme = "Gece teması (koyu)";
    public const string TableBillShort = "Hesap";

    /// <summary>Sepetteki ürünler henüz sunucuya gitmemişken gönderilmeye çalışıldığında.</summary>
    public const string OfflineOrder = "Sunucuya bağlantı yok. Ürün eklemeye devam edin; bağlantı gelince \"Mutfağa gönder\"e basın. Ödeme bağlantı gelince alınır.";
    public const string ReadOnlyOrder = "Bu adisyon kapalı; değişiklik yapılamaz.";
    public const string TagNew = "Yeni";
    public const string NoteTitleFormat = "{0} — not";
    public const string NoteQuick = "Hızlı not";
    public const string NoteFree = "Not (mutfağa gider)";
    public const string NoteClear = "Notu sil";

    /// <summary>Seçenekli ürün sihirbazı.</summary>
    public const string Required = "Zorunlu";
    public const string Optional = "İsteğe bağlı";
    public const string Done = "Tamam";
    public const string ChooseOneFormat = "{0} seçin";
    public const string UpToFormat = "En çok {0}";
    public const string Remembered = "Son seçiminiz";
    public const string LastChoiceFormat = "Geçen sefer: {0}";
    public const string ApplyLastChoice = "Aynısını seç";
    public const string AddFormat = "Ekle · {0}";
    /// <summary>
    /// This has two slots where AddFormat has one: {0} comes before "ekle" (add) and {1} comes
    /// after the dot.
    /// </summary>
    public const string AddManyFormat = "{0} ekle · {1}";

    /// <summary>Üründe porsiyon seçenekleri varken kare dokunuşunun anlamı.</summary>
    public const string PortionTapAdds = "Porsiyona dokununca eklenir";

    public const string RemoveTag = "ÇIKAR";
    public const string QuickCashPays = "Hızlı nakit (dokununca öder)";
    public const string PayFullCard = "Tam kart";
    public const string SplitPeople = "Kaç kişi?";
    public const string SplitSelectAll = "Tümünü seç";
    /// <summary>
    /// {0} is the count of selected items; {1} follows the dot.
    /// </summary>
    public const string SplitSelectedFormat = "Seçilen: {0} ürün · {1}";
    public const string SplitPickItems = "Ödenecek ürünleri seçin";
    public const string EarnShow = "Üye QR ekle (puan)";

    /// <summary>
    /// Unlike adding items (see OfflineOrder), payment cannot be taken offline.
    /// </summary>
    public const string OfflinePayment = "Sunucuya bağlantı yok: ödeme alınamıyor. Kablo ya da Wi-Fi'yi kontrol edin; bağlantı gelince \"Öde\" kendiliğinden açılır.";
    /// <summary>
    /// A payment needs an open cash session. OpenCashButton, OpeningCashTitle and CashOpened cover
    /// opening one.
    /// </summary>
    public const string CashSessionRequired = "Ödeme almak için önce kasa açılmalıdır.";
    public const string OpenCashButton = "Kasayı aç";
    public const string OpeningCashTitle = "Açılış nakdi";
    public const string CashOpened = "Kasa açıldı; ödemeyi alabilirsiniz.";
    public const string NewSale = "Yeni satış";
    public const string PartPaidFormat = "{0} ödendi";
    /// <summary>
    /// {0} follows "Alınan" (received) and {1} follows "Para üstü" (change).
    /// </summary>
    public const string CompletedSummaryFormat = "Alınan {0} · Para üstü {1}";

    /// <summary>
    /// This is the only non-constant member: ten quick-note texts exposed as IReadOnlyList, so no
    /// add or remove is offered through that interface.
    /// </summary>
    public static readonly IReadOnlyList<string> NotePresets =
        ["Soğansız", "Acısız", "Sade", "İyi pişsin", "Bekleyin", "Ayrı paket", "Servis tabağı", "Zeytin", "Biber", "Limon"];
}
