/*
 * Holds the texts for pre-orders: the editor, per-person slots and set menus, kitchen timing,
 * deposits, transfer to a bill, warnings about pending pre-orders, end of day, reports, and the
 * set menu admin form. Most members are fixed Turkish constants. Slot reads a localized resource
 * on each call, and DismissReasonPresets is a fixed list. The many *Format constants are composite
 * format strings whose placeholders the caller fills in the documented order.
 */
using Galvotec.Pos.Desktop.Resources;
namespace Galvotec.Pos.Desktop.Domain;

/// <summary>
/// Ön sipariş ekranı ve masa üstü rozetlerin metinleri.
/// </summary>
public static class PreOrderTexts
{
    public const string Title = "Ön sipariş";
    public const string TitleFormat = "Ön sipariş · {0}";
    /// <summary>
    /// Looks up the localized slot template on every call and formats the person number with the
    /// Turkish culture from Money. The SlotFormat constant below is separate and is not used here.
    /// </summary>
    public static string Slot(int no) => string.Format(Money.Turkish, Strings.PreOrder_SlotFormat, no);
    public const string Button = "Ön sipariş…";
    public const string ButtonHint = "Set menü ya da alakart ön seçim, kapora";
    public const string SetMenu = "Set menü";
    public const string NoSetMenu = "Set menü yok";
    public const string SetMenuHint = "Set menü seçilince her kişi slotu menü içeriğiyle dolar; kişi bazında değiştirilebilir.";
    public const string Party = "Kişi";
    /// <summary>
    /// Placeholder {0} is the person number, for example 3 gives "Kişi 3".
    /// </summary>
    public const string SlotFormat = "Kişi {0}";
    public const string Common = "Ortak masa";
    public const string AddTo = "Eklenecek yer";
    public const string AddHint = "Ürüne dokununca seçili kişiye (ya da ortak masaya) eklenir.";
    public const string Empty = "Henüz ürün yok";
    public const string SetBadge = "Set";
    public const string KitchenLead = "Mutfağa ne kadar önce gitsin";
    /// <summary>
    /// The Turkish locative suffix 'da is attached directly after {0}, so the inserted value
    /// becomes part of that word.
    /// </summary>
    public const string KitchenAtFormat = "Mutfağa {0}'da otomatik sipariş fişi gider.";
    public const string KitchenSentFormat = "Mutfağa gönderildi ({0}). Değişiklik yetkili onayı ister.";
    public const string Transferred = "Adisyona aktarıldı; değişiklikler adisyondan yapılır.";
    public const string PrepTicket = "Kayıtta mutfağa bilgi amaçlı hazırlık fişi bas";
    public const string Note = "Mutfak notu";
    public const string Deposit = "Kapora (nakit avans)";
    public const string DepositTake = "Kapora al";
    public const string DepositRefund = "Kaporayı iade et";
    /// <summary>
    /// Takes two placeholders: the amount and, in parentheses after it, a second value.
    /// </summary>
    public const string DepositTakenFormat = "Kapora alındı: {0} ({1})";
    /// <summary>
    /// Placeholder {0} is the deposit, {1} the part applied to the bill, and {2} what remains.
    /// </summary>
    public const string DepositAppliedFormat = "Kapora {0} · adisyona düşülen {1} · kalan {2}";
    public const string DepositRefundedFormat = "Kapora {0} · adisyona düşülen {1} · kalan iade edildi";
    public const string DepositRefundAfterClose = "Kalan kapora adisyon kapanınca iade edilebilir.";
    public const string DepositRefundConfirmFormat = "Kalan {0} kapora nakit olarak iade edilecek (kasa çıkışı).";
    /// <summary>
    /// States the rule the texts rely on: the deposit is a prepayment, not a discount. The fiscal
    /// receipt is issued for the full sale amount, and any excess is refunded only after the bill
    /// closes.
    /// </summary>
    public const string DepositHint = "Ödeme ekranında adisyona ön ödeme olarak düşülür (indirim değildir; mali fiş satışın tam tutarından kesilir). Artan kısım adisyon kapanınca iade edilir.";
    public const string DepositInvalid = "Kapora tutarını girin.";
    public const string Transfer = "Adisyona aktar";
    public const string TransferHint = "Müşteri geldi; ön sipariş henüz bir adisyona aktarılmadı.";
    public const string TransferPickTitle = "Ön sipariş hangi adisyona eklensin?";
    /// <summary>
    /// Placeholder {0} is the bill number and {1} the second label shown after the separator dot.
    /// </summary>
    public const string TransferOrderFormat = "Adisyon {0} · {1}";
    public const string TransferNewOrderFormat = "Yeni adisyon aç · {0}";
    public const string TransferReservationTable = "Rezervasyon masası";
    public const string TransferNoTarget = "Aktarılacak açık adisyon yok ve rezervasyonun masası boş değil.";
    public const string TransferOtherTableFormat = "{0} rezervasyonun masasında değil. Ön sipariş ve kapora bu adisyona aktarılsın mı?";
    /// <summary>
    /// This text and the next share the same opening and the same placeholders. They differ only in
    /// whether they ask about adding the pre-order or applying the deposit.
    /// </summary>
    public const string OpenOrderQuestionFormat = "Bu masada açık adisyon var (Adisyon {0} · {1}). Ön sipariş bu adisyona eklensin mi?";
    public const string OpenOrderDepositQuestionFormat = "Bu masada açık adisyon var (Adisyon {0} · {1}). Kapora bu adisyonda düşülsün mü?";
    public const string AddToOrder = "Evet, ekle";
    public const string NotNow = "Hayır";
    public const string NotTransferred = "Ön sipariş aktarılmadı. Sonra ön sipariş penceresinden \"Adisyona aktar\" ile aktarabilirsiniz.";
    public const string ArrivalNotTransferredFormat = "Ön sipariş adisyona eklenemedi: {0}";
    public const string ArrivalAskOnOpen = "Masayı kasadan açınca ön siparişi bu adisyona eklemek isteyip istemediğiniz sorulur.";
    public const string ArrivalUseTransfer = "Ön sipariş penceresinden \"Adisyona aktar\"ı kullanın.";
    /// <summary>
    /// Takes three placeholders: who the booking is for, the table, and in parentheses the reason
    /// it can't be used.
    /// </summary>
    public const string SeatQuestionFormat = "{0} için {1} şu an kullanılamıyor ({2}). Hangi masaya oturtalım?";
    public const string SeatNoTableQuestionFormat = "{0} için masa yok ({1}). Hangi masaya oturtalım?";
    public const string SeatNoFreeTable = "Şu an boş masa yok. Müşteriyi oturttuğunuzda ön sipariş penceresinden \"Adisyona aktar\"ı kullanın.";
    public const string PendingPickTitle = "Bu masada adisyona eklenmemiş ön sipariş var. Hangisi bu adisyona eklensin?";
    /// <summary>
    /// Placeholder {1} must be a date-time value, and only its hour and minute are shown.
    /// </summary>
    public const string PendingRowFormat = "{0} · {1:HH:mm}";
    /// <summary>
    /// The same row as above, with the deposit amount as {2}.
    /// </summary>
    public const string PendingRowDepositFormat = "{0} · {1:HH:mm} · {2} kapora";
    public const string PendingAddQuestionFormat = "{0} — ön siparişi bu adisyona ekleyelim mi?";
    /// <summary>
    /// The fixed text follows {0} straight away, so the inserted reason should end with its own
    /// punctuation.
    /// </summary>
    public const string PendingAddFailedFormat =
        "Ön sipariş bu adisyona eklenemedi: {0} Adisyon açık; ön sipariş penceresinden \"Adisyona aktar\" ile yeniden deneyebilirsiniz.";
    public const string PendingOnPaymentFormat =
        "Bu masada adisyona eklenmemiş ön sipariş var: {0}. Servis edildiyse hesaba girmedi.";
    public const string PendingAddToOrder = "Adisyona ekle";
    public const string PendingContinue = "Devam et";
    public const string PendingDismiss = "Bu ön sipariş hesaba eklenmeyecek";
    public const string DismissReasonTitle = "Ön sipariş neden hesaba eklenmeyecek?";
    /// <summary>
    /// Holds three preset reasons in display order, exposed as a read-only list over a string
    /// array.
    /// </summary>
    public static readonly IReadOnlyList<string> DismissReasonPresets = new[]
    {
        "Gelen müşteri oldu, adisyon farklı açıldı",
        "Müşteri iptal etti",
        "Yanlış kayıt / mükerrer",
    };
    public const string DismissApprovalAction = "Ön siparişi hesaba eklememe";
    /// <summary>
    /// Placeholder {0} names the pre-order and {1} is the deposit taken. The text asks the user to
    /// refund or transfer the deposit before the pre-order can be left off the bill.
    /// </summary>
    public const string DismissDepositFormat =
        "{0} için {1} kapora alınmış. Ön sipariş hesaba eklenmeyecekse önce kaporayı ön sipariş penceresinden iade edin ya da ön siparişi müşterinin adisyonuna ekleyin.";
    public const string DismissedFormat = "{0}: ön sipariş hesaba eklenmeyecek olarak kaydedildi. Bu uyarı bir daha gösterilmez.";
    public const string ReportUntransferred = "Aktarılmamış ön sipariş";
    public const string ReportDismissed = "Hesaba eklenmeyen ön sipariş";
    public const string ReportDismissedDetailFormat = "Neden: {0} · onay: {1} · {2}";
    public const string ReportKitchenSent = "mutfağa gitti";
    public const string ReportKitchenNotSent = "mutfağa gitmedi";
    /// <summary>
    /// Placeholder {0} is the list of pending pre-orders. Each item can be built with the item
    /// format on the next line.
    /// </summary>
    public const string PendingAtEndOfDayFormat =
        "Adisyona aktarılmamış ön sipariş var: {0}. Servis edildiyse hesaba girmedi. Yine de gün sonu alınsın mı?";
    /// <summary>
    /// Placeholder {0} is the item and {1} is the detail shown in parentheses.
    /// </summary>
    public const string PendingEndOfDayItemFormat = "{0} ({1})";
    public const string DepositOnCancelFormat = "{0} kapora alınmış.";
    public const string DepositRefundChoice = "İade et";
    public const string DepositKeepChoice = "Kasada kalsın";
    /// <summary>Düşüş sonrası bilgi: düşen tutar ve kalan kapora; yalnız anlık mesaj.</summary>
    public const string DepositAppliedInfoFormat = "Kapora düşüldü: {0} (kalan kapora {1}).";
    /// <summary>
    /// Shown when a deposit can't be applied because no cash session is open.
    /// </summary>
    public const string DepositNeedsCashSession = "Kapora düşülemedi: kasa oturumu açık değil. Kasayı açın; kapora ödeme ekranında ön ödeme olarak düşülür.";
    /// <summary>
    /// This text and the one two lines below both describe a deposit covering the whole bill. Both
    /// point to the button text defined between them.
    /// </summary>
    public const string DepositCoversAll = "Kapora hesabın tamamını karşıladı. Mali fişi kesmek için \"Fişi kes\"e basın.";
    public const string DepositCloseButton = "Fişi kes";
    public const string DepositCoveredNotTaken = "Kapora hesabın tamamını kapattı; ödeme alınmadı. Mali fişi \"Fişi kes\" ile kesin.";
    /// <summary>
    /// Placeholder {0} is the cash received, which is handed back because the deposit already
    /// closed the bill.
    /// </summary>
    public const string DepositCashReturnedFormat = "Kapora hesabı kapattı; alınan nakit ({0}) müşteriye geri verilir.";
    public const string DepositKeptOnSplitFormat = "Kapora {0} bu adisyonda kaldı.";
    public const string Total = "Tahmini tutar";
    public const string Save = "Ön siparişi kaydet";
    public const string Clear = "Ön siparişi sil";
    public const string ConfirmClear = "Ön sipariş silinsin mi?";
    public const string ApprovalAction = "Mutfağa gitmiş ön siparişi değiştirme";
    public const string SummaryFormat = "Ön sipariş · {0}";
    public const string DepositShortFormat = "Kapora {0}";
    public const string NeedSave = "Önce rezervasyonu kaydedin.";
    public const string Remove = "Kaldır";
    /// <summary>
    /// Takes four placeholders: bookings, arrivals, no-shows, and the pre-order figure.
    /// </summary>
    public const string DaySummaryFormat =
        "{0} rezervasyon · {1} geldi · {2} gelmedi · ön sipariş {3}";
    /// <summary>
    /// The percent sign comes before {1}, as Turkish writes it.
    /// </summary>
    public const string MonthSummaryFormat =
        "Son 30 gün: {0} rezervasyon · gelmeme %{1} · ön sipariş cirosu {2}";
    public const string AdminSetMenus = "Set menüler (organizasyon menüleri)";
    public const string AdminSetMenusHint = "İftar, toplantı gibi organizasyonlar için kişi başı fiyatlı menüler. Ön siparişte kişi slotlarını doldurur.";
    public const string AdminNewSetMenu = "Yeni set menü";
    public const string AdminName = "Menü adı";
    /// <summary>
    /// The lira sign is part of the label, so the price field itself needs no currency symbol.
    /// </summary>
    public const string AdminPrice = "Kişi başı fiyat (₺)";
    public const string AdminActive = "Satışta";
    public const string AdminItems = "İçerik (kişi başı)";
    public const string AdminSave = "Set menüyü kaydet";
    /// <summary>
    /// Lists all three conditions a set menu needs before it can be saved.
    /// </summary>
    public const string AdminInvalid = "Ad, kişi başı fiyat ve en az bir ürün gerekli.";
}
