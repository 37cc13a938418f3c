/*
 * Holds the user-facing Turkish texts for the fiscal cash-register integration, plus a few static
 * helpers that turn fiscal DTOs into display strings. The constants are grouped by screen: device
 * discovery, customer data, card waits, history, partial returns, receipt cancellation, recovery,
 * reconciliation, settings, policy, serial number and pending sales. The helpers build history
 * lines and badges, pick reconciliation labels, map payment types and reversals to texts, classify
 * device messages, and normalize serial numbers. None of the helpers keep state, so any of them
 * can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Licensing;

namespace Galvotec.Pos.Desktop.Domain;

/// <summary>Kullanıcıya görünen metin ve seçenek listeleri.</summary>
public static class PavoTexts
{
    public const string Vendor = "Pavo";

    /// <summary>
    /// Discovery texts. DiscoverFilledFormat takes the found IP address as {0} and the serial
    /// number as {1}, and tells the user the fields are only filled in, with nothing changed until
    /// they press save.
    /// </summary>
    public const string DiscoverButton = "Cihazı otomatik bul";
    public const string DiscoverNone = "Bu ağda Pavo bulunamadı. Pavo'da Ayarlar → Harici Entegrasyon → Rest ekranını açın ya da IP ve seri numarasını elle yazın.";
    public const string DiscoverTitle = "Pavo cihazı seçin";
    public const string DiscoverMany = "Ağda birden çok Pavo bulundu. Bağlanılacak cihazı seçin.";
    public const string DiscoverFilledFormat = "Bulundu: IP {0}, seri no {1}. Alanlar dolduruldu; denetleyip Kaydet'e basın. Kaydetmeden hiçbir şey değişmez.";

    /// <summary>
    /// Shown when the device asks for the buyer's tax or identity number. IsCustomerRequired is the
    /// test that decides whether a device message belongs to this case. The body text promises that
    /// the payment is not taken again and that the document is resent for the same order.
    /// </summary>
    public const string CustomerRequiredTitle = "Müşteri bilgisi gerekiyor";
    public const string CustomerRequiredBody = "Pavo bu tutarda müşteri bilgisi istiyor; satış kesilmedi, ödeme ikinci kez alınmayacak. Müşterinin VKN ya da TCKN bilgisini girin, belge aynı adisyon için yeniden gönderilsin.";
    public const string CustomerRequiredAction = "Müşteri bilgisi gir";
    /// <summary>
    /// Used in split-bill flows: after the customer data is saved, the payment for the current part
    /// has to be taken again.
    /// </summary>
    public const string CustomerSavedRetakePart = "Müşteri bilgisi kaydedildi. Bu parçanın ödemesini yeniden alın.";

    /// <summary>
    /// Card-wait and abort texts. OkcCardWaitOverFormat takes a number of seconds as {0}. Both the
    /// abort-failure text and the timeout text tell the user not to start a new sale while the
    /// result is being queried.
    /// </summary>
    public const string OkcAbortButton = "Vazgeç (Esc)";
    public const string OkcAborting = "Vazgeçme gönderiliyor…";
    public const string OkcAbortNoAnswer = "Vazgeçme iletilemedi. Satışın sonucu sorgulanıyor; yeni satış yapmayın.";
    public const string OkcCardWaitOverFormat = "Kart süresi doldu; sonuç cihazdan sorgulanıyor ({0} sn). Yeni satış yapmayın.";
    public const string CardDeclinedLine = "Kart reddedildi, başka ödeme seçin.";

    /// <summary>
    /// History texts used by HistoryLine and HistoryBadge. HistoryBadgeFormat takes a count of
    /// events as {0}.
    /// </summary>
    public const string HistoryTitle = "Sonradan yapılan işlemler";
    public const string HistoryBadgeFormat = "{0} işlem";
    public const string HistoryCancelled = "Fiş iptal edildi";
    public const string HistoryPartCancelled = "Parça fişi iptal edildi";
    public const string HistoryReconciled = "Cihazdaki iptal Lokmo'ya işlendi";
    public const string HistoryReturned = "Kısmi iade";
    /// <summary>
    /// These two are appended as extra parts to a history line only when the matching flag
    /// (WithoutReceipt or CashOutPending) is set.
    /// </summary>
    public const string HistoryWithoutReceipt = "fişsiz";
    public const string HistoryCashPending = "nakit kasa farkı olarak işaretli";

    /// <summary>
    /// Partial-return dialog texts. The return is issued as a separate return document, and the
    /// sale and the order stay valid.
    /// </summary>
    public const string ReturnButton = "İade";
    public const string ReturnButtonHint = "Seçilen ürünleri Pavo iade belgesiyle geri alır; satış ve adisyon geçerli kalır.";
    public const string ReturnTitleFormat = "Kısmi iade · adisyon #{0}";
    public const string ReturnChooseLine = "İade edilecek ürünü seçin. Seçtikçe listeye eklenir; bitince \"İadeyi gönder\"e basın.";
    /// <summary>
    /// {0} is the number of selected lines and {1} is the formatted return total.
    /// </summary>
    public const string ReturnSendFormat = "İadeyi gönder ({0} satır, {1})";
    public const string ReturnQuantityFormat = "İade miktarı (en çok {0})";
    /// <summary>
    /// The three return reasons below are combined with ReasonOther in ReturnReasonPresets.
    /// </summary>
    public const string ReturnReasonTitle = "İade sebebi";
    public const string ReturnReasonDefect = "Ürün hatalı";
    public const string ReturnReasonCustomer = "Müşteri vazgeçti";
    public const string ReturnReasonWrong = "Yanlış ürün";
    public const string ReturnProofTitle = "Müşterinin fişini okutun ya da belge numarasını yazın (fiş yoksa boş bırakın)";
    public const string ReturnApprovalAction = "Pavo kısmi iade";
    public const string ReturnDoneTitle = "İade belgesi kesildi";
    /// <summary>
    /// Partial return is refused on the part receipt of a split bill; the text sends the user to
    /// cancel and reissue instead.
    /// </summary>
    public const string ReturnNotSplit = "Bölünmüş hesabın parça fişinde kısmi iade yapılamaz; fişi iptal edip yeniden kesin.";
    public const string ReturnNoLines = "Bu adisyonda iade edilebilecek ücretli ürün yok.";
    public const string ReportPartialReturns = "Kısmi iadeler";
    public const string ReportSalesBeforeReturns = "İade öncesi satış";
    /// <summary>
    /// {0} is the count of returns, {1} the cash total and {2} the card total.
    /// </summary>
    public const string ReportPartialReturnsDetailFormat = "{0} adet · nakit {1} · kart {2}";
    /// <summary>
    /// Starts with a space because it is appended directly after an existing quantity or line text;
    /// {0} is the quantity already returned.
    /// </summary>
    public const string ReturnAlreadyFormat = " (önce {0} iade edildi)";
    /// <summary>
    /// Resend texts for a return whose outcome is unknown. They tell the user that sending the same
    /// request again cannot produce a second return.
    /// </summary>
    public const string ReturnResend = "Aynı iadeyi yeniden gönder";
    public const string ReturnResendConfirm = "Bu adisyonun önceki iade isteğinin sonucu bilinmiyor. Aynı istek yeniden gönderilsin mi? Pavo'da kesilmişse ikinci iade yapılmaz, aynı sonuç gelir.";
    public const string ReturnResendHint = "\"İade\"ye yeniden basınca aynı istek gider; ikinci iade yapılmaz.";
    public const string ReturnConnectionLost = "Bağlantı koptu; iadenin sonucu bilinmiyor. Müşteriye para vermeden önce \"İade\"ye yeniden basın: aynı istek gider, ikinci iade yapılmaz.";
    public const string ReturnDeviceNote = "\"İadeyi gönder\"e basınca Pavo iade belgesini keser; kartlı iadede cihaz kartı okutmanızı isteyebilir. Nakit iadeyi müşteriye siz verirsiniz.";

    /// <summary>
    /// Receipt-cancellation dialog texts. A cancellation voids the document on the device, reverses
    /// the payments and reopens the order.
    /// </summary>
    public const string CancelButton = "Fişi iptal et";
    public const string CancelButtonHint = "Pavo belgesini cihazda iptal eder, ödemeleri geri alır ve adisyonu yeniden açar.";
    public const string CancelTitleFormat = "Fiş iptali · adisyon #{0}";
    public const string CancelBlockedTitle = "Fiş iptal edilemiyor";
    public const string ReopenNeedsCancel = "Bu adisyonun Pavo belgesi var; yeniden açmak için önce fiş iptali yapılır. Fiş iptali penceresi açılsın mı?";
    /// <summary>
    /// Cancellation reason texts used by ReasonPresets. Choosing ReasonOther makes the detail field
    /// mandatory, and ReasonOtherMissing asks for at least three letters.
    /// </summary>
    public const string ReasonLabel = "İptal sebebi";
    public const string ReasonCustomer = "Müşteri vazgeçti";
    public const string ReasonWrongOrder = "Hatalı sipariş";
    public const string ReasonWrongPayment = "Yanlış ödeme";
    public const string ReasonOther = "Diğer";
    public const string ReasonDetail = "Açıklama";
    public const string ReasonDetailOptional = "Açıklama (isteğe bağlı)";
    public const string ReasonDetailRequired = "Açıklama (\"Diğer\" için zorunlu)";
    public const string ReasonMissing = "İptal sebebini seçin.";
    public const string ReasonOtherMissing = "\"Diğer\" seçildi: sebebi kısaca yazın (en az 3 harf).";
    /// <summary>
    /// Proof-of-receipt texts. Cancelling without a receipt needs the dedicated permission, and
    /// such a cancellation is flagged in the end-of-day report.
    /// </summary>
    public const string ProofLabel = "Müşterinin fişini okutun";
    public const string ProofHint = "Fişteki karekodu barkod okuyucuyla okutun ya da belge numarasını yazın.";
    public const string ProofOptionalHint = "Fiş kanıtı bu işletmede zorunlu değil; varsa yine de okutun.";
    public const string ProofMissing = "Müşterinin fişini okutun ya da belge numarasını yazın. Fiş yoksa \"Fiş yok\" seçeneğini kullanın.";
    public const string WithoutReceipt = "Fiş yok";
    public const string WithoutReceiptHint = "Müşterinin fişi yanında değil";
    public const string WithoutReceiptWarning = "Fişsiz iptal gün sonu raporunda ayrıca işaretlenir ve patrona bildirilir. Yalnız müşteri fişi gerçekten getiremiyorsa kullanın.";
    public const string WithoutReceiptNeedsOwner = "Bu seçeneği yalnız \"Fişsiz Pavo iptali\" yetkisi olan kişi (patron) onaylayabilir: onay PIN'ini o girmeli.";
    /// <summary>
    /// {0} is the reason owner approval is needed, for example an amount limit.
    /// </summary>
    public const string OwnerApprovalFormat = "Patron onayı gerekiyor: {0}. Onay PIN'ini Yönetici girmeli.";
    /// <summary>
    /// Heading for the list of payments that will be reversed. Each payment line's text comes from
    /// PaymentEffect.
    /// </summary>
    public const string PaymentsLabel = "Geri alınacak ödemeler";
    public const string PaymentCash = "nakit iade edilir";
    public const string PaymentCard = "kart iptal/iade edilir (Pavo'da kartı okutmanız istenebilir)";
    public const string PaymentAppBalance = "uygulama bakiyesi müşteriye geri yüklenir";
    public const string PaymentOther = "kayıt iptal edilir";
    public const string DeviceNote = "\"Fişi iptal et\"e basınca Pavo cihazı iptali onaylamanızı ister; kartlı ödemede kartı okutmanız gerekebilir.";
    public const string Submit = "Fişi iptal et";
    public const string ApprovalAction = "Pavo fiş iptali";
    public const string ApprovalActionOwnerFormat = "Pavo fiş iptali (patron onayı: {0})";
    public const string ApprovalCancelled = "Onay verilmedi; iptal yapılmadı.";
    /// <summary>
    /// Loyalty PIN texts. If the PIN is skipped, the cancellation can still proceed, and the
    /// app-balance refund stays pending for later.
    /// </summary>
    public const string LoyaltyPinTitle = "Sadakat iadesi";
    public const string LoyaltyPinHint = "Uygulama bakiyesini müşteriye geri yüklemek için sadakat yönetici PIN'ini girin (Restoran Paneli'nde tanımlı).";
    public const string LoyaltyPinSkipped = "Sadakat yönetici PIN'i girilmedi. Fiş yine iptal edilsin mi? Uygulama bakiyesi iadesi \"bekliyor\" olarak kalır, ödeme ekranından sonra yapılır.";
    /// <summary>
    /// Texts for the wait while the device confirms. WaitElapsedFormat takes elapsed seconds as {0}
    /// and the limit as {1}. WaitNote states that this wait cannot be cancelled.
    /// </summary>
    public const string WaitTitle = "Pavo cihazında onaylayın";
    public const string WaitCard = "Kartlı ödeme var: istenirse kartı Pavo'da okutun.";
    public const string WaitCash = "Pavo ekranında ödeme özeti açılırsa iptali orada onaylayın; pencere kapanmadan cihaz başka işlem almaz.";
    public const string WaitNote = "Bu bekleme iptal edilemez: cihaz işlemi bitirince sonuç burada görünür. Programı kapatmayın.";
    public const string WaitElapsedFormat = "{0} / {1} sn";
    public const string DoneTitle = "Fiş iptal edildi";
    public const string DoneReopened = "Adisyon yeniden açıldı: yeniden satış için ödeme alın ya da adisyonu iptal edin.";
    /// <summary>
    /// {0} is the formatted cash amount to hand back to the customer.
    /// </summary>
    public const string GiveCashFormat = "Müşteriye {0} nakit iade edin";
    public const string ReversalsLabel = "Geri alınan ödemeler";
    /// <summary>
    /// Reversal formats filled by ReversalText, each with an already formatted amount as {0}. Card
    /// void and card refund are told apart because only a refund shows up on the card statement.
    /// </summary>
    public const string ReversalCashFormat = "Nakit iptal · {0}";
    public const string ReversalCardVoidFormat = "Kart iptali · {0} — karta hiç yansımaz";
    public const string ReversalCardRefundFormat = "Kart iadesi · {0} — para 1–3 iş gününde karta döner";
    public const string ReversalOtherFormat = "Diğer ödeme iptali · {0}";
    /// <summary>
    /// Begins with a space because ReversalText appends it to a finished reversal line when the
    /// reversal did not complete.
    /// </summary>
    public const string ReversalNotCompleted = " (tamamlanmadı)";
    /// <summary>
    /// {0} is the formatted loyalty amount, either already refunded or still pending.
    /// </summary>
    public const string LoyaltyRefundedFormat = "Uygulama bakiyesi geri yüklendi · {0}";
    public const string LoyaltyPendingFormat = "Uygulama bakiyesi iadesi bekliyor ({0}): ödeme ekranındaki \"Sadakat iadesini yap\" ile ya da Restoran Paneli'nden iade edin.";
    public const string WithoutReceiptMarked = "Fişsiz iptal olarak kaydedildi (raporda işaretli).";
    /// <summary>
    /// Failure texts for cancellation. Each one tells the user whether the application's record
    /// stayed unchanged or the order went into recovery.
    /// </summary>
    public const string FailedTitle = "İptal tamamlanamadı";
    public const string ErrReturnRequired = "İptal süresi geçti. Bu satış ancak iade belgesiyle geri alınabilir: iadeyi Pavo cihazından yapın. Lokmo'da kayıt değişmedi.";
    public const string ErrProofMismatch = "Okutulan fiş bu adisyonun belgesiyle eşleşmedi. Müşterinin bu adisyona ait fişini okutun; fiş yoksa \"Fiş yok\" seçeneğini yetkili onayıyla kullanın.";
    public const string ErrOwnerApprovalFormat = "Bu iptal patron onayı gerektiriyor ({0}). Onay PIN'ini Yönetici girmeli.";
    public const string ErrOwnerApproval = "Bu iptal patron onayı gerektiriyor. Onay PIN'ini Yönetici girmeli.";
    /// <summary>
    /// {0} is inserted mid-sentence and is followed directly by another sentence, so it should read
    /// as a complete sentence of its own.
    /// </summary>
    public const string ErrRecoveryFormat = "Pavo iptali yarım kaldı: {0} Adisyon kurtarmaya alındı. Ödeme ekranındaki \"Kurtarma\" → \"Pavo'da sorgula\" ile sonuçlandırın.";
    public const string ErrCancelFailedFormat = "Pavo iptali yapılamadı: {0} Lokmo'da kayıt değişmedi; cihazı kontrol edip yeniden deneyin.";
    public const string ErrWithoutReceiptPermission = "Fiş olmadan iptali yalnız \"Fişsiz Pavo iptali\" yetkisi olan kişi (patron) onaylayabilir. Onay PIN'ini o girmeli ya da müşterinin fişini okutun.";
    /// <summary>
    /// The same-day rule is measured against the last Z report, not the calendar day.
    /// </summary>
    public const string ErrNotSameDay = "Bu satış son Z raporundan önce kapanmış; iptal yalnız aynı gün yapılır. Satış iade belgesiyle (Pavo cihazından iade) geri alınır.";
    public const string ErrConnectionLost = "Bağlantı koptu; iptalin sonucu belirsiz. \"Yeniden dene\" aynı isteği güvenle yeniden gönderir (cihazda ikinci iptal denenmez).";
    public const string Retry = "Yeniden dene";

    /// <summary>
    /// Recovery texts. Querying the device either closes the order with its document, asks for the
    /// payment again, or finishes a half-done cancellation.
    /// </summary>
    public const string QueryChoiceTitle = "Pavo kurtarma";
    public const string QueryChoiceMessage = "Satışın Pavo'daki durumu sorgulanabilir: tamamlanmışsa adisyon belgeyle kapanır, satış yoksa ödeme yeniden alınır, iptal yarım kaldıysa iptal tamamlanır. Satış Pavo'da askıda ve ödemesi eksikse Lokmo eksik ödemeyi ister: Pavo ekranında kart istenebilir, müşteriyi cihaza yönlendirin.";
    public const string QueryDevice = "Pavo'da sorgula";
    public const string QueryDeviceBusy = "Pavo'da sorgulanıyor… Pavo ekranında kart istenirse müşteri kartı okutsun.";
    public const string OtherRecovery = "Diğer kurtarma seçenekleri";
    public const string QueryNote = "Kasada \"Pavo'da sorgula\"";
    public const string QueryResolvedTitle = "Pavo sorgusu";
    public const string QueryPendingTitle = "Pavo sorgusu: sonuç bekliyor";
    /// <summary>
    /// {0} is the pending loyalty amount shown in the payment-screen banner.
    /// </summary>
    public const string LoyaltyPendingBannerFormat = "Uygulama bakiyesi iadesi bekliyor: {0} (Pavo fiş iptali). Bakiyeyi müşteriye geri yükleyin.";
    public const string LoyaltyRefundButton = "Sadakat iadesini yap";
    public const string LoyaltyRefundReason = "Pavo fiş iptali sadakat iadesi";
    public const string LoyaltyRefundDone = "Uygulama bakiyesi müşteriye geri yüklendi.";

    /// <summary>
    /// Reconciliation texts comparing device sales since the last Z report with the application's
    /// records. The run can be started by hand or happen automatically before Z, and it does not
    /// block Z.
    /// </summary>
    public const string ReconcileButton = "Pavo ile karşılaştır";
    public const string ReconcileHint = "Son Z raporundan beri Pavo satışlarını cihazla karşılaştırır (Z'den önce kendiliğinden de çalışır; Z'yi engellemez).";
    public const string ReconcileTitle = "Pavo ile karşılaştırma";
    public const string ReconcileRun = "Şimdi karşılaştır";
    public const string ReconcileRunning = "Pavo satışları sorgulanıyor…";
    public const string ReconcileNever = "Bu gün için karşılaştırma yapılmadı.";
    /// <summary>
    /// {0} is the time of the last run. {1} to {4} are the counts queried, matched, mismatched and
    /// still unresolved. {5} is the last field.
    /// </summary>
    public const string ReconcileSummaryFormat = "Son karşılaştırma {0} · {1} satış sorgulandı · {2} uyumlu · {3} uyumsuz ({4} çözülmedi) · {5}";
    public const string ReconcileTriggerManual = "elle";
    public const string ReconcileTriggerBeforeZ = "Z öncesi";
    public const string ReconcileAllOk = "Tüm Pavo satışları Lokmo ile uyumlu.";
    public const string ReconcileIssuesLabel = "Uyumsuzluklar";
    public const string ReconcileNoIssues = "Uyumsuzluk yok.";
    /// <summary>
    /// ReconcileOrderFormat takes the order number as {0} and a second field as {1}. In
    /// ReconcileAmountFormat the application's amount comes first and the device amount second.
    /// </summary>
    public const string ReconcileOrderFormat = "#{0} {1}";
    public const string ReconcileAmountFormat = "Lokmo {0} · Pavo {1}";
    public const string ReconcileResolvedFormat = "Çözüldü · {0} · {1}";
    /// <summary>
    /// Texts for cancelling on the application side an order already cancelled on the device. The
    /// confirmation says the device is queried again before payments are reversed and the order
    /// reopened.
    /// </summary>
    public const string CancelInLokmo = "Lokmo'da da iptal et";
    public const string CancelInLokmoConfirmFormat = "Adisyon #{0} Pavo cihazında iptal edilmiş. Lokmo'da da iptal edilsin mi? Cihaz yeniden sorgulanır; doğrulanırsa ödemeler iptal edilir ve adisyon yeniden açılır.";
    public const string CancelInLokmoAction = "Mutabakat: Lokmo'da da iptal";
    public const string CancelInLokmoNoteTitle = "İptal notu (kim, neden cihazdan iptal etti)";
    public const string MarkReviewed = "İncelendi";
    public const string MarkReviewedNoteTitle = "İnceleme notu";
    public const string MarkReviewedAction = "Mutabakat: incelendi";
    /// <summary>
    /// Notes for reconciliation actions must be at least three characters long.
    /// </summary>
    public const string NoteTooShort = "Not en az 3 karakter olmalı.";
    public const string CancellationsLabel = "Günün fiş iptalleri";
    public const string CancellationsEmpty = "Bugün fiş iptali yok.";
    /// <summary>
    /// A daily cancellation entry with four fields. CancellationByFormat adds the requester as {1}
    /// and the approver as {2}.
    /// </summary>
    public const string CancellationFormat = "#{0} {1} · {2} · {3}";
    public const string CancellationByFormat = "{0} · isteyen {1} · onaylayan {2}";
    public const string WithoutReceiptBadge = "Fişsiz";
    public const string FromReconciliationBadge = "Mutabakat";
    public const string NotPavo = "Bağlı yazarkasa Pavo değil: karşılaştırma yalnız Pavo (e-belge ÖKC) için.";
    public const string DocumentFailedClass = "Ödeme alındı, e-belge oluşmadı";
    /// <summary>
    /// Prefix matched ordinally at the start of DeviceState by IsCancelUnconfirmed. The label below
    /// is shown when that match holds.
    /// </summary>
    public const string CancelUnconfirmedStatePrefix = "CancelUnconfirmed:";
    public const string CancelUnconfirmedClass = "Lokmo'da iptal, Pavo'da hâlâ geçerli";
    /// <summary>
    /// Starts with a separator so it can be appended to ReconcileSummaryFormat's output; {0} is the
    /// count from UnresolvedDocumentFailures.
    /// </summary>
    public const string DocumentFailedSummaryFormat = " · e-belgesi oluşmayan: {0}";

    /// <summary>
    /// Setting key for receipt width. ReceiptWidth58 and ReceiptWidth80 are the stored values, and
    /// the two Text constants are their display labels.
    /// </summary>
    public const string ReceiptWidthKey = "Pavo.ReceiptWidth";
    public const string ReceiptWidth58 = "58mm";
    public const string ReceiptWidth80 = "80mm";
    public const string SettingsTitle = "Pavo ayarları";
    public const string ReceiptWidthLabel = "Fiş genişliği (Pavo yazıcısı)";
    public const string ReceiptWidth58Text = "58 mm";
    public const string ReceiptWidth80Text = "80 mm";

    /// <summary>
    /// Cancellation policy texts. The invalid messages set the ranges: the owner-approval amount
    /// must be between 0 and 1,000,000 TL, and the daily cash cancel limit must be a whole number
    /// between 0 and 100. In both fields, 0 makes every cancellation need owner approval.
    /// </summary>
    public const string PolicyTitle = "Fiş iptali kuralları";
    public const string PolicyHint = "Kapanmış Pavo satışı yalnız \"Fişi iptal et\" ile, cihazda iptal edilerek geri alınır. Kurallar her iptalde sunucuda denetlenir.";
    public const string PolicySameDay = "Yalnız aynı gün (son Z raporundan sonra kapanan satış)";
    public const string PolicySameDayHint = "Kapalı: Pavo izin verdiği sürece önceki günün satışı da iptal edilir. Süre geçtiyse yasal yol iade belgesidir.";
    public const string PolicyProof = "Müşterinin fişi okutulmalı (fiş kanıtı zorunlu)";
    public const string PolicyProofHint = "Fiş yoksa iptal yalnız \"Fişsiz Pavo iptali\" yetkisi olan kişinin onayıyla yapılır ve raporda işaretlenir.";
    public const string PolicyOwnerAbove = "Patron onayı gereken tutar (TL, üstü)";
    public const string PolicyOwnerAboveHint = "Bu tutarın üstündeki iptali yalnız Yönetici onaylar. 0 = her iptal patron onaylı.";
    public const string PolicyDailyCash = "Kullanıcı başına günlük nakit iptal sınırı";
    public const string PolicyDailyCashHint = "Sınıra ulaşınca sonraki nakit iptaller patron onayı ister. 0 = her nakit iptal patron onaylı.";
    public const string PolicyOwnerAboveInvalid = "Patron onayı tutarı 0 ile 1.000.000 TL arasında olmalı.";
    public const string PolicyDailyCashInvalid = "Günlük nakit iptal sınırı 0 ile 100 arasında tam sayı olmalı.";

    /// <summary>
    /// Setting keys for the device serial number, bank end-of-day with Z, and split receipts.
    /// </summary>
    public const string SerialNoKey = "Pavo.SerialNo";
    public const string BankEodKey = "Pavo.BankEodWithZ";
    public const string SplitReceiptsKey = "Pavo.SplitReceipts";
    public const string SplitReceiptsLabel = "Bölünmüş hesapta her parça ayrı fiş (Pavo'da ayrı satış)";
    /// <summary>
    /// With split receipts on, each part is a separate sale with its own receipt. With it off, a
    /// single sale goes to the device on the last part.
    /// </summary>
    public const string SplitReceiptsHint = "Açık (önerilen): \"Hesabı böl\"de her kişi kendi ödemesini yapar ve kendi fişini alır; her parça Pavo'da ve Lokmo'da ayrı satıştır, her fiş tek başına iptal edilir. Kapalı: parçalar Lokmo'da alınır, son parçada Pavo'ya TEK satış gider (ödemeler cihazda sırayla alınır, tek fiş, iptal bütün olarak).";
    public const string BankEodLabel = "Z ile birlikte banka gün sonunu da al";
    public const string BankEodHint = "Günü Kapat'ta yazarkasa gün sonu (Z) alınırken Pavo'nun banka gün sonu da alınır; banka gün sonu alınamazsa Z yine alınır ve özette \"Tekrar dene\" çıkar. Kapatırsanız banka gün sonunu her akşam Pavo cihazından ayrıca alın; alınmazsa ertesi gün kartlı satışta Pavo \"banka gün sonu istiyor\" der.";
    /// <summary>
    /// PortInvalid tells the user the device listens only on 4567 and that 4568 is for testing
    /// only.
    /// </summary>
    public const int SecurePort = 4567;
    public const int InsecurePort = 4568;
    public const string SerialNoLabel = "Cihaz seri numarası";
    /// <summary>
    /// Serial number texts. Input is meant to pass through NormalizeSerial and then IsValidSerial.
    /// Leaving the field empty lets the application try to read the serial from the device.
    /// </summary>
    public const string SerialNoHint = "Pavo ekranının sol üstünde PAV ile başlar, ör. PAV860107449. Boş bırakılırsa Lokmo cihazdan okumayı dener.";
    public const string SerialNoInvalid = "Pavo seri numarası PAV ile başlar ve rakamlarla devam eder (ör. PAV860107449). Pavo ekranının sol üstündeki numarayı yazın.";
    public const string SerialNoChangeTitle = "Pavo seri numarası değişiyor";
    /// <summary>
    /// {0} is the old serial and {1} the new one. SerialNoEmpty is the display text for an empty
    /// serial. The text warns that the saved pairing is reset.
    /// </summary>
    public const string SerialNoChangeFormat = "Seri numarası {0} → {1} olarak değişecek. Bu, farklı bir Pavo cihazı demektir: kayıtlı eşleşme sıfırlanır ve ilk bağlantıda Pavo ekranında eşleşmeyi yeniden onaylamanız gerekir. Devam edilsin mi?";
    public const string SerialNoChangeOk = "Değiştir ve kaydet";
    public const string SerialNoEmpty = "(boş)";
    public const string PortInvalid = "Pavo yalnız 4567 portunu dinler (4568 yalnız test). Port alanını 4567 yapın.";
    public const string Serial71Help = "Çözüm (Pavo hata 71 — seri numarası uyuşmuyor): Pavo ayarlarındaki \"Cihaz seri numarası\" alanına Pavo ekranının sol üstündeki numarayı (PAV ile başlar) yazıp Kaydet'e basın, sonra \"Bağlantıyı dene\".";

    /// <summary>
    /// Pending-sale texts. IsPendingSale is the test that decides whether a device message belongs
    /// to this case. A half-finished sale is abandoned only if no payment was taken on it.
    /// </summary>
    public const string PendingSaleTitle = "Pavo cihazında askıda satış var";
    public const string PendingDialogTitle = "Pavo'da yarım kalan satış";
    public const string PendingSaved = "Ödeme kaydedildi ancak fiş kesilemedi.";
    public const string PendingExplain = "Ödemesi alınmamış yarım satıştan yetkili onayıyla vazgeçilir ve bu adisyonun fişi Pavo'ya yeniden gönderilir. Ödemesi alınmış (kart çekilmiş) satıştan asla vazgeçilmez: onu Pavo ekranında tamamlayın.";
    public const string PendingAbandonRetry = "Vazgeç ve yeniden gönder";
    public const string PendingNote = "Pavo'daki yarım satıştan kasadan vazgeçildi";
    public const string PendingButton = "Cihazdaki bekleyen satışları göster";
    public const string PendingButtonHint = "Pavo'da askıda (yarım kalmış) satış var mı bakar; hiçbir şeyi değiştirmez.";

    /// <summary>
    /// Returns false for a null message. Otherwise it checks the message for either of two ordinal
    /// substring markers, which decides whether the customer-data texts above apply.
    /// </summary>
    public static bool IsCustomerRequired(string message)
    {
        return message != null
            && (message.Contains("", StringComparison.Ordinal)
                || message.Contains("", StringComparison.Ordinal));
    }

    /// <summary>
    /// Builds one history line for a cancellation. The four fixed parts are the local time
    /// formatted with the Turkish culture, who requested or approved it, what happened, and the
    /// amount. The optional parts follow, and everything is joined with the separator literal.
    /// </summary>
    public static string HistoryLine(FiscalCancellationDto c)
    {
        // A cancellation that came from reconciliation is labelled as a device cancel recorded
        // afterwards, not as a normal cancellation.
        var what = c.Source == FiscalCancelSource.Reconciliation ? HistoryReconciled : HistoryCancelled;
        var parts = new List<string>
        {
            c.At.ToLocalTime().ToString("", Money.Turkish),
            WhoText(c.RequestedBy, c.ApprovedBy),
            what,
            Money.Format(c.Amount, ""),
        };
        // Optional parts are added only when present, in a fixed order: document number,
        // without-receipt flag, then reason.
        if (!string.IsNullOrEmpty(c.DocumentNo))
            parts.Add("" + c.DocumentNo);
        if (c.WithoutReceipt)
            parts.Add(HistoryWithoutReceipt);
        if (!string.IsNullOrEmpty(c.Reason))
            parts.Add(c.Reason);
        return string.Join("", parts);
    }

    /// <summary>
    /// Builds one history line for a partial return. It has the same four fixed parts as the
    /// cancellation line, followed by the document number, a payment breakdown, the returned items
    /// and the flags.
    /// </summary>
    public static string HistoryLine(FiscalReturnDto r)
    {
        var parts = new List<string>
        {
            r.At.ToLocalTime().ToString("", Money.Turkish),
            WhoText(r.RequestedBy, r.ApprovedBy),
            HistoryReturned,
            Money.Format(r.Amount, ""),
        };
        if (!string.IsNullOrEmpty(r.DocumentNo))
            parts.Add("" + r.DocumentNo);

        // Only positive amounts get an entry. For example, cash 50 with card 0 and meal card 0
        // gives a single cash entry. If all three are zero, no payment part is added at all.
        var payments = new List<string>();
        if (r.CashAmount > 0m)
            payments.Add("" + Money.Format(r.CashAmount, ""));
        if (r.CardAmount > 0m)
            payments.Add("" + Money.Format(r.CardAmount, ""));
        if (r.MealCardAmount > 0m)
            payments.Add("" + Money.Format(r.MealCardAmount, ""));
        if (payments.Count > 0)
            parts.Add(string.Join("", payments));

        // Each returned item is shown as its quantity, formatted with the Turkish culture, next to
        // its name. An empty Lines list adds no part.
        if (r.Lines.Count > 0)
            parts.Add(string.Join("", r.Lines.Select(l => l.Quantity.ToString("", Money.Turkish) + "" + l.Name)));
        if (r.CashOutPending)
            parts.Add(HistoryCashPending);
        if (r.WithoutReceipt)
            parts.Add(HistoryWithoutReceipt);
        if (!string.IsNullOrEmpty(r.Reason))
            parts.Add(r.Reason);
        return string.Join("", parts);
    }

    /// <summary>
    /// Shows both people only when an approver is set and differs from the requester. If the same
    /// person both requested and approved, or the approver is null or empty, only the requester is
    /// returned.
    /// </summary>
    private static string WhoText(string requestedBy, string approvedBy)
    {
        if (!string.IsNullOrEmpty(approvedBy) && approvedBy != requestedBy)
            return requestedBy + "" + approvedBy + "";
        return requestedBy;
    }

    /// <summary>
    /// Returns null when the order has neither a cancellation nor a partial return. Otherwise it
    /// shows whichever came last. The last element of FiscalHistory is taken as the most recent
    /// cancellation.
    /// </summary>
    public static string? HistoryBadge(OrderSummaryDto o)
    {
        var history = o.FiscalHistory;
        var lastCancel = history != null && history.Count > 0 ? history[history.Count - 1] : null;
        // A null PartialReturns is treated as an empty list, so the checks below need no null
        // tests.
        IReadOnlyList<FiscalReturnDto> returns = o.PartialReturns ?? Array.Empty<FiscalReturnDto>();
        if (lastCancel is null && returns.Count == 0)
            return null;

        // The comparison is strict, so when a return and a cancellation share the same time, the
        // cancellation wins. Worked example: order total 300 with returns of 50 and 30 gives
        // returned 80, then 300 and remaining 220.
        if (returns.Count > 0 && (lastCancel is null || returns[returns.Count - 1].At > lastCancel.At))
        {
            var returned = returns.Sum(r => r.Amount);
            return HistoryReturned + "" + Money.Format(returned, "") + ""
                + Money.Format(o.TotalAmount, "") + ""
                + Money.Format(o.TotalAmount - returned, "");
        }
        return HistoryCancelled;
    }

    /// <summary>
    /// True only for a state-mismatch item whose DeviceState starts with
    /// CancelUnconfirmedStatePrefix. A null DeviceState gives false.
    /// </summary>
    public static bool IsCancelUnconfirmed(FiscalReconciliationItemDto item)
    {
        return item.Class == FiscalReconciliationClass.StateMismatch
            && (item.DeviceState?.StartsWith(CancelUnconfirmedStatePrefix, StringComparison.Ordinal) ?? false);
    }

    /// <summary>
    /// A null run counts as 0. DocumentFailed is a nullable flag, so only an explicit true is
    /// counted, and resolved items are skipped.
    /// </summary>
    public static int UnresolvedDocumentFailures(FiscalReconciliationRunDto run)
    {
        if (run is null)
            return 0;
        return run.Items.Count(i => i.DocumentFailed == true && !i.Resolved);
    }

    /// <summary>
    /// Maps each reconciliation class to its label. Any value not listed falls to the default arm.
    /// </summary>
    public static string ClassText(FiscalReconciliationClass c) => c switch
    {
        FiscalReconciliationClass.MissingOnDevice => "",
        FiscalReconciliationClass.AmountMismatch => "",
        FiscalReconciliationClass.StateMismatch => "",
        FiscalReconciliationClass.CancelledOnDevice => "",
        FiscalReconciliationClass.MissingInLokmo => "",
        _ => "",
    };

    /// <summary>
    /// Order of precedence: a document failure comes first, then an unconfirmed cancel, then the
    /// plain class label. For example, an item with DocumentFailed true and a StateMismatch
    /// carrying the prefix gets DocumentFailedClass.
    /// </summary>
    public static string ClassText(FiscalReconciliationItemDto item)
    {
        if (item.DocumentFailed == true)
            return DocumentFailedClass;
        if (IsCancelUnconfirmed(item))
            return CancelUnconfirmedClass;
        return ClassText(item.Class);
    }

    /// <summary>
    /// Cash, credit card and app balance each have their own text. Any other payment type gets the
    /// generic record-cancel text.
    /// </summary>
    public static string PaymentEffect(PaymentType type) => type switch
    {
        PaymentType.Cash => PaymentCash,
        PaymentType.CreditCard => PaymentCard,
        PaymentType.AppBalance => PaymentAppBalance,
        _ => PaymentOther,
    };

    /// <summary>
    /// Formats the amount once, places it into the format for the reversal kind using the Turkish
    /// culture, and sends unlisted kinds to the generic format. A reversal that did not complete
    /// gets ReversalNotCompleted appended.
    /// </summary>
    public static string ReversalText(FiscalCancelReversalDto r)
    {
        var amount = Money.Format(r.Amount, "");
        var text = r.Kind switch
        {
            FiscalCancelReversalKind.Cash => string.Format(Money.Turkish, ReversalCashFormat, amount),
            FiscalCancelReversalKind.CardVoid => string.Format(Money.Turkish, ReversalCardVoidFormat, amount),
            FiscalCancelReversalKind.CardRefund => string.Format(Money.Turkish, ReversalCardRefundFormat, amount),
            _ => string.Format(Money.Turkish, ReversalOtherFormat, amount),
        };
        return r.Completed ? text : text + ReversalNotCompleted;
    }

    /// <summary>
    /// Null becomes empty. The value is trimmed and upper-cased with the invariant culture, and
    /// only letters and digits are kept. For example, " ab-12 3" becomes "AB123".
    /// </summary>
    public static string NormalizeSerial(string value)
    {
        return new string((value ?? string.Empty).Trim().ToUpperInvariant()
            .Where(char.IsLetterOrDigit)
            .ToArray());
    }

    /// <summary>
    /// Does no normalization itself. As its parameter name says, the value should already have
    /// passed through NormalizeSerial, and validity is decided by FiscalDeviceSerials.IsValidPavo.
    /// </summary>
    public static bool IsValidSerial(string normalized) => FiscalDeviceSerials.IsValidPavo(normalized);

    /// <summary>
    /// Same shape as IsCustomerRequired: a null message gives false, and otherwise two ordinal
    /// substring markers decide whether the pending-sale texts apply.
    /// </summary>
    public static bool IsPendingSale(string message)
    {
        return message != null
            && (message.Contains("", StringComparison.Ordinal)
                || message.Contains("", StringComparison.Ordinal));
    }

    /// <summary>
    /// Return reason choices in display order. The last entry reuses the cancellation "other" text,
    /// so choosing it matches the ReasonOther rules.
    /// </summary>
    public static readonly IReadOnlyList<string> ReturnReasonPresets =
        [ReturnReasonDefect, ReturnReasonCustomer, ReturnReasonWrong, ReasonOther];

    /// <summary>
    /// Cancellation reason choices in display order. ReasonOther comes last, and choosing it makes
    /// the detail text mandatory.
    /// </summary>
    public static readonly IReadOnlyList<string> ReasonPresets =
        [ReasonCustomer, ReasonWrongOrder, ReasonWrongPayment, ReasonOther];
}
